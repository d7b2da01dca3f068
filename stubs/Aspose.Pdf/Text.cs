// Stand-in for Aspose.PDF text: finding text and images hands the work on to PdfPig (words, letters and image
// bounds of the page as it currently stands); fonts and measuring hand it on to PDFsharp (XFont on Debian's
// Liberation fonts, which stand in for Arial/Helvetica, Times and Courier).
using System.Collections;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Aspose.Pdf.Text;

public sealed class TextSearchOptions
{
    public TextSearchOptions(bool isRegularExpressionUsed) => IsRegularExpressionUsed = isRegularExpressionUsed;

    internal bool IsRegularExpressionUsed { get; }
}

// Runs the phrase (a regular expression, or literal text) over each word PdfPig's nearest-neighbour word
// extractor finds on the page.
public sealed class TextFragmentAbsorber
{
    readonly Regex regex;

    public TextFragmentAbsorber(string phrase, TextSearchOptions options) =>
        regex = new Regex(options.IsRegularExpressionUsed ? phrase : Regex.Escape(phrase));

    public TextFragmentCollection TextFragments { get; private set; } = new TextFragmentCollection();
    public void Reset() => TextFragments = new TextFragmentCollection();

    public void Visit(Page page)
    {
        var found = new TextFragmentCollection();
        var pigPage = page.Doc.Reader().GetPage(page.Number);
        foreach (var word in pigPage.GetWords(NearestNeighbourWordExtractor.Instance))
        {
            var letterOfChar = word.Letters.SelectMany(l => l.Value.Select(c => l)).ToList();
            foreach (Match match in regex.Matches(word.Text))
            {
                if (match.Length > 0)
                {
                    var first = letterOfChar[Math.Min(match.Index, letterOfChar.Count - 1)];
                    found.List.Add(new TextFragment(match.Value, page, UserSpace.From(pigPage, first.StartBaseLine), first));
                }
            }
        }
        TextFragments = found;
    }
}

public sealed class TextFragmentCollection : IEnumerable<TextFragment>
{
    internal readonly List<TextFragment> List = new List<TextFragment>();
    internal TextFragmentCollection() { }
    public int Count => List.Count;
    public TextFragment this[int index] => List[index - 1];
    public void Remove(TextFragment fragment) => List.Remove(fragment);
    public IEnumerator<TextFragment> GetEnumerator() => List.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// Position is the start of the first letter's baseline; the font is the one PdfPig reports.
public sealed class TextFragment
{
    internal TextFragment(string text, Page page, PdfPoint start, Letter first)
    {
        Text = text;
        Page = page;
        Position = new Position(start.X, start.Y);
        TextState = new TextState { Font = new Font(first.FontName), FontSize = (float)first.PointSize };
    }

    public string Text { get; }
    public Page Page { get; }
    public Position Position { get; set; }
    public TextState TextState { get; }
}

public sealed class Position
{
    internal Position(double xIndent, double yIndent) => (XIndent, YIndent) = (xIndent, yIndent);

    public double XIndent { get; }
    public double YIndent { get; }
}

public sealed class TextState
{
    internal TextState() { }

    public Font Font { get; set; }
    public float FontSize { get; set; } = 12;
    public Color ForegroundColor { get; set; }
    public Color BackgroundColor { get; set; }
}

public sealed class Font
{
    internal Font(string fontName) => FontName = fontName;

    public string FontName { get; }

    // The width of the text in points.
    public double MeasureString(string text, float fontSize)
    {
        using var g = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
        return g.MeasureString(text, ToXFont(fontSize)).Width;
    }

    // Unicode encoding: PDFsharp writes a ToUnicode map, so the drawn text can be extracted again.
    internal XFont ToXFont(double size)
    {
        LiberationFonts.Register();
        return new XFont(LiberationFonts.Family(FontName) ?? throw new ArgumentException($"Font '{FontName}' not found"),
            size, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
    }
}

public static class FontRepository
{
    public static Font FindFont(string fontName) =>
        LiberationFonts.Family(fontName) != null ? new Font(fontName) : throw new ArgumentException($"Font '{fontName}' not found");
}

// Gives the drawn rectangle of each image on the page, as PdfPig finds them.
public sealed class ImagePlacementAbsorber
{
    public IReadOnlyList<ImagePlacement> ImagePlacements { get; private set; } = new List<ImagePlacement>();

    internal void Visit(Page page)
    {
        var pigPage = page.Doc.Reader().GetPage(page.Number);
        ImagePlacements = pigPage.GetImages().Select(image =>
        {
            var box = image.BoundingBox;
            var corners = new[] { box.BottomLeft, box.BottomRight, box.TopLeft, box.TopRight }.Select(c => UserSpace.From(pigPage, c)).ToList();
            return new ImagePlacement(new Rectangle(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y)));
        }).ToList();
    }
}

// PdfPig gives positions on the page as shown (turned by /Rotate, origin at the crop box's corner);
// Aspose's, and this stand-in's rectangles, are in PDF user space.
internal static class UserSpace
{
    internal static PdfPoint From(UglyToad.PdfPig.Content.Page page, PdfPoint p)
    {
        var box = page.CropBox.Bounds;
        var (x, y) = ((page.Rotation.Value % 360 + 360) % 360) switch
        {
            90 => (box.Width - p.Y, p.X),
            180 => (box.Width - p.X, box.Height - p.Y),
            270 => (p.Y, box.Height - p.X),
            _ => (p.X, p.Y),
        };
        return new PdfPoint(box.Left + x, box.Bottom + y);
    }
}

public sealed class ImagePlacement
{
    internal ImagePlacement(Rectangle rectangle) => Rectangle = rectangle;

    public Rectangle Rectangle { get; }
}

// PDFsharp's font resolver on Linux: serves the Liberation files for the fonts they stand in for.
internal sealed class LiberationFonts : IFontResolver
{
    const string Folder = "/usr/share/fonts/truetype/liberation/";
    static readonly object Gate = new object();
    static readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();

    internal static void Register()
    {
        lock (Gate)
        {
            GlobalFontSettings.FontResolver ??= new LiberationFonts();
        }
    }

    // "ABCDEF+Arial-BoldMT", "TimesNewRomanPSMT", "Courier New,Bold" ... -> the Liberation family, or null.
    internal static string Family(string fontName)
    {
        var name = Regex.Replace(fontName, "^[A-Z]{6}\\+", "").Split(',', '-')[0].Replace(" ", "").ToLowerInvariant();
        return Regex.Replace(name, "(ps)?(mt)?$", "") switch
        {
            "arial" or "helvetica" or "liberationsans" => "Liberation Sans",
            "times" or "timesroman" or "timesnewroman" or "liberationserif" => "Liberation Serif",
            "courier" or "couriernew" or "liberationmono" => "Liberation Mono",
            _ => null,
        };
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var family = Family(familyName);
        var style = bold ? (italic ? "BoldItalic" : "Bold") : (italic ? "Italic" : "Regular");
        return family == null ? null : new FontResolverInfo(family.Replace(" ", "") + "-" + style);
    }

    public byte[] GetFont(string faceName) => Files.GetOrAdd(faceName, face => File.ReadAllBytes(Folder + face + ".ttf"));
}
