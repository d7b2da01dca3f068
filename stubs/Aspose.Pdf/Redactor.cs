// Stand-in for Aspose.PDF redaction: PdfPig reads the page's letters (in content-stream order, one per shown
// character code); PDFsharp parses and rewrites the page content, dropping the glyphs whose centre lies inside
// the rectangle. Each dropped glyph becomes a TJ number of the same advance, so the other glyphs stay in place.
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Pdf.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using UglyToad.PdfPig.Content;

namespace Aspose.Pdf.Annotations;

internal sealed class Redactor
{
    // The part of the graphics state the walk needs: kept across q/Q like the PDF graphics state.
    struct TextParameters
    {
        public bool TwoByteCodes;
        public double FontSize, CharSpacing, WordSpacing, HorizontalScale;
    }

    // PDFsharp's content reader drops inline images: they are set aside before and put back after.
    static readonly Regex InlineImage = new Regex(@"(?<!\S)BI\s.*?\sID\s.*?\sEI(?!\S)", RegexOptions.Singleline);
    static readonly Regex InlineImageMark = new Regex(@"/StandInInlineImage(\d+) MP");

    readonly UglyToad.PdfPig.Content.Page pigPage;
    readonly Rectangle rect;
    int next, formDepth;
    bool removed;

    Redactor(UglyToad.PdfPig.Content.Page pigPage, Rectangle rect) => (this.pigPage, this.rect) = (pigPage, rect);

    IReadOnlyList<Letter> Letters => pigPage.Letters;

    // The content is only rewritten when its character codes map one to one onto PdfPig's letters.
    internal static void RemoveText(Page page, Rectangle rect)
    {
        var redactor = new Redactor(page.Doc.Reader().GetPage(page.Number), rect);
        var pdfPage = page.Pdf;
        var images = new List<string>();
        var text = InlineImage.Replace(Encoding.Latin1.GetString(pdfPage.Contents.CreateSingleContent().Stream.UnfilteredValue), image =>
        {
            images.Add(image.Value);
            return $" /StandInInlineImage{images.Count - 1} MP ";
        });
        var content = redactor.Walk(ContentReader.ReadContent(Encoding.Latin1.GetBytes(text)), pdfPage.Elements.GetDictionary("/Resources"));
        if (redactor.removed && redactor.next == redactor.Letters.Count)
        {
            text = InlineImageMark.Replace(Encoding.Latin1.GetString(content.ToContent()), mark => images[int.Parse(mark.Groups[1].Value)]);
            pdfPage.Contents.ReplaceContent(new CSequence()).Stream.Value = Encoding.Latin1.GetBytes(text);
        }
    }

    CSequence Walk(CSequence content, PdfDictionary resources)
    {
        var result = new CSequence();
        var saved = new Stack<TextParameters>();
        var state = new TextParameters { HorizontalScale = 1 };
        foreach (var item in content)
        {
            if (item is not COperator op)
            {
                result.Add(item);
                continue;
            }
            var args = op.Operands;
            switch (op.Name)
            {
                case "q": saved.Push(state); break;
                case "Q": state = saved.Count > 0 ? saved.Pop() : state; break;
                case "Tc": state.CharSpacing = Number(args[0]); break;
                case "Tw": state.WordSpacing = Number(args[0]); break;
                case "Tz": state.HorizontalScale = Number(args[0]) / 100; break;
                case "Do": SkipForm(Resource(resources, "/XObject", args[0]), resources); break;
                case "Tf":
                    state.TwoByteCodes = Resource(resources, "/Font", args[0])?.Elements.GetName("/Subtype") == "/Type0";
                    state.FontSize = Number(args[1]);
                    break;
                case "Tj" or "'" or "\"" or "TJ":
                    if (op.Name == "\"")
                        (state.WordSpacing, state.CharSpacing) = (Number(args[0]), Number(args[1]));
                    var shown = Show(op.Name == "TJ" ? (CArray)args[0] : new[] { args[args.Count - 1] }, state);
                    if (shown == null)
                        break;
                    if (op.Name == "\"")
                    {
                        result.Add(Operator("Tw", args[0]));
                        result.Add(Operator("Tc", args[1]));
                    }
                    if (op.Name is "'" or "\"")
                        result.Add(Operator("T*"));
                    result.Add(Operator("TJ", shown));
                    continue;
            }
            result.Add(op);
        }
        return result;
    }

