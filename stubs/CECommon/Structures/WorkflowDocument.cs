// Stand-in for the host's library CECommon: a document of a workflow, its media and its extraction results.
using CECommon.Interfaces;

namespace CECommon.Structures
{
    public class WorkflowDocument
    {
        public string OriginalFileName { get; set; }
        public string StoredName { get; set; }
        public List<Medium> Media { get; set; } = new List<Medium>();
        public ExtractionResults ExtractionResults { get; set; }
        public DocumentState DocumentState { get; set; } = new DocumentState();
    }

    public class DocumentState
    {
        public enum DocumentStates
        {
            Ok,
            Error
        }

        public DocumentStates State { get; set; }
        public string Note { get; set; }
    }

    public class Workflow
    {
        public bool IgnoreErrorDocuments { get; set; }
    }

    public class Medium
    {
        public Medium(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; set; }
        public bool IsGenerated { get; set; }
        public bool IsZonesUpdated { get; set; }
        public bool IsForceHighQualityValidationImages { get; set; }
        public bool IsForceStandardTextExtraction { get; set; }
        public bool IsPreventPdfGeneration { get; set; }
        public List<OcrResult> OcrResults { get; set; } = new List<OcrResult>();
    }

    public class ExtractionResults
    {
        public List<ExtractionResult> Results { get; set; } = new List<ExtractionResult>();
    }

    public class ExtractionResult : IExtractionResult
    {
        public ExtractionField ExtractionField { get; set; }
        public List<ExtractionAlternative> Alternatives { get; set; } = new List<ExtractionAlternative>();
        public int ValidationMinConfidenceUpper { get; set; }
        public int ValidationMinConfidenceLower { get; set; }
    }

    public class ExtractionField
    {
        public string Name { get; set; }
    }

    public class ExtractionAlternative
    {
        public OcrLine Line { get; set; }
        public int Confidence { get; set; }
        public string DescriptionValue { get; set; }
        public bool IsPreventZoneRemovalShrink { get; set; }
    }
}
