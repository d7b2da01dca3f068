// The host's part, and no more: loads a settings profile and a document, calls the activity, prints what came back.
using System.Xml;
using CEActZoneRemoval;
using CEActZoneRemoval.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using Newtonsoft.Json;

// The first argument picks one of four commands, each checked for its exact argument count.
// Settings come from an XML profile through LoadSettings and documents from JSON through
// LoadDocument, and every command shares the one ZoneRemover made here. Anything else prints the
// usage to standard error and exits with 2, while a finished command exits with 0.
var progress = new ConsoleProgress<ProgressMessage>(m => Console.WriteLine($"{m.Type}: {m.Message}"));
using var remover = new ZoneRemover(progress, 1, CancellationToken.None);

switch (args.FirstOrDefault())
{
    case "run" when args.Length == 3:
        var doc = LoadDocument(args[2]);
        remover.Execute(new DocumentProcess(doc), LoadSettings(args[1]), new FieldPopulator());
        // The document is printed after Execute, so it shows whatever the run changed in it.
        Console.WriteLine(JsonConvert.SerializeObject(doc, Newtonsoft.Json.Formatting.Indented));
        return 0;
    case "preview" when args.Length == 3:
        // int.Parse throws on a level that is not a whole number, and nothing here checks that the
        // level lies in the range 0 to 2.
        Console.WriteLine(remover.GeneratePreviews(LoadDocument(args[1]), int.Parse(args[2])));
        return 0;
    case "image" when args.Length == 3:
        var imageDoc = LoadDocument(args[2]);
        // The zones are the Line of every alternative of every result that has one. Only the first
        // medium's file is passed, so a document without media throws here.
        var zones = imageDoc.ExtractionResults.Results.SelectMany(p => p.Alternatives).Where(p => p.Line != null).Select(p => p.Line).ToList();
        Console.WriteLine(remover.EraseZonesImage(LoadSettings(args[1]), zones, imageDoc.Media[0].FileName));
        return 0;
    case "settings" when args.Length == 2:
        var xml = new XmlDocument();
        xml.AppendChild(LoadSettings(args[1]).SaveToXml(xml));
        xml.Save(Console.Out);
        Console.WriteLine();
        return 0;
    default:
        Console.Error.WriteLine("usage: ZoneRemovalHost run <settings.xml> <document.json> | preview <document.json> <level 0-2> | image <settings.xml> <document.json> | settings <settings.xml>");
        return 2;
}

static ZoneRemovalSettings LoadSettings(string file)
{
    var xml = new XmlDocument();
    xml.Load(file);
    return (ZoneRemovalSettings)new ZoneRemovalSettings().LoadFromXml(xml.DocumentElement, true);
}

// Media file names in the document are taken relative to the document file.
static WorkflowDocument LoadDocument(string file)
{
    var doc = JsonConvert.DeserializeObject<WorkflowDocument>(File.ReadAllText(file));
    foreach (var medium in doc.Media)
    {
        // An absolute name stays as it is, while a relative one is resolved against the document's
        // folder: scan.tif next to /data/doc.json becomes /data/scan.tif.
        medium.FileName = Path.GetFullPath(medium.FileName, Path.GetDirectoryName(Path.GetFullPath(file)));
    }
    return doc;
}

class DocumentProcess : IDocumentProcess
{
    public DocumentProcess(WorkflowDocument doc)
    {
        // The list holds only this document, and AllExportDocuments returns the same list.
        CurrentExportDocuments = new List<WorkflowDocument> { doc };
    }

    public int ProcessId => 1;
    public List<WorkflowDocument> CurrentExportDocuments { get; }
    public List<WorkflowDocument> AllExportDocuments => CurrentExportDocuments;
    public Workflow ISelectedWorkflow { get; } = new Workflow();
}

// The sample host has no text variables: the text is handed back as it is.
class FieldPopulator : IFieldPopulator
{
    public string ConvertText(string text, IDocumentProcess process) => text;
}
