// Stand-in for Aspose.PDF: pages, rectangles, colours, image paragraphs and text stamps. Drawing is handed on
// to PDFsharp (XGraphics on the page); image paragraphs are converted to PNG by Magick.NET first.
using System.Globalization;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Text;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Aspose.Pdf;

/// <summary>
/// Pages are handles made of their document and a 1-based number. Stamps and flattening draw into
/// the content at once through Painter, while image paragraphs and annotations wait until
/// Document.Snapshot calls WritePending.
/// </summary>
public enum Rotation { None, on90, on180, on270 }

/// <summary>
/// Only Left is defined in this stub, while Aspose.PDF's HorizontalAlignment also has Center, Right
/// and Justify.
/// </summary>
public enum HorizontalAlignment { Left }

public sealed class Page : IDisposable
{
    internal readonly Document Doc;
    internal readonly int Number;

    internal Page(Document doc, int number)
    {
        Doc = doc;
        Number = number;
        Annotations = new AnnotationCollection(this);
        PageInfo = new PageInfo(this);
        Paragraphs = new Paragraphs(this);
    }

    // Fetched each time: the document re-opens its PDFsharp document after every snapshot.
    internal PdfPage Pdf => Doc.Pdf.Pages[Number - 1];

    /// <summary>
    /// Rotate can only be read in this stub, unlike Aspose.PDF, where Page.Rotate can also be set
    /// to turn the page.
    /// </summary>
    public Rotation Rotate => (Rotation)((Pdf.Rotate % 360 + 360) % 360 / 90);
    public Rectangle MediaBox => new Rectangle(Pdf.MediaBox.X1, Pdf.MediaBox.Y1, Pdf.MediaBox.X2, Pdf.MediaBox.Y2);

    public AnnotationCollection Annotations { get; }
    public PageInfo PageInfo { get; }
    public Paragraphs Paragraphs { get; }

    public void Accept(TextFragmentAbsorber absorber) => absorber.Visit(this);
    public void Accept(ImagePlacementAbsorber absorber) => absorber.Visit(this);

    public void AddStamp(TextStamp stamp)
    {
        Painter.On(Pdf, stamp.Background, stamp.Draw);
        Doc.Changed();
    }

    // Draws the annotations added through the API into the page content and takes them off the page.
    public void Flatten()
    {
        // Annotations the file already holds are left as they are in this stub, whereas
        // Aspose.PDF's Page.Flatten flattens every annotation on the page.
        if (Annotations.List.Count > 0)
        {
            Painter.On(Pdf, false, p => Annotations.List.ForEach(a => a.Draw(p)));
            Annotations.List.Clear();
            Doc.Changed();
        }
    }

    public void Dispose() { }

    internal void Resize(double width, double height)
    {
        var box = Pdf.MediaBox;
        Pdf.MediaBox = new PdfRectangle(new XPoint(box.X1, box.Y1), new XPoint(box.X1 + width, box.Y1 + height));
        Doc.Changed();
    }

    internal bool HasPending => Annotations.List.Count > 0 || Paragraphs.Images.Count > 0;

    // Writes the pending image paragraphs and annotations into this page's copy in a snapshot.
    internal void WritePending(PdfPage target)
    {
        var box = target.MediaBox;
        var margin = PageInfo.Margin;
        if (Paragraphs.Images.Count > 0)
        {
            Painter.On(target, false, p => Paragraphs.Images.ForEach(image => p.G.DrawImage(image.ToXImage(),
                p.Box(box.X1 + margin.Left, box.Y1 + margin.Bottom, box.X2 - margin.Right, box.Y2 - margin.Top))));
        }
        Annotations.List.ForEach(a => a.WriteTo(target));
    }
}

// XGraphics on a PDF page, taking PDF coordinates (points, origin bottom left of the unrotated page).
internal sealed class Painter
{
    internal readonly XGraphics G;
    readonly double height;

    Painter(XGraphics g, double height) => (G, this.height) = (g, height);

    internal static void On(PdfPage page, bool behind, Action<Painter> draw)
    {
        using var g = XGraphics.FromPdfPage(page, behind ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append);
        draw(new Painter(g, page.Height.Point));
    }

    internal double Y(double y) => height - y;
    internal XRect Box(double llx, double lly, double urx, double ury) => new XRect(llx, Y(ury), urx - llx, ury - lly);

    // Fills the rectangle, then strokes its edge just inside it.
    internal void Rect(Rectangle r, Color fill, double fillOpacity, Color stroke, double width)
    {
        var box = Box(r.LLX, r.LLY, r.URX, r.URY);
        if (fill != null && fillOpacity > 0)
            G.DrawRectangle(new XSolidBrush(fill.ToX(fillOpacity)), box);
        if (stroke != null && width > 0)
        {
            box.Inflate(-width / 2, -width / 2);
            G.DrawRectangle(new XPen(stroke.ToX(1), width), box);
        }
    }
}

public sealed class Rectangle
{
    public Rectangle(double llx, double lly, double urx, double ury) => (LLX, LLY, URX, URY) = (llx, lly, urx, ury);