    // Returns the string(s) as a TJ array without the glyphs inside the rectangle, or null if none is.
    CArray Show(IEnumerable<CObject> items, TextParameters state)
    {
        var array = new CArray();
        bool changed = false;
        int step = state.TwoByteCodes ? 2 : 1;
        foreach (var item in items)
        {
            if (item is not CString text)
            {
                array.Add(item);
                continue;
            }
            int kept = 0;
            for (int i = 0; i + step <= text.Value.Length; i += step)
            {
                var letter = next < Letters.Count ? Letters[next] : null;
                next++;
                if (formDepth > 0 || letter == null || !Inside(letter))
                    continue;
                changed = true;
                if (i > kept)
                    array.Add(new CString { Value = text.Value.Substring(kept, i - kept), CStringType = CStringType.String });
                bool space = step == 1 && text.Value[i] == ' ';
                array.Add(new CReal { Value = -Advance(letter, state, space) });
                kept = i + step;
            }
            if (kept < text.Value.Length)
                array.Add(new CString { Value = text.Value.Substring(kept), CStringType = CStringType.String });
        }
        removed |= changed;
        return changed ? array : null;
    }

    // The glyph's advance in thousandths of text space: its width (from PdfPig's baseline) plus Tc and Tw.
    static double Advance(Letter letter, TextParameters state, bool space)
    {
        double dx = letter.EndBaseLine.X - letter.StartBaseLine.X, dy = letter.EndBaseLine.Y - letter.StartBaseLine.Y;
        double width = letter.PointSize > 0 ? Math.Sqrt(dx * dx + dy * dy) / letter.PointSize / state.HorizontalScale : 0;
        double spacing = state.FontSize != 0 ? (state.CharSpacing + (space ? state.WordSpacing : 0)) / state.FontSize : 0;
        return (width + spacing) * 1000;
    }

    // The glyph's centre: the middle of its baseline, raised by 0.35 x its size.
    bool Inside(Letter letter)
    {
        var start = UserSpace.From(pigPage, letter.StartBaseLine);
        var end = UserSpace.From(pigPage, letter.EndBaseLine);
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        double upX = length > 0 ? -dy / length : 0, upY = length > 0 ? dx / length : 1;
        double x = (start.X + end.X) / 2 + upX * 0.35 * letter.PointSize;
        double y = (start.Y + end.Y) / 2 + upY * 0.35 * letter.PointSize;
        return x >= rect.LLX && x <= rect.URX && y >= rect.LLY && y <= rect.URY;
    }

    // PdfPig lists the letters a form XObject shows where it is drawn: step over them, leaving the form as it is.
    void SkipForm(PdfDictionary form, PdfDictionary resources)
    {
        if (form?.Elements.GetName("/Subtype") != "/Form" || form.Stream == null)
            return;
        formDepth++;
        Walk(ContentReader.ReadContent(form.Stream.UnfilteredValue), form.Elements.GetDictionary("/Resources") ?? resources);
        formDepth--;
    }

    static PdfDictionary Resource(PdfDictionary resources, string kind, CObject name) =>
        resources?.Elements.GetDictionary(kind)?.Elements.GetDictionary(((CName)name).Name);

    static double Number(CObject value) => value is CInteger integer ? integer.Value : ((CReal)value).Value;

    static COperator Operator(string name, params CObject[] operands)
    {
        var op = OpCodes.OperatorFromName(name);
        Array.ForEach(operands, op.Operands.Add);
        return op;
    }
}
