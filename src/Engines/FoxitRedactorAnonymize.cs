/*
 * Redacts rectangular zones out of PDF pages with the Foxit SDK and draws labelled boxes in their
 * place. RedactInternal makes two passes over the distinct pages that have zones. The first pass
 * finds each zone's words with a text search, records a PagePosition and the pre-redaction text of
 * each MCID span, and marks redaction annotations on one shared Redaction object. After
 * Redaction.Apply succeeds, ApplyAnnotationsAndCompliance reopens the same pages to draw overlay
 * squares, write the replacement text and rewrite Alt text by comparing span text before and
 * after. The pagePositions and markedContentTexts lists carry state between the passes, so the
 * apply step must come between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using foxit;
using foxit.common;
using foxit.common.fxcrt;
using foxit.pdf;
using foxit.pdf.graphics;
using foxit.pdf.objects;
using CECommon;
using CEActZoneRemoval.Common;
using CEActZoneRemoval.Engines.Foxit;
using CEActZoneRemoval.Settings;
using CECommon.Structures;
using foxit.addon;
using foxit.addon.accessibility;
using foxit.pdf.annots;
using Rotation = foxit.common.Rotation;

namespace CEActZoneRemoval.Engines
{
    /// <summary>
    /// Holds only the settings between calls; every Redact call builds its own page lists, document
    /// and Redaction object, so calls share no per-document state.
    /// </summary>
    public class FoxitRedactorAnonymize
    {
        /// <summary>
        /// Read for the border, fill and text colours, the removal mode and the refusal-ground
        /// prefix; the FullRedactionTest mode switches the output to diagnostic colours and grey
        /// outlines instead of filled boxes.
        /// </summary>
        private readonly ZoneRemovalSettings _settings;
        public FoxitRedactorAnonymize(ZoneRemovalSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns RedactInternal's flag telling whether any processed page has a crop box not
        /// anchored at the origin; the result file is written only when the redactions apply,
        /// otherwise an exception propagates.
        /// </summary>
        internal bool Redact(string sourceFileName, string resultFileName, List<RemovalZone> zones)
        {
            return RedactInternal(sourceFileName, resultFileName, zones);
        }

        private bool RedactInternal(string sourceFileName, string resultFileName, List<RemovalZone> zones)
        {
            // Containment test in PDF space, where top is the larger y: rect must lie wholly
            // inside region on all four sides, so a match that crosses the region edge by any
            // amount is rejected.
            bool IsRectWithinRegion(RectF rect, RectF region)
            {
                return rect.left >= region.left && rect.right <= region.right &&
                       rect.bottom >= region.bottom && rect.top <= region.top;
            }


            try
            {
                // Returned to the caller, and it stays false only when every processed page's crop
                // box starts at the origin with a positive right and top.
                bool isSpecial = false;
                CECommon.FoxitInitializer.InitializeEngine();

                // Only pages that carry zones are opened; Distinct stops a page with several zones
                // from being handled twice, and the second pass walks this same sequence.
                IEnumerable<int> pages = zones.Select(p => p.Line.PageIndex).Distinct();

                // One entry per drawn zone, carrying the matched or fallback rectangle,
                // replacement text and MCID from the first pass into the second.
                List<PagePosition> pagePositions = new List<PagePosition>();
                // One entry per page and MCID pair, holding the span's text as it was before
                // redaction so it can be compared with the text afterwards.
                List<MarkedContentTexts> markedContentTexts = new List<MarkedContentTexts>();

                using (PDFDoc doc = new PDFDoc(sourceFileName))
                {
                    // Open the PDF document to find all appearances of the pattern
                    ErrorCode error = doc.Load(null);
                    // A load failure stops the whole call before any page is touched, and the
                    // message carries the file name and the SDK error code.
                    if (error != ErrorCode.e_ErrSuccess)
                    {
                        throw new Exception($"The PDFDoc [{sourceFileName}] Error: {error}");
                    }

                    // All zones of all pages are marked on this single Redaction object, and they
                    // are applied together after the page loop ends.
                    using (foxit.addon.Redaction redaction = new Redaction(doc))
                    {
                        foreach (var iPage in pages)
                        {
                            using (PDFPage pdfPage = doc.GetPage(iPage))
                            {
                                float pageWidth = pdfPage.GetWidth();
                                float pageHeight = pdfPage.GetHeight();
                                RectF box = pdfPage.GetBox(PDFPage.BoxType.e_CropBox);

                                // A crop box such as (0, 0, 595, 842) leaves the flag alone, while
                                // (10, 10, 605, 852) sets it, and so does an all-zero box, because
                                // its right is not positive.
                                if (box.left != 0 || box.right <= 0 || box.top <= 0 || box.bottom != 0)
                                {
                                    isSpecial = true;
                                }

                                // An all-zero crop box is treated as absent, and the media box is
                                // used for the coordinate conversion instead.
                                if (box.left == 0 && box.right == 0 && box.top == 0 && box.bottom == 0)
                                {
                                    box = pdfPage.GetBox(PDFPage.BoxType.e_MediaBox);
                                }

                                // The page must be parsed before the TextPage and the
                                // graphics-object lookups below can see its content.
                                pdfPage.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);

                                using (TextPage tp = new TextPage(pdfPage, (int)TextPage.TextParseFlags.e_ParseTextNormal))
                                {
                                    using (TextSearch ts = new TextSearch(tp))
                                    {
                                        // Zones with zero or negative height are skipped entirely:
                                        // no search, no redaction mark and no PagePosition are
                                        // made for them.
                                        foreach (var zone in zones
                                                     .Where(p => p.Line.PageIndex == iPage && p.Line.Height > 0D))
                                        {
                                            OcrLine line = zone.Line;
                                            bool isRelativeCoordinateSystem = line.Left <= 1D && line.Top <= 1D && line.Width <= 1D && line.Height <= 1D;

                                            double lineLeft = Math.Max(line.Left, 0D);
                                            double lineTop = Math.Max(line.Top, 0D);
                                            double lineWidth = line.Width;
                                            double lineHeight = line.Height;

                                            if (isRelativeCoordinateSystem)
                                            {
                                                lineHeight = Math.Min(lineHeight, 1D - lineTop);
                                                lineWidth = Math.Min(lineWidth, 1D - lineLeft);
                                            }
                                            else
                                            {
                                                lineHeight = Math.Min(lineHeight, 100D - lineTop) / 100D;
                                                lineWidth = Math.Min(lineWidth, 100D - lineLeft) / 100D;
                                            }

                                            Rotation rotation = pdfPage.GetRotation();
                                            // Converts the zone into page space for the page
                                            // rotation and the chosen box; the value named top is
                                            // then passed in the bottom slot of the RectF
                                            // constructors below, so bottom - top gives the zone
                                            // height.
                                            FoxitHelper.AdjustCoordinatesForRotation(line, rotation, pageWidth, pageHeight, box, out double left, out double top, out double right, out double bottom);

                                            float textHeight = (float)(bottom - top);
                                            float widthExt = 1.0f;
                                            float heightExt = 0.2f;

                                            // Widens the zone by one zone height left and right
                                            // and by a fifth of it above and below; for left 100,
                                            // right 200, top 500, bottom 510 the search region
                                            // runs from x 90 to 210 and y 498 to 512.
                                            RectF searchRegion = new RectF((float)left - textHeight * widthExt, (float)top - textHeight * heightExt, (float)right + textHeight * widthExt, (float)bottom + textHeight * heightExt);
                                            RectFArray rect_array = new RectFArray();

                                            // Starts as the border colour; zones handled by the
                                            // text search switch to the fill colour below, so
                                            // outside test mode only form-object zones keep it.
                                            ZoneRemovalColors zoneBoxColor = _settings.BorderColor;

                                            // The search pattern is the zone's OCR words joined by
                                            // single spaces, so words "Invoice" and "12" give
                                            // "Invoice 12"; a zone without words gives an empty
                                            // pattern and no search.
                                            var zoneText = string.Join(" ", zone.Line.Words.Select(p => p.Text));

                                            // First, check if there is a form object at this location
                                            GraphicsObject graphicsObject = pdfPage.GetGraphicsObjectAtRectangle(new RectF((float)left, (float)top, (float)right, (float)bottom), GraphicsObject.Type.e_TypeFormXObject);
                                            // A form XObject at the zone is treated as an image:
                                            // no text search runs, and the zone falls through to
                                            // the plain rectangle below.
                                            bool isImage = (graphicsObject != null);

                                            // If no form object found, search for text
                                            if (!isImage)
                                            {
                                                if (!string.IsNullOrWhiteSpace(zoneText))
                                                {
                                                    ts.SetPattern(zoneText, false);
                                                    bool found = false;
                                                    // Every match on the page is visited; when a
                                                    // rectangle of a match lies inside the widened
                                                    // region, that match's whole rectangle array is
                                                    // appended, so the same words elsewhere on the page
                                                    // are not redacted.
                                                    while (ts.FindNext())
                                                    {
                                                        RectFArray resultArray = ts.GetMatchRects();
                                                        for (int index = 0; index < resultArray.GetSize(); index++)
                                                        {
                                                            if (IsRectWithinRegion(resultArray.GetAt(index), searchRegion))
                                                            {
                                                                rect_array.InsertAt(rect_array.GetSize(), resultArray);
                                                                found = true;
                                                            }
                                                        }
                                                    }

                                                    // If exact match not found, try again without the space after punctuation characters
                                                    if (!found)
                                                    {
                                                        // Drops only the space after each listed character:
                                                        // "art ( 12 )" becomes "art (12 )", because the
                                                        // space before ")" is not touched and nothing
                                                        // follows the final ")".
                                                        var valuesToSearch = new List<char>{'+', '-', '_', '(', '@', ')', '\'', '"'};
                                                        string zoneTextModified = zoneText;
                                                        foreach (var search in valuesToSearch)
                                                        {
                                                            zoneTextModified = zoneTextModified.Replace($"{search} ", search.ToString());
                                                        }
                                                        ts.SetPattern(zoneTextModified, false);
                                                        while (ts.FindNext())
                                                        {
                                                            RectFArray resultArray = ts.GetMatchRects();
                                                            for (int index = 0; index < resultArray.GetSize(); index++)
                                                            {
                                                                if (IsRectWithinRegion(resultArray.GetAt(index), searchRegion))
                                                                {
                                                                    rect_array.InsertAt(rect_array.GetSize(), resultArray);
                                                                    found = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // Use the fill color for the zone box
                                                zoneBoxColor = _settings.FillColor;

                                                // merge multiple rectangles
                                                if (rect_array.GetSize() > 1)
                                                {
                                                    // Collapses all match rectangles into their union,
                                                    // so a match split over two text lines becomes one
                                                    // box; rects (100, 500, 150, 510) and (90, 488, 140,
                                                    // 498) as left, bottom, right, top give (90, 488,
                                                    // 150, 510).
                                                    float minLeft = 100000000;
                                                    float maxRight = 0;
                                                    float minBottom = 9999999;
                                                    float maxTop = 0;
                                                    for (int index = 0; index < rect_array.GetSize(); index++)
                                                    {
                                                        if (rect_array.GetAt(index).left < minLeft)
                                                        {
                                                            minLeft = rect_array.GetAt(index).left;
                                                        }
                                                        if (rect_array.GetAt(index).right > maxRight)
                                                        {
                                                            maxRight = rect_array.GetAt(index).right;
                                                        }
                                                        if (rect_array.GetAt(index).bottom < minBottom)
                                                        {
                                                            minBottom = rect_array.GetAt(index).bottom;
                                                        }
                                                        if (rect_array.GetAt(index).top > maxTop)
                                                        {
                                                            maxTop = rect_array.GetAt(index).top;
                                                        }
                                                    }
                                                    rect_array = new RectFArray();
                                                    rect_array.Add(new RectF(minLeft, minBottom, maxRight, maxTop));

                                                    // The union must still fit inside the widened
                                                    // region; if it spills outside, the whole call fails
                                                    // with an exception rather than redacting a larger
                                                    // area.
                                                    if (!IsRectWithinRegion(rect_array.GetAt(0), searchRegion))
                                                    {
                                                        throw new Exception("RectArray > 1 on page " + iPage);
                                                    }
                                                }
                                            }

                                            
                                            // reset to container zone if rect_array is empty.
                                            bool isZoneResized = true;
                                            // With no match, or for a form object, the zone's own
                                            // rectangle is redacted instead of the matched text.
                                            if (rect_array.GetSize() == 0)
                                            {
                                                // Test mode colours show why no match was used:
                                                // yellow for a zone without words, orange for words
                                                // that were not found in place, green for a form
                                                // object.
                                                if (_settings.ZoneRemovalMode == ZoneRemovalModes.FullRedactionTest)
                                                {
                                                    if (!isImage)
                                                    {
                                                        if (string.IsNullOrWhiteSpace(zoneText))
                                                        {
                                                            zoneBoxColor = ZoneRemovalColors.Yellow; // No text or form object found
                                                        }
                                                        else
                                                        {
                                                            zoneBoxColor = ZoneRemovalColors.Orange; // Text found in zone but no exact match to search with
                                                        }
                                                    }
                                                    else
                                                    {
                                                        zoneBoxColor = ZoneRemovalColors.Green;
                                                    }
                                                }
                                                
                                                // The zone rectangle replaces the missing match, and
                                                // isZoneResized false makes MarkRedactionAnnotations
                                                // use the zone colour instead of white.
                                                rect_array.Add(new RectF((float)left, (float)top, (float)right, (float)bottom));
                                                isZoneResized = false;
                                            }

                                            // Always true at this point, since the empty case
                                            // above adds the zone rectangle.
                                            if (rect_array.GetSize() > 0)
                                            {
                                                RectF boundingBox = rect_array.GetAt(0);
                                                // Only the first rectangle is used to find the text
                                                // object, its content-stream position and its MCID;
                                                // when no text object is found, the position is 0
                                                // and no MCID is recorded.
                                                GraphicsObject obj = pdfPage.GetGraphicsObjectAtRectangle(rect_array.GetAt(0), GraphicsObject.Type.e_TypeText);
                                                long position = obj != null ? pdfPage.GetGraphicsObjectPosition(obj) : 0;
                                                MarkedContent markedContent = obj?.GetTextObject().GetMarkedContent();
                                                int? mcid = null;
                                                if (markedContent != null && markedContent.GetItemCount() > 0)
                                                {
                                                    // The first marked-content item's MCID identifies
                                                    // the span, and a span is stored once per page even
                                                    // when several zones fall inside it.
                                                    mcid = markedContent.GetItemMCID(0);
                                                    if (!markedContentTexts.Any(p => p.PageIndex == iPage && p.Mcid == mcid))
                                                    {
                                                        markedContentTexts.Add(new MarkedContentTexts
                                                        {
                                                            Mcid = mcid.Value,
                                                            PageIndex = iPage,
                                                            MarkedContent = obj?.GetTextObject().GetMarkedContent(),
                                                        });
                                                    }
                                                }

                                                // AlignedTop keeps the zone's own top for sorting in
                                                // the second pass, while Left to Bottom hold the
                                                // redacted rectangle used for overlap checks and for
                                                // finding the XObject left by redaction.
                                                pagePositions.Add(new PagePosition
                                                {
                                                    PageIndex = iPage,
                                                    Position = position,
                                                    OriginalText = obj?.GetTextObject().GetText(),
                                                    Left = boundingBox.left,
                                                    Top = boundingBox.top,
                                                    Right = boundingBox.right,
                                                    Bottom = boundingBox.bottom,
                                                    RedactedPart = zoneText,
                                                    ReplacementPart = zone.Line.Text,
                                                    RemovalZone = zone,
                                                    Mcid = mcid,
                                                    AlignedTop = zone.Line.Top,
                                                    IsZoneResized = isZoneResized,
                                                });

                                                
                                                // Each zone gets its own redaction mark, whose
                                                // colour depends on the mode and on whether the
                                                // match was used.
                                                MarkRedactionAnnotations(redaction, pdfPage, rect_array, zoneBoxColor, isZoneResized);
                                            }
                                        }
                                    }

                                    // Store the original text of each marked content on this page.
                                    foreach (var mcText in markedContentTexts.Where(p => p.PageIndex == iPage))
                                    {
                                        // Read after every zone on the page is marked but before
                                        // Apply, so Text holds the span's words before anything is
                                        // removed; ApplyAltTextToSpans reads the same MCID again
                                        // afterwards.
                                        mcText.Text = GetTextByMcid(pdfPage, mcText.Mcid);
                                    }
                                }
                            }
                        }

                        // Apply the redactions that we marked.
                        bool redactionApplied = redaction.Apply();

                        // A document with a valid signature will not pass the Apply() work, so first
                        // remove the signatures, then apply the redactions again.
                        if (!redactionApplied && TryRemoveSignatures(doc))
                        {
                            // TryRemoveSignatures returns true once its loop ends, so every failed
                            // first Apply gets exactly one retry.
                            redactionApplied = redaction.Apply();
                        }

                        if (redactionApplied)
                        {
                            // Overlays, replacement text and Alt text are added only after the
                            // redactions are applied, so Apply cannot remove them.
                            ApplyAnnotationsAndCompliance(doc, pages, pagePositions, markedContentTexts);
                            // Written as a full save without the original revision, with a
                            // cross-reference stream and without redundant objects, so removed
                            // content is not kept in an earlier revision of the file.
                            doc.SaveAs(resultFileName, (int)(PDFDoc.SaveFlags.e_SaveFlagNoOriginal | PDFDoc.SaveFlags.e_SaveFlagXRefStream | PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects));
                        }
                        else
                        {
                            throw new Exception("Failed to apply redactions.");
                        }
                    }
                }

                return isSpecial;
            }
            catch (PDFException)
            {
                throw;
            }
        }


        /// <summary>
        /// Re-runs the redaction on a size-optimized copy of the source when the first result is
        /// more than double the source size, and keeps whichever output is smaller.
        /// </summary>
        private void RetryWithOptimizedSourceIfOversized(string sourceFileName, string resultFileName, List<RemovalZone> zones, ref bool isSpecial)
        {
            if (!IsResultMoreThanDoubleSourceSize(sourceFileName, resultFileName))
            {
                return;
            }

            string sourceDirectory = Path.GetDirectoryName(sourceFileName);
            string sourceName = Path.GetFileNameWithoutExtension(sourceFileName);
            // The temporary names sit beside their files, so "report.pdf" gives
            // "report_sizeopt.pdf" in the same folder.
            string optimizedSourceFileName = Path.Combine(sourceDirectory, $"{sourceName}_sizeopt.pdf");
            string retryResultFileName = Path.Combine(Path.GetDirectoryName(resultFileName), $"{Path.GetFileNameWithoutExtension(resultFileName)}_sizeopt.pdf");

            try
            {
                var optimizer = new CECommon.Helpers.PdfSizeOptimizer();
                optimizer.Optimize(sourceFileName, optimizedSourceFileName);

                if (!File.Exists(optimizedSourceFileName))
                {
                    return;
                }

                // The retry repeats the whole redaction on the optimized copy with the same zones,
                // writing to the temporary result name.
                bool retrySpecial = RedactInternal(optimizedSourceFileName, retryResultFileName, zones);

                // The retry output replaces the first result only when it is strictly smaller, and
                // only then does its isSpecial value replace the caller's.
                if (IsRetryResultSmaller(resultFileName, retryResultFileName))
                {
                    File.Copy(retryResultFileName, resultFileName, true);
                    isSpecial = retrySpecial;
                }
            }
            catch (Exception)
            {
                // Keep the original result when the size optimizer/retry fails.
            }
            finally
            {
                // Both temporary files are deleted whether the retry succeeded, failed or was
                // skipped.
                if (File.Exists(optimizedSourceFileName))
                {
                    File.Delete(optimizedSourceFileName);
                }

                if (File.Exists(retryResultFileName))
                {
                    File.Delete(retryResultFileName);
                }
            }
        }

        private static bool IsResultMoreThanDoubleSourceSize(string sourceFileName, string resultFileName)
        {
            if (!File.Exists(sourceFileName) || !File.Exists(resultFileName))
            {
                return false;
            }

            long sourceSize = new FileInfo(sourceFileName).Length;
            long resultSize = new FileInfo(resultFileName).Length;
            // With a source of 1,000,000 bytes, a result of 2,000,001 bytes triggers the retry
            // while exactly 2,000,000 does not; an empty source never triggers it.
            return sourceSize > 0 && resultSize > sourceSize * 2;
        }

        private static bool IsRetryResultSmaller(string resultFileName, string retryResultFileName)
        {
            if (!File.Exists(resultFileName) || !File.Exists(retryResultFileName))
            {
                return false;
            }

            long resultSize = new FileInfo(resultFileName).Length;
            long retrySize = new FileInfo(retryResultFileName).Length;
            // Ties count as not smaller, so an equal-size retry leaves the first result in place.
            return retrySize < resultSize;
        }

        /// <summary>
        /// Tags the finished file for accessibility through a temporary "_tgf" copy that is copied
        /// over the original only when it was written; any failure leaves the original file as it
        /// was.
        /// </summary>
        private static void TryTagFinalPdf(string fileName)
        {
            string taggedFileName = Path.Combine(Path.GetDirectoryName(fileName), $"{Path.GetFileNameWithoutExtension(fileName)}_tgf.pdf");

            try
            {
                using (PDFDoc taggedDoc = new PDFDoc(fileName))
                {
                    if (taggedDoc.Load(null) != ErrorCode.e_ErrSuccess)
                    {
                        return;
                    }

                    using (TaggedPDF taggedPdf = new TaggedPDF(taggedDoc))
                    {
                        // Tagging is progressive: Continue is called until the state leaves
                        // e_ToBeContinued, whether it ends finished or with an error.
                        Progressive progressive = taggedPdf.StartTagDocument(null);
                        Progressive.State state = Progressive.State.e_ToBeContinued;
                        while (state == Progressive.State.e_ToBeContinued)
                        {
                            state = progressive.Continue();
                        }
                    }

                    PDFDictionary catalog = taggedDoc.GetCatalog();
                    // The document language is set only when the catalog has no Lang entry, so an
                    // existing language is kept.
                    if (catalog.GetElement("Lang") == null)
                    {
                        catalog.SetAtString("Lang", "nl-NL");
                    }

                    taggedDoc.SaveAs(taggedFileName, (int)(PDFDoc.SaveFlags.e_SaveFlagNoOriginal | PDFDoc.SaveFlags.e_SaveFlagXRefStream | PDFDoc.SaveFlags.e_SaveFlagRemoveRedundantObjects));
                }

                if (File.Exists(taggedFileName))
                {
                    File.Copy(taggedFileName, fileName, true);
                }
            }
            catch (Exception)
            {
                // Keep the original result file when tagging fails.
            }
            finally
            {
                if (File.Exists(taggedFileName))
                {
                    File.Delete(taggedFileName);
                }
            }
        }

        private bool TryRemoveSignatures(PDFDoc doc)
        {
            // Walks from the last signature to the first, so removing one does not shift the
            // indices of those still to be removed; a signature that cannot be removed is left in
            // place.
            for (int i = doc.GetSignatureCount() - 1; i >= 0; --i)
            {
                try
                {
                    Signature sig = doc.GetSignature(i);
                    doc.RemoveSignature(sig);
                }
                catch (Exception)
                {
                    // Keep the original error path if Foxit cannot remove a signature.
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the visible text of one marked-content span by collecting, in content order,
        /// every text object whose first MCID matches, then joining them with spacing guessed from
        /// their rectangles.
        /// </summary>
        private string GetTextByMcid(PDFPage page, int mcid)
        {
            List<TextObjectFragment> fragments = new List<TextObjectFragment>();
            long pos = page.GetFirstGraphicsObjectPosition(GraphicsObject.Type.e_TypeText);
            while (pos > 0)
            {
                GraphicsObject obj = page.GetGraphicsObject(pos);
                TextObject to = obj.GetTextObject();
                MarkedContent markedContent = to.GetMarkedContent();
                try
                {
                    // Only the first marked-content item is compared, and any exception while
                    // reading it skips that text object.
                    if (markedContent.GetItemMCID(0) == mcid)
                    {
                        fragments.Add(new TextObjectFragment(to.GetText(), to.GetRect()));
                    }
                }
                catch (Exception)
                {
                    // Skip page text objects that have no usable MCID in the current page model.
                }
                // The walk stops when the next position is not positive.
                pos = page.GetNextGraphicsObjectPosition(pos, GraphicsObject.Type.e_TypeText);
            }

            return CombineTextFragmentsWithSpacing(fragments);
        }

        /// <summary>
        /// Joins fragments in their given order and adds a single space only where
        /// ShouldInsertSpace judges there is a visual gap or a line break; with no fragments it
        /// returns an empty string.
        /// </summary>
        private static string CombineTextFragmentsWithSpacing(List<TextObjectFragment> fragments)
        {
            if (!fragments.Any())
            {
                return "";
            }

            StringBuilder text = new StringBuilder();
            TextObjectFragment previous = null;
            // Fragments with empty text are left out before spacing is judged, so
            // ShouldInsertSpace always gets a current fragment with at least one character.
            foreach (TextObjectFragment fragment in fragments.Where(p => !string.IsNullOrEmpty(p.Text)))
            {
                if (previous != null && ShouldInsertSpace(previous, fragment, text))
                {
                    text.Append(' ');
                }

                text.Append(fragment.Text);
                previous = fragment;
            }

            return text.ToString();
        }

        /// <summary>
        /// Decides whether a space separates two fragments: existing whitespace and punctuation
        /// rules win first, then a small vertical overlap means a new line, and otherwise the
        /// horizontal gap is compared with a width derived from height and character width.
        /// </summary>
        private static bool ShouldInsertSpace(TextObjectFragment previous, TextObjectFragment current, StringBuilder text)
        {
            // No space at the very start, or when either side already has whitespace, so spaces
            // are never doubled.
            if (text.Length == 0 || char.IsWhiteSpace(text[^1]) || char.IsWhiteSpace(current.Text[0]))
            {
                return false;
            }

            // Punctuation like "." or ")" binds to the text before it, and "(" or "/" to the text
            // after it.
            if (IsNoSpaceBefore(current.Text[0]) || IsNoSpaceAfter(text[^1]))
            {
                return false;
            }

            float previousHeight = Math.Abs(previous.Rect.top - previous.Rect.bottom);
            float currentHeight = Math.Abs(current.Rect.top - current.Rect.bottom);
            float averageHeight = Math.Max(1f, (previousHeight + currentHeight) / 2f);
            float verticalOverlap = Math.Min(previous.Rect.top, current.Rect.top) - Math.Max(previous.Rect.bottom, current.Rect.bottom);
            // When the boxes share a quarter of their average height or less, they are taken to be
            // on different lines; heights 10 and 10 need more than 2.5 units of overlap to count
            // as the same line.
            if (verticalOverlap <= averageHeight * 0.25f)
            {
                return true;
            }

            float horizontalGap = current.Rect.left - previous.Rect.right;
            // Touching or overlapping fragments on the same line are joined without a space.
            if (horizontalGap <= 0)
            {
                return false;
            }

            // For previous "Hello" 25 wide and both heights 10, the character width is 5 and the
            // threshold max(1.8, 3.25) = 3.25, so a gap of 4 inserts a space and a gap of 2 does
            // not.
            float previousCharWidth = Math.Abs(previous.Rect.right - previous.Rect.left) / Math.Max(previous.Text.Length, 1);
            float minimumSpaceWidth = Math.Max(averageHeight * 0.18f, previousCharWidth * 0.65f);
            return horizontalGap > minimumSpaceWidth;
        }

        private static bool IsNoSpaceBefore(char c)
        {
            return c switch
            {
                '.' or ',' or ';' or ':' or ')' or ']' or '}' or '%' or '°' => true,
                _ => false,
            };
        }

        private static bool IsNoSpaceAfter(char c)
        {
            return c switch
            {
                '(' or '[' or '{' or '/' or '\\' => true,
                _ => false,
            };
        }

        /// <summary>
        /// Text and rectangle of one text object, kept so spacing can be judged from the geometry
        /// after collection.
        /// </summary>
        private sealed record TextObjectFragment(string Text, RectF Rect);

        /// <summary>
        /// Returns the marked content of the first text object found by the walk whose first MCID
        /// equals mcid, or null when none matches.
        /// </summary>
        private MarkedContent GetMarkedContentByMcid(PDFPage page, int mcid)
        {
            long position = page.GetFirstGraphicsObjectPosition(GraphicsObject.Type.e_TypeText);
            while (position > 0)
            {
                MarkedContent markedContent = page.GetGraphicsObject(position).GetTextObject().GetMarkedContent();
                if (markedContent.GetItemCount() > 0 && markedContent.GetItemMCID(0) == mcid)
                {
                    return markedContent;
                }
                position = page.GetNextGraphicsObjectPosition(position, GraphicsObject.Type.e_TypeText);
            }
            
            return null;
        }

        private MarkedContent GetMarkedContentByRect(PDFPage page, RectF rect)
        {
            return page.GetGraphicsObjectAtRectangle(rect, GraphicsObject.Type.e_TypeText).GetTextObject().GetMarkedContent();
        }

        /// <summary>
        /// Adds one redaction mark covering all rectangles of a zone and sets the colour it uses
        /// both as an annotation and when applied.
        /// </summary>
        private void MarkRedactionAnnotations(foxit.addon.Redaction redaction, PDFPage page, RectFArray rect_array, ZoneRemovalColors boxColor, bool isZoneResized)
        {
            using (Redact redactAnnot = redaction.MarkRedactAnnot(page, rect_array))
            {
                // Outside test mode, a zone whose text match was used is filled white, since the
                // visible box and label are drawn later by the overlay; fallback zones and test
                // mode use the zone colour.
                if (_settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest && isZoneResized)
                {
                    redactAnnot.SetFillColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.White));
                    redactAnnot.SetApplyFillColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.White));
                }
                else
                {
                    redactAnnot.SetFillColor((int)FoxitHelper.GetFoxitColor(boxColor));
                    redactAnnot.SetApplyFillColor((int)FoxitHelper.GetFoxitColor(boxColor));

                }
                // Rebuilds the annotation's appearance so the colours just set are the ones shown.
                redactAnnot.ResetAppearanceStream();
            }
        }


        /// <summary>
        /// Draws a printable grey square with a 1-point border, dates and a random unique ID, then
        /// flattens it at once into the page content; test mode uses this instead of a filled
        /// overlay.
        /// </summary>
        private void SetIntermediateAnnotation(PDFPage pdfPage, float left, float bottom, float right, float top)
        {
            using (Annot annot = pdfPage.AddAnnot(Annot.Type.e_Square, new RectF(left, bottom, right, top)))
            {
                using (Square square = new Square(annot))
                {
                    square.SetFlags((int)Annot.Flags.e_FlagPrint);
                    square.SetBorderColor((int)FoxitHelper.GetFoxitColor(ZoneRemovalColors.Grey));
                    square.SetBorderInfo(new BorderInfo { width = 1.0f });
                    square.SetCreationDateTime(FoxitHelper.GetLocalDateTime());
                    square.SetModifiedDateTime(FoxitHelper.GetLocalDateTime());
                    square.SetUniqueID(FoxitHelper.RandomUID());
                    square.ResetAppearanceStream();
                    pdfPage.FlattenAnnot(annot);
                }
            }
        }

        /// <summary>
        /// Writes the replacement text in Helvetica inside the zone rectangle, shrinking the font
        /// until it fits, rotating it to match the page rotation and tagging it as an artifact.
        /// </summary>
        private void SetTextObject(PDFDoc doc, PDFPage page, RectF box, float left, float bottom, float right, float top, string text)
        {
            // Taken before the new object exists, so inserting after this position places the text
            // after all current content, drawn over the overlay boxes.
            long end_node_first_pos = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_TypeAll);

            using (TextObject obj = TextObject.Create())
            {
                obj.SetFillColor(FoxitHelper.GetFoxitColor(_settings.TextColor));
                using (TextState text_state = new TextState())
                {
                    // Add 3.0f to the left/right because there are some pdf files which have a sequence number written in it in this exact box
                    // That written sequence number is longer but we can't see it because it is outside of the page
                    float maxWidth = Math.Abs(right - left) - 3.0f;
                    // Leaves 2 units of vertical margin; for a 100 by 12 box at rotation 0 the
                    // text must fit in 97 by 10.
                    float maxHeight = Math.Abs(top - bottom) - 2.0f;

                    float textHeight;
                    float baseTextHeight = 0;
                    float textWidth;
                    RectF textRect;
                    Rotation rotation = page.GetRotation();

                    // In the loop we calculate the width and height of the text starting at font size 6.
                    // We try to let it fit in the 'box' while making the font smaller.
                    switch (rotation)
                    {
                        // On quarter-turned pages the text runs along the box's height, so width
                        // and height limits are swapped before sharing the rotation-0 sizing loop.
                        case Rotation.e_Rotation90:
                        case Rotation.e_Rotation270:
                            maxWidth = Math.Abs(top - bottom) - 3.0f;
                            maxHeight = Math.Abs(right - left) - 2.0f;
                            goto case Rotation.e_Rotation0;
                        case Rotation.e_Rotation180:
                        case Rotation.e_Rotation0:
                        case Rotation.e_RotationUnknown:
                            // Starts at size 6 and decreases by 1 down to size 1; size 1 is used
                            // even when the text still does not fit.
                            float fontSize = 6f;
                            while (true)
                            {
                                Font text_font = new Font(Font.StandardID.e_StdIDHelvetica);
                                text_state.font_size = fontSize;
                                text_state.font = text_font;
                                text_state.textmode = TextState.Mode.e_ModeFill;
                                obj.SetTextState(page, text_state, false, 400);
                                obj.SetText(text);
                                textRect = obj.GetRect();
                                textHeight = textRect.top - textRect.bottom;
                                textWidth = textRect.right - textRect.left;
                                if (fontSize == 6f)
                                {
                                    baseTextHeight = textHeight;
                                }
                                // Below size 6, the allowed width grows by 6 minus the size, so at
                                // size 4 the text may be 2 units wider than maxWidth.
                                if ((textHeight <= maxHeight) && (textWidth <= (maxWidth + Math.Max(0f, 6f - fontSize)))) break;
                                if (fontSize <= 1f) break;
                                fontSize--;
                            }
                            // Inserted before positioning, so GetRect above measures the text at
                            // the origin, and the transforms below move it into the box.
                            page.InsertGraphicsObject(end_node_first_pos, obj);

                            // Move the text to its respective 'box'. The text must also move to its top-left within its own 'box'.
                            // Because we draw a box with a thin border the text needs to be within that border,
                            // so the text is drawn with a padding of 1.f.
                            float pageHeight = page.GetHeight();
                            // Read again because the placement switch below has no case for
                            // e_RotationUnknown and throws for it.
                            rotation = page.GetRotation();
                            switch (rotation)
                            {
                                case Rotation.e_Rotation0:
                                    // Text is inset by 1 unit from the left, or by only 0.1 at
                                    // sizes below 5 to gain width.
                                    float newLeft = fontSize < 5.0f ? left + 0.1f : left + 1.0f;
                                    float newBottom = top - textHeight - 1.0f;
                                    // Normally the baseline sits one text height plus 1 below the
                                    // box top; a box touching the top 5% of the page and taller
                                    // than five size-6 lines gets its text at its bottom instead.
                                    float boxHeight = top - bottom;
                                    
                                    // Only override if page is tall and box is reasonably large
                                    if (top > pageHeight * 0.95 && boxHeight > baseTextHeight * 5)
                                    {
                                        newBottom = bottom + 1.0f;
                                    }
                                    // A pure translation, so the upright text starts at newLeft
                                    // and newBottom.
                                    obj.Transform(new Matrix2D(1.0f, 0.0f, 0.0f, 1.0f, newLeft, newBottom), false);
                                    break;
                                case Rotation.e_Rotation180:
                                    // The 180-degree turn anchors the text at the right edge, and
                                    // the text is drawn upside down from there, matching the page
                                    // rotation.
                                    float new180Left = right - 1.0f;
                                    float new180Bottom = bottom + textHeight + 1.0f;
                                    float new180BoxHeight = top - bottom;
                                    
                                    // Only override if page is tall and box is reasonably large
                                    if (bottom < pageHeight * 0.05 && new180BoxHeight > baseTextHeight * 5)
                                    {
                                        new180Bottom = top - 1.0f;
                                    }
                                    // The matrix (-1, 0, 0, -1) rotates the text half a turn about
                                    // the new anchor point.
                                    obj.Transform(new Matrix2D(-1.0f, 0.0f, 0.0f, -1.0f, new180Left, new180Bottom), false);
                                    break;
                                case Rotation.e_Rotation90:
                                    // For rotation 90, the text is placed one text height plus 1
                                    // to the right of the left edge, near the bottom of the box.
                                    float new90Left = left + textHeight + 1.0f;
                                    float new90Bottom = top - Math.Abs(top - bottom) + 1.0f;
                                    float new90BoxHeight = right - left;
                                    
                                    // Only override if page is wide and box is reasonably large
                                    if (left < pageHeight * 0.05f && new90BoxHeight > baseTextHeight * 5)
                                    {
                                        new90Left = Math.Max(right - 1.0f, 0);
                                    }
                                    // The matrix (0, 1, -1, 0) turns the text a quarter turn
                                    // counter-clockwise, so it reads upward from the anchor.
                                    obj.Transform(new Matrix2D(0.0f, 1.0f, -1.0f, 0.0f, new90Left, new90Bottom), false);
                                    break;
                                case Rotation.e_Rotation270:
                                    // For rotation 270, the text is anchored one text height plus
                                    // 1 inside the right edge and just below the top.
                                    float new270Left = right - 1.0f - textHeight;
                                    float new270Bottom = top - 1.0f;
                                    float new270BoxHeight = right - left;
                                    
                                    // Only override if page is wide and box is reasonably large
                                    if (right > pageHeight * 0.95f && new270BoxHeight > baseTextHeight * 5)
                                    {
                                        new270Left = Math.Max(left + 1.0f, 0);
                                    }
                                    // The matrix (0, -1, 1, 0) turns the text a quarter turn
                                    // clockwise, so it reads downward from the anchor.
                                    obj.Transform(new Matrix2D(0.0f, -1.0f, 1.0f, 0.0f, new270Left, new270Bottom), false);
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            MarkedContent markedContent = obj.GetMarkedContent();
                            if (markedContent != null)
                            {
                                // All operations are done with this MarkedContent until here.
                                // An artifacts tag is needed to make sure this text is not included in the document structure in Acrobat Reader.
                                // Otherwise the document will appear not accessible for blind people.
                                markedContent.AddItem("Artifact", PDFDictionary.Create());
                                page.GenerateContent();
                            }

                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    // Writes the new text object and any marking into the page content stream.
                    page.GenerateContent();
                }
            }
        }

        /// <summary>
        /// Second pass, run after Apply: for each zone page it removes leftover redaction XObjects,
        /// draws overlay boxes, writes replacement text, and then updates Alt text.
        /// </summary>
        private void ApplyAnnotationsAndCompliance(PDFDoc doc, IEnumerable<int> pages, List<PagePosition> pagePositions, List<MarkedContentTexts> mcTexts)
        {
            foreach (var iPage in pages)
            {
                using (PDFPage pdfPage = doc.GetPage(iPage))
                {
                    pdfPage.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);

                    // Retrieve the width and height of this page
                    float pageWidth = pdfPage.GetWidth();
                    float pageHeight = pdfPage.GetHeight();
                    RectF box = pdfPage.GetBox(PDFPage.BoxType.e_CropBox);
                    if (box.left == 0 && box.right == 0 && box.top == 0 && box.bottom == 0)
                    {
                        box = pdfPage.GetBox(PDFPage.BoxType.e_MediaBox);
                    }

                    // Top-to-bottom, left-to-right order, used for the overlap check and for Alt
                    // text.
                    var pagePositionsSorted = pagePositions.Where(p => p.PageIndex == iPage).OrderBy(p => p.AlignedTop).ThenBy(p => p.Left).ToList();
                    bool hasOverlappingZones = HasOverlappingZones(pagePositionsSorted);

                    // Boxes and text are drawn in reverse reading order, from the bottom of the
                    // page up.
                    var pagePositionsSortedByDescending = pagePositionsSorted.OrderByDescending(p => p.AlignedTop).ThenByDescending(p => p.Left).ToList();
                    foreach (PagePosition pp in pagePositionsSortedByDescending)
                    {
                        if (_settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest)
                        {
                            //remove the Redact annotation when a new filling is done.
                            RemoveRedactionAnnotations(pdfPage, pp);    
                        }
                        // Every box is added before any text, so each label goes on top of all
                        // boxes, including overlapping ones.
                        ApplyRectDecorations(doc, pdfPage, box, pageWidth, pageHeight, pp, hasOverlappingZones);
                    }

                    // Overlapping squares stay as annotations during the loop and are all
                    // flattened together here; in test mode the squares were already flattened one
                    // by one.
                    if (hasOverlappingZones && _settings.ZoneRemovalMode != ZoneRemovalModes.FullRedactionTest)
                    {
                        FlattenAllAnnotationsOnPage(pdfPage);
                    }

                    // Text is drawn in a second loop so that no later box can cover an earlier
                    // label.
                    foreach (PagePosition pp in pagePositionsSortedByDescending)
                    {
                        ApplyTextDecorations(doc, pdfPage, box, pageWidth, pageHeight, pp);
                    }

                    // Runs last, after the page text is final, so the redacted span text can be
                    // read back.
                    ApplyAltTextToSpans(pdfPage, mcTexts, pagePositionsSorted);

                    pdfPage.GenerateContent();
                }
            }
        }

        /// <summary>
        /// Draws the box for one zone from its original zone rectangle, not the matched one, so the
        /// visible box always covers the whole zone.
        /// </summary>
        private void ApplyRectDecorations(PDFDoc pdfDoc, PDFPage page, RectF box, float pageWidth, float pageHeight, PagePosition pp, bool hasOverlappingZones)
        {
            Rotation rotation = page.GetRotation();
            FoxitHelper.AdjustCoordinatesForRotation(pp.RemovalZone.Line, rotation, pageWidth, pageHeight, box, out double left, out double top, out double right, out double bottom);
            if (_settings.ZoneRemovalMode == ZoneRemovalModes.FullRedactionTest)
            {
                SetIntermediateAnnotation(page, (float)left, (float)top, (float)right, (float)bottom);
            }
            else
            {
                SetOverlayAnnotation(page, (float)left, (float)top, (float)right, (float)bottom, pp.RemovalZone.Line.Text, hasOverlappingZones);
            }
        }
        
        private void ApplyTextDecorations(PDFDoc pdfDoc, PDFPage page, RectF box, float pageWidth, float pageHeight, PagePosition pp)
        {
            Rotation rotation = page.GetRotation();
            FoxitHelper.AdjustCoordinatesForRotation(pp.RemovalZone.Line, rotation, pageWidth, pageHeight, box, out double left, out double top, out double right, out double bottom);
       
            // The page-space top and bottom are passed in SetTextObject's bottom and top slots, so
            // there bottom - top is the box height.
            SetTextObject(pdfDoc, page, box, (float)left, (float)top, (float)right, (float)bottom, pp.RemovalZone.Line.Text);
        }

        /// <summary>
        /// Rewrites the Alt entry of each span on the page that had a zone, so screen readers get
        /// the span text with the redacted parts replaced by refusal-ground text instead of the
        /// gaps left by redaction.
        /// </summary>
        private void ApplyAltTextToSpans(PDFPage page, List<MarkedContentTexts> markedContentTexts, List<PagePosition> pagePositions)
        {
            int pageIndex = page.GetIndex();

            foreach (var mcText in markedContentTexts.Where(p => p.PageIndex == pageIndex))
            {
                try
                {
                    // Reads the span again after redaction; comparing it with the earlier Text
                    // lets FindRedactedBlocks locate the removed parts for the positions in this
                    // span.
                    mcText.TextRedacted = GetTextByMcid(page, mcText.Mcid);
                    mcText.MarkedContent = GetMarkedContentByMcid(page, mcText.Mcid);
                    
                    var pagePositionsToUse = pagePositions.Where(p => p.PageIndex == pageIndex && p.Mcid == mcText.Mcid).ToList();
                    FoxitHelper.FindRedactedBlocks(mcText.Text, mcText.TextRedacted, pagePositionsToUse);
                    // The cleaned string is built from the post-redaction text with the
                    // refusal-ground prefix.
                    var cleanText = FoxitHelper.UpdateRedactedString(mcText.TextRedacted, pagePositionsToUse, _settings.RefusalGroundPrefix);
                    
                    if (mcText.MarkedContent != null)
                    {
                        int count = mcText.MarkedContent.GetItemCount();
                        // The same Alt text is set on every marked-content item of the span.
                        for (int index = 0; index < count; index++)
                        {
                            mcText.MarkedContent.GetItemPropertyDict(index).SetAtString("Alt", cleanText);
                        }
                    }
                }
                catch (Exception)
                {
                    // Alt text update is a best-effort accessibility adjustment.
                }
            }
            
            // Regenerates page content so the Alt changes are written into the content stream.
            page.GenerateContent();
        }

        /// <summary>
        /// Removes the form XObject found at the zone's redacted rectangle, if any, before the
        /// overlay is drawn; nothing is removed when no form object is found there.
        /// </summary>
        private void RemoveRedactionAnnotations(PDFPage page, PagePosition pp)
        {
            GraphicsObject graphicsObject = page.GetGraphicsObjectAtRectangle(new RectF(pp.Left, pp.Bottom, pp.Right, pp.Top), GraphicsObject.Type.e_TypeFormXObject);
            if (graphicsObject?.GetFormXObject() != null)
            {
                page.RemoveGraphicsObject(graphicsObject);
            }
                
            page.GenerateContent();
        }
        
        /// <summary>
        /// Adds a filled, locked, printable square over the zone; with no overlapping zones it is
        /// flattened and marked as an artifact at once, otherwise it stays an annotation for
        /// FlattenAllAnnotationsOnPage.
        /// </summary>
        private void SetOverlayAnnotation(PDFPage page, float left, float bottom, float right, float top, string text, bool hasOverlappingZones)
        {
            using (Annot annot = page.AddAnnot(Annot.Type.e_Square, new RectF(left, bottom, right, top)))
            {
                using (Square square = new Square(annot))
                {
                    square.SetFlags((int)(Annot.Flags.e_FlagPrint | Annot.Flags.e_FlagLocked | Annot.Flags.e_FlagLockedContents));
                    // With no border colour set, the border uses the fill colour, so the box shows
                    // as one solid block.
                    if (_settings.BorderColor == ZoneRemovalColors.None)
                    {
                        square.SetBorderColor((int)FoxitHelper.GetFoxitColor(_settings.FillColor));
                    }
                    else
                    {
                        square.SetBorderColor((int)FoxitHelper.GetFoxitColor(_settings.BorderColor));
                    }

                    //set 'Filled' rectangle
                    square.SetFillColor((int)FoxitHelper.GetFoxitColor(_settings.FillColor));
                    square.SetBorderInfo(new BorderInfo { width = 1.0f });

                    square.ResetAppearanceStream();
                    // Leaving overlapping squares as annotations lets all of them be added before
                    // any is flattened.
                    if (hasOverlappingZones)
                    {
                        return;
                    }
                    page.FlattenAnnot(annot);
                    MarkRectAsArtifact(page, left, bottom, right, top);
                }
            }
        }

        /// <summary>
        /// Tags the form XObject found at the rectangle, where the flattened square is looked for,
        /// with an Artifact mark so it is kept out of the document structure.
        /// </summary>
        private static void MarkRectAsArtifact(PDFPage page, float left, float bottom, float right, float top)
        {
            GraphicsObject graphicsObject = page.GetGraphicsObjectAtRectangle(new RectF(left, bottom, right, top), GraphicsObject.Type.e_TypeFormXObject);
            FormXObject formXObject = graphicsObject?.GetFormXObject();
            if (formXObject != null)
            {
                MarkedContent markedContent = formXObject.GetMarkedContent();
                if (markedContent != null)
                {
                    markedContent.AddItem("Artifact", PDFDictionary.Create());
                    page.GenerateContent();
                }
            }
        }

        /// <summary>
        /// Flattens every square annotation on the page and marks each as an artifact; a failure on
        /// one square does not stop the rest.
        /// </summary>
        private void FlattenAllAnnotationsOnPage(PDFPage page)
        {
            int count = page.GetAnnotCount();
            var annotsToProcess = new List<(Annot annot, RectF rect)>();

            // Collect all square annotations that need to be flattened
            for (int index = 0; index < count; index++)
            {
                var annot = page.GetAnnot(index);
                if (annot.GetType() == Annot.Type.e_Square)
                {
                    annotsToProcess.Add((annot, annot.GetRect()));
                }
            }

            // Flatten the collected annotations
            foreach (var (annot, rect) in annotsToProcess)
            {
                try
                {
                    page.FlattenAnnot(annot);
                    MarkRectAsArtifact(page, rect.left, rect.bottom, rect.right, rect.top);
                }
                catch (Exception)
                {
                    // Keep processing the remaining annotations on the page.
                }
            }
        }

        /// <summary>
        /// Compares every pair of the page's redacted rectangles and returns true at the first
        /// overlap; one or no position gives false.
        /// </summary>
        private bool HasOverlappingZones(List<PagePosition> pagePositions)
        {
            for (int i = 0; i < pagePositions.Count; i++)
            {
                for (int j = i + 1; j < pagePositions.Count; j++)
                {
                    var rect1 = new foxit.common.fxcrt.RectF(pagePositions[i].Left, pagePositions[i].Bottom, 
                        pagePositions[i].Right, pagePositions[i].Top);
                    var rect2 = new foxit.common.fxcrt.RectF(pagePositions[j].Left, pagePositions[j].Bottom, 
                        pagePositions[j].Right, pagePositions[j].Top);
                    
                    // Check if rectangles overlap
                    if (RectanglesOverlap(rect1, rect2))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Shared edges do not count: (0, 0, 10, 10) and (10, 0, 20, 10) as left, bottom, right,
        /// top do not overlap, while (0, 0, 10, 10) and (9, 0, 20, 10) do.
        /// </summary>
        private bool RectanglesOverlap(foxit.common.fxcrt.RectF rect1, foxit.common.fxcrt.RectF rect2)
        {
            // Two rectangles overlap if they intersect in both X and Y dimensions
            if (rect1.right <= rect2.left || rect2.right <= rect1.left)
                return false; // No horizontal overlap
            
            if (rect1.top <= rect2.bottom || rect2.top <= rect1.bottom)
                return false; // No vertical overlap
            
            return true; // Rectangles overlap in both dimensions
        }
    }
}
