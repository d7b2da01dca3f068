// Stand-in for the host's library CECommon: the interfaces between the host and an activity.
// The host implements IDocumentProcess and IFieldPopulator and hands them in.
using System.Xml;
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces
{
    public interface IActivity
    {
        bool Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop);
    }

    public interface IDocumentProcess
    {
        int ProcessId { get; }
        List<WorkflowDocument> CurrentExportDocuments { get; }
        List<WorkflowDocument> AllExportDocuments { get; }
        Workflow ISelectedWorkflow { get; }
    }

    public interface IFieldPopulator
    {
        string ConvertText(string text, IDocumentProcess process);
    }

    public interface IExtractionResult
    {
        ExtractionField ExtractionField { get; }
        List<ExtractionAlternative> Alternatives { get; }
        int ValidationMinConfidenceUpper { get; }
        int ValidationMinConfidenceLower { get; }
    }

    public interface ISettingsObject
    {
        XmlElement SaveToXml(XmlDocument xml);
        ISettingsObject LoadFromXml(XmlNode xnMain, bool optional);
    }
}
