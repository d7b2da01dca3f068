// Stand-in for Aspose.PDF annotations: they stay in a list per page until the document is saved, then PDFsharp
// writes them as real /Square or /Redact annotations with an appearance stream. Flatten and Redact draw with
// PDFsharp; Redact finds the letters to take out with PdfPig (see Redactor.cs).
using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Aspose.Pdf.Annotations;

public abstract class Annotation
{
    private protected Annotation(Page page, Rectangle rect) => (Page, Rect) = (page, rect);

    public Page Page { get; internal set; }
    public Rectangle Rect { get; set; }
    public Color Color { get; set; }
    public double Opacity { get; set; } = 1;
    public int ZIndex { get; set; }
    public Border Border { get; set; }

    internal abstract string Subtype { get; }
    internal abstract Color Stroke { get; }
    internal abstract Color Fill { get; }
    internal abstract double FillOpacity { get; }
    internal double StrokeWidth => Border?.Width ?? 1;
    internal void Draw(Painter p) => p.Rect(Rect, Fill, FillOpacity, Stroke, StrokeWidth);

    // Adds this annotation to the page's /Annots, with a normal appearance (/AP /N) drawing the same box.
    internal void WriteTo(PdfPage page)
    {
        var doc = page.Owner;
        double w = Rect.Width, h = Rect.Height, bw = StrokeWidth;
        var ops = new StringBuilder();
        if (Fill != null && FillOpacity > 0)
            ops.Append(string.Create(CultureInfo.InvariantCulture, $"/G0 gs {Fill.ToOperands()} rg 0 0 {w} {h} re f\n"));
        if (Stroke != null && bw > 0)
            ops.Append(string.Create(CultureInfo.InvariantCulture, $"{Stroke.ToOperands()} RG {bw} w {bw / 2} {bw / 2} {w - bw} {h - bw} re S\n"));
        var form = Dictionary(doc, ("/Type", new PdfName("/XObject")), ("/Subtype", new PdfName("/Form")),
            ("/BBox", new PdfRectangle(new XPoint(0, 0), new XPoint(w, h))),
            ("/Resources", Dictionary(doc, ("/ExtGState", Dictionary(doc, ("/G0", Dictionary(doc, ("/ca", new PdfReal(FillOpacity)))))))));
        form.CreateStream(Encoding.ASCII.GetBytes(ops.ToString()));
        doc.Internals.AddObject(form);
        var annotation = Dictionary(doc, ("/Type", new PdfName("/Annot")), ("/Subtype", new PdfName(Subtype)),
            ("/Rect", new PdfRectangle(new XPoint(Rect.LLX, Rect.LLY), new XPoint(Rect.URX, Rect.URY))), ("/F", new PdfInteger(4)),
            ("/BS", Dictionary(doc, ("/W", new PdfReal(bw)))), ("/AP", Dictionary(doc, ("/N", form.Reference))));
        if (Stroke != null)
            annotation.Elements["/C"] = Stroke.ToPdfArray(doc);
        if (Fill != null)
            annotation.Elements["/IC"] = Fill.ToPdfArray(doc);
        doc.Internals.AddObject(annotation);
        if (page.Elements.GetArray("/Annots") == null)
            page.Elements["/Annots"] = new PdfArray(doc);
        page.Elements.GetArray("/Annots").Elements.Add(annotation.Reference);
    }

    static PdfDictionary Dictionary(PdfSharp.Pdf.PdfDocument doc, params (string Key, PdfItem Value)[] entries)
    {
        var dictionary = new PdfDictionary(doc);
        foreach (var (key, value) in entries)
            dictionary.Elements[key] = value;
        return dictionary;
    }
}

public sealed class Border
{
    public Border(Annotation parent) { }
    public double Width { get; set; } = 1;
}

// Opacity is the opacity of the interior only: the border is always drawn.
public sealed class SquareAnnotation : Annotation
{
    public SquareAnnotation(Page page, Rectangle rect) : base(page, rect) { }

    public Color InteriorColor { get; set; }

    internal override string Subtype => "/Square";
    internal override Color Stroke => Color;
    internal override Color Fill => InteriorColor;
    internal override double FillOpacity => Opacity;
}

public sealed class RedactionAnnotation : Annotation
{
    public RedactionAnnotation(Page page, Rectangle rect) : base(page, rect) { }

    public Color FillColor { get; set; }
    public Color BorderColor { get; set; }
    public HorizontalAlignment TextAlignment { get; set; }

    internal override string Subtype => "/Redact";
    internal override Color Stroke => BorderColor;
    internal override Color Fill => FillColor;
    internal override double FillOpacity => 1;

    // Takes the text inside Rect out of the page content, paints Rect and leaves the page.
    public void Redact()
    {
        Redactor.RemoveText(Page, Rect);
        Painter.On(Page.Pdf, false, Draw);
        Page.Annotations.Remove(this);
    }
}

public sealed class AnnotationCollection
{
    readonly Page page;
    internal readonly List<Annotation> List = new List<Annotation>();
    internal AnnotationCollection(Page page) => this.page = page;
    public int Count => List.Count;
    public Annotation this[int index] => List[index - 1];

    // The page it is added to is the annotation's page.
    public void Add(Annotation annotation)
    {
        annotation.Page = page;
        List.Add(annotation);
        page.Doc.Changed();
    }

    // Removes the annotations added through the API and those the file holds.
    public void Clear()
    {
        List.Clear();
        page.Pdf.Elements.Remove("/Annots");
        page.Doc.Changed();
    }

    internal void Remove(Annotation annotation)
    {
        List.Remove(annotation);
        page.Doc.Changed();
    }
}
