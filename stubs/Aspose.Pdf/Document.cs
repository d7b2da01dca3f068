// Stand-in for Aspose.PDF: Document and its page list hand the work on to PDFsharp (the live, editable
// document, saving and page import) and PdfPig (reading the document as it currently stands).
// Convert to PDF/A is a plain stand-in: no served package writes PDF/A, so the document is kept as it is,
// only PdfFormat takes the new value and Convert returns true.
using System.Collections;
using System.IO.Compression;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf;

public enum PdfFormat { v_1_7, PDF_A_3U }

public enum ConvertErrorAction { Delete }

public sealed class Document : IDisposable
{
    // The live PDFsharp document (Modify mode). PDFsharp cannot edit a document once saved, so each snapshot
    // re-opens it from the saved bytes; pages are therefore always fetched by number.
    internal PdfSharp.Pdf.PdfDocument Pdf;
    internal readonly List<Page> PageCache = new List<Page>();
    byte[] snapshot;
    UglyToad.PdfPig.PdfDocument reader;
    PdfSharp.Pdf.PdfDocument importSource;

    public Document(string path) : this(PdfReader.Open(path, PdfDocumentOpenMode.Modify)) { }
    public Document() : this(new PdfSharp.Pdf.PdfDocument()) { }

    Document(PdfSharp.Pdf.PdfDocument pdf)
    {
        Pdf = pdf;
        Pages = new PageCollection(this);
    }

    public PageCollection Pages { get; }
    public PageInfo PageInfo { get; } = new PageInfo(null);
    public PdfFormat PdfFormat { get; private set; } = PdfFormat.v_1_7;

    public bool Convert(string outputLogFileName, PdfFormat format, ConvertErrorAction action)
    {
        PdfFormat = format;
        return true;
    }

    public void Save(string outputFileName) => File.WriteAllBytes(outputFileName, WithChecksums(Snapshot()));
    public void Dispose() => Changed();

    // The document as it stands, with the pending annotations and image paragraphs written in.
    internal byte[] Snapshot()
    {
        if (snapshot != null)
            return snapshot;
        var plain = ToBytes(Pdf);
        Pdf = Open(plain);
        var pending = PageCache.Where(p => p.HasPending).ToList();
        if (pending.Count == 0)
            return snapshot = plain;
        var copy = Open(plain);
        pending.ForEach(p => p.WritePending(copy.Pages[p.Number - 1]));
        return snapshot = ToBytes(copy);
    }

    internal UglyToad.PdfPig.PdfDocument Reader() => reader ??= UglyToad.PdfPig.PdfDocument.Open(Snapshot());

    // PDFsharp only imports pages from a document opened in Import mode.
    internal PdfSharp.Pdf.PdfDocument ImportSource() =>
        importSource ??= PdfReader.Open(new MemoryStream(Snapshot()), PdfDocumentOpenMode.Import);

    internal void Changed()
    {
        snapshot = null;
        reader?.Dispose();
        reader = null;
        importSource = null;
    }

    // PDFsharp 6.2.4 on .NET 10 writes its Flate streams with a wrong zlib Adler-32 checksum (ghostscript and
    // poppler warn about each one): files written for others are read again and the checksums put right.
    internal static byte[] WithChecksums(byte[] bytes)
    {
        var pdf = Open(bytes);
        foreach (var dict in pdf.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            if (dict.Stream != null && dict.Elements["/Filter"] is PdfName { Value: "/FlateDecode" })
                dict.Stream.Value = WithChecksum(dict.Stream.Value);
        }
        return ToBytes(pdf);
    }

    static byte[] WithChecksum(byte[] packed)
    {
        using var data = new MemoryStream();
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
            zlib.CopyTo(data);
        }
        catch (InvalidDataException)
        {
            return packed;
        }
        uint a = 1, b = 0;
        foreach (byte x in data.GetBuffer().AsSpan(0, (int)data.Length))
        {
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        byte[] sum = { (byte)(b >> 8), (byte)b, (byte)(a >> 8), (byte)a };
        return packed.Length >= 4 && packed.AsSpan(packed.Length - 4).SequenceEqual(sum) ? packed : [.. packed, .. sum];
    }

    static PdfSharp.Pdf.PdfDocument Open(byte[] bytes) => PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);

    static byte[] ToBytes(PdfSharp.Pdf.PdfDocument pdf)
    {
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }
}

// Hands out one Page object per page, so the same page always compares equal.
public sealed class PageCollection : IEnumerable<Page>
{
    readonly Document doc;
    internal PageCollection(Document doc) => this.doc = doc;
    public int Count => doc.Pdf.PageCount;

    public Page this[int index]
    {
        get
        {
            while (doc.PageCache.Count < Count)
                doc.PageCache.Add(new Page(doc, doc.PageCache.Count + 1));
            return doc.PageCache[index - 1];
        }
    }

    public Page Add()
    {
        doc.Pdf.AddPage().MediaBox = new PdfRectangle(new XPoint(0, 0), new XPoint(doc.PageInfo.Width, doc.PageInfo.Height));
        doc.Changed();
        return this[Count];
    }

    public void Add(Page page)
    {
        doc.Pdf.AddPage(page.Doc.ImportSource().Pages[page.Number - 1]);
        doc.Changed();
    }

    public void Add(PageCollection pages)
    {
        foreach (var page in pages)
            Add(page);
    }

    public IEnumerator<Page> GetEnumerator()
    {
        for (int i = 1; i <= Count; i++)
            yield return this[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// Document.PageInfo holds the size of pages added later; Page.PageInfo reads and sets the page's MediaBox.
public sealed class PageInfo
{
    readonly Page page;
    double width = 595, height = 842;
    internal PageInfo(Page page) => this.page = page;

    public double Width
    {
        get => page?.MediaBox.Width ?? width;
        set { if (page == null) width = value; else page.Resize(value, Height); }
    }

    public double Height
    {
        get => page?.MediaBox.Height ?? height;
        set { if (page == null) height = value; else page.Resize(Width, value); }
    }

    public MarginInfo Margin { get; } = new MarginInfo();
}

public sealed class MarginInfo
{
    public double Left { get; set; }
    public double Right { get; set; }
    public double Top { get; set; }
    public double Bottom { get; set; }
}