    public double LLX { get; }
    public double LLY { get; }
    public double URX { get; }
    public double URY { get; }
    public double Width => URX - LLX;
    public double Height => URY - LLY;
    public bool IsIntersect(Rectangle other) => LLX < other.URX && other.LLX < URX && LLY < other.URY && other.LLY < URY;
}

public sealed class PageSize
{
    PageSize(double width, double height) => (Width, Height) = (width, height);

    /// <summary>
    /// Only A2 exists in this stub, while Aspose.PDF's PageSize offers many more standard sizes.
    /// </summary>
    public static PageSize A2 { get; } = new PageSize(1190.55, 1683.78);

    public double Width { get; }
    public double Height { get; }
}

public sealed class Color
{
    readonly System.Drawing.Color value;

    Color(System.Drawing.Color value) => this.value = value;

    /// <summary>
    /// This stub names seven colours and has no Gray, which Aspose.PDF's Color provides among many
    /// more.
    /// </summary>
    public static Color Black { get; } = new Color(System.Drawing.Color.Black);
    public static Color Blue { get; } = new Color(System.Drawing.Color.Blue);
    public static Color Green { get; } = new Color(System.Drawing.Color.Green);
    public static Color Orange { get; } = new Color(System.Drawing.Color.Orange);
    public static Color Red { get; } = new Color(System.Drawing.Color.Red);
    public static Color White { get; } = new Color(System.Drawing.Color.White);
    public static Color Yellow { get; } = new Color(System.Drawing.Color.Yellow);
    public static Color FromRgb(System.Drawing.Color color) => new Color(color);

    internal XColor ToX(double opacity) => XColor.FromArgb((int)Math.Round(opacity * 255), value.R, value.G, value.B);

    internal PdfArray ToPdfArray(PdfSharp.Pdf.PdfDocument doc) =>
        new PdfArray(doc, new PdfReal(value.R / 255.0), new PdfReal(value.G / 255.0), new PdfReal(value.B / 255.0));

    internal string ToOperands() =>
        string.Create(CultureInfo.InvariantCulture, $"{value.R / 255.0:0.###} {value.G / 255.0:0.###} {value.B / 255.0:0.###}");
}

public sealed class Paragraphs
{
    readonly Page page;
    internal readonly List<Image> Images = new List<Image>();

    internal Paragraphs(Page page) => this.page = page;

    public void Add(Image image)
    {
        image.Owner = page;
        Images.Add(image);
        page.Doc.Changed();
    }
}

// Laid out when the document is saved: stretched over the page area inside the page's margins.
public sealed class Image
{
    Stream imageStream;
    internal Page Owner;

    public Stream ImageStream
    {
        get => imageStream;
        set
        {
            imageStream = value;
            Owner?.Doc.Changed();
        }
    }

    // PDFsharp reads no TIFF (nor grey PNG): Magick.NET makes an RGB PNG. The stream is read from its start.
    internal XImage ToXImage()
    {
        using var copy = new MemoryStream();
        if (imageStream is not MemoryStream)
        {
            imageStream.Position = 0;
            imageStream.CopyTo(copy);
        }
        using var picture = new MagickImage((imageStream as MemoryStream ?? copy).ToArray());
        return XImage.FromStream(new MemoryStream(picture.ToByteArray(MagickFormat.Png24)));
    }
}

public sealed class TextStamp
{
    readonly string value;

    public TextStamp(string value) => this.value = value;

    public bool Background { get; set; }
    public double Opacity { get; set; } = 1;
    public double Width { get; set; }
    public double Height { get; set; }
    public bool Scale { get; set; }
    public bool TreatYIndentAsBaseLine { get; set; }
    public double XIndent { get; set; }
    public double YIndent { get; set; }
    public TextState TextState { get; } = new TextState();

    // The text box is the text's width by the font's ascent plus descent; Scale stretches it to Width x Height.
    internal void Draw(Painter p)
    {
        var font = (TextState.Font ?? FontRepository.FindFont("Arial")).ToXFont(TextState.FontSize);
        double ascent = TextState.FontSize * font.Metrics.Ascent / font.Metrics.UnitsPerEm;
        double descent = TextState.FontSize * font.Metrics.Descent / font.Metrics.UnitsPerEm;
        double width = p.G.MeasureString(value, font).Width;
        double sx = Scale && width > 0 ? Width / width : 1, sy = Scale ? Height / (ascent + descent) : 1;
        double baseLine = TreatYIndentAsBaseLine ? YIndent : YIndent + descent * sy;
        if (TextState.BackgroundColor != null)
        {
            p.G.DrawRectangle(new XSolidBrush(TextState.BackgroundColor.ToX(Opacity)),
                p.Box(XIndent, baseLine - descent * sy, XIndent + width * sx, baseLine + ascent * sy));
        }
        var state = p.G.Save();
        p.G.TranslateTransform(XIndent, p.Y(baseLine));
        p.G.ScaleTransform(sx, sy);
        p.G.DrawString(value, font, new XSolidBrush((TextState.ForegroundColor ?? Color.Black).ToX(Opacity)), 0, 0);
        p.G.Restore(state);
    }
}
