/*
 * Hold a piece of PDF page text with its page index and bounds: TextBlock keeps one rectangle,
 * while TextBlockDifference keeps two rectangles and the Aspose text fragment itself.
 */
using System.Drawing;
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Operators;
using Aspose.Pdf.Text;

namespace CEActZoneRemoval.Legacy;

internal class TextBlock
{
    internal Aspose.Pdf.Rectangle Rect { get; set; }

    internal int PageIndex { get; set; }

    internal string? Text { get; set; }
}

internal class TextBlockDifference
{
    internal Aspose.Pdf.Rectangle RectBefore { get; set; }

    internal Aspose.Pdf.Rectangle RectAfter { get; set; }

    internal int PageIndex { get; set; }

    internal string? Text { get; set; }

    internal TextFragment Fragment { get; set; }
}
