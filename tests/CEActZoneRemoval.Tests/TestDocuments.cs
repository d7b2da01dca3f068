using CEActZoneRemoval.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace CEActZoneRemoval.Tests;

// Builds the documents the host would hand in (a real PDF, its OCR words, fields with zones) and reads results back.
internal static class TestDocuments
{
    internal const double PageWidth = 200, PageHeight = 100;

    internal static string NewFolder() => Directory.CreateTempSubdirectory("zr").FullName;

    // One page per text, its words in Helvetica 10 on one line at (20, 50).
    internal static string MakePdf(string path, int rotation, params string[] pageTexts)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pageTexts)
        {
            var page = builder.AddPage(PageWidth, PageHeight);
            page.SetRotation(new PageRotationDegrees(rotation));
            page.AddText(text, 10, new PdfPoint(20, 50), font);
        }
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    internal static Word FindWord(string pdf, int pageIndex, string text)
    {
        using var doc = PigDocument.Open(pdf);
        return doc.GetPage(pageIndex + 1).GetWords().First(p => p.Text == text);
    }

    // The zone of a word with 1 pt around it, in percent of the page or in fractions.
    internal static OcrLine Zone(string pdf, int pageIndex, string word, bool percent = true)
    {
        var box = FindWord(pdf, pageIndex, word).BoundingBox;
        double scale = percent ? 100 : 1;
        return new OcrLine
        {
            PageIndex = pageIndex,
            Text = word,
            Left = (box.Left - 1) / PageWidth * scale,
            Top = (PageHeight - box.Top - 1) / PageHeight * scale,
            Width = (box.Width + 2) / PageWidth * scale,
            Height = (box.Height + 2) / PageHeight * scale
        };
    }

    internal static ExtractionResult Field(string name, params OcrLine[] zones)
    {
        return new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = name },
            ValidationMinConfidenceUpper = 80,
            ValidationMinConfidenceLower = 50,
            Alternatives = zones.Select(p => new ExtractionAlternative { Line = p, Confidence = 90, DescriptionValue = name + "-desc" }).ToList()
        };
    }

    // A document whose medium is the PDF, with the PDF's words as OCR results (one line a page, in fractions).
    internal static WorkflowDocument Doc(string pdf, params ExtractionResult[] fields)
    {
        var ocr = new OcrResult();
        using (var source = PigDocument.Open(pdf))
        {
            foreach (var page in source.GetPages())
            {
                var words = page.GetWords().Select(p => new OcrWord
                {
                    Text = p.Text,
                    Left = p.BoundingBox.Left / page.Width,
                    Top = (page.Height - p.BoundingBox.Top) / page.Height,
                    Width = p.BoundingBox.Width / page.Width,
                    Height = p.BoundingBox.Height / page.Height
                }).ToList();
                ocr.Pages.Add(new OcrPage { PageIndex = page.Number - 1, Lines = { new OcrLine { PageIndex = page.Number - 1, Words = words } } });
            }
        }
        return new WorkflowDocument
        {
            StoredName = Path.GetFileName(pdf),
            Media = { new Medium(pdf) { OcrResults = { ocr } } },
            ExtractionResults = new ExtractionResults { Results = fields.ToList() }
        };
    }

    internal static ZoneRemovalSettings Profile(ZoneRemovalModes mode, params ZoneRemovalField[] fields)
    {
        return new ZoneRemovalSettings { ZoneRemovalMode = mode, BorderColor = ZoneRemovalColors.Red, FillColor = ZoneRemovalColors.Black, TextColor = ZoneRemovalColors.White, DocumentFields = fields.ToList() };
    }

    internal static void Run(ZoneRemovalSettings settings, params WorkflowDocument[] docs) => Run(settings, false, docs);

    internal static void Run(ZoneRemovalSettings settings, bool ignoreErrorDocuments, params WorkflowDocument[] docs)
    {
        var process = new TestProcess(docs.ToList(), ignoreErrorDocuments);
        new ZoneRemover(new ConsoleProgress<ProgressMessage>(p => { }), process.ProcessId, CancellationToken.None).Execute(process, settings, new UpperCasePopulator());
    }

    internal static List<string> OcrWords(WorkflowDocument doc)
    {
        return doc.Media[0].OcrResults.SelectMany(p => p.Pages).SelectMany(p => p.Lines).SelectMany(p => p.Words).Select(p => p.Text).ToList();
    }

    internal static List<string> PageWords(string pdf, int pageIndex)
    {
        using var doc = PigDocument.Open(pdf);
        return doc.GetPage(pageIndex + 1).GetWords().Select(p => p.Text).ToList();
    }

    // The square annotations of a page: their rectangle and border colour.
    internal static List<(PdfRectangle Rect, double[] Color)> Squares(string pdf, int pageIndex = 0)
    {
        using var doc = PigDocument.Open(pdf);
        return doc.GetPage(pageIndex + 1).GetAnnotations().Where(p => p.Type == UglyToad.PdfPig.Annotations.AnnotationType.Square)
            .Select(p => (p.Rectangle, p.AnnotationDictionary.TryGet(NameToken.C, out ArrayToken c) ? c.Data.Select(q => ((NumericToken)q).Double).ToArray() : null)).ToList();
    }

    internal static bool Encloses(PdfRectangle outer, PdfRectangle inner)
    {
        return outer.Left <= inner.Left && outer.Bottom <= inner.Bottom && outer.Right >= inner.Right && outer.Top >= inner.Top;
    }

    internal class TestProcess : IDocumentProcess
    {
        public TestProcess(List<WorkflowDocument> docs, bool ignoreErrorDocuments)
        {
            CurrentExportDocuments = docs;
            ISelectedWorkflow = new Workflow { IgnoreErrorDocuments = ignoreErrorDocuments };
        }

        public int ProcessId => 7;
        public List<WorkflowDocument> CurrentExportDocuments { get; }
        public List<WorkflowDocument> AllExportDocuments => CurrentExportDocuments;
        public Workflow ISelectedWorkflow { get; }
    }

    internal class UpperCasePopulator : IFieldPopulator
    {
        public string ConvertText(string text, IDocumentProcess process) => text.ToUpperInvariant();
    }
}
