/*
 * Opens a PDF with the Foxit SDK and turns each page's text rectangles into an OcrResult of lines
 * and words whose positions are fractions of the page size. ExtractText drives the per-page
 * pipeline. It swaps width and height for quarter-turned pages, parses the page, then calls
 * ExtractTextRects to fill Lines and Words. Next, MergeLettersToWords joins single-character
 * rectangles into words, and AdjustOverlaps trims or widens word widths so neighbours meet. A load
 * failure or any exception yields null instead of a partial result.
 */
using CECommon;
using CECommon.Structures;
using foxit.pdf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CEActZoneRemoval.Engines
{
    public class FoxitTextExtractor
    {
        public OcrResult ExtractText(string sourceFileName)
        {
            try
            {
                // The engine is initialized before any Foxit object is created, and this call runs
                // on every extraction.
                FoxitInitializer.InitializeEngine();

                var ocrResult = new OcrResult { MediaFileName = sourceFileName };

                // The document and each page are disposed by using blocks, so native handles are
                // released even when an exception leaves the loop early.
                using (foxit.pdf.PDFDoc doc = new foxit.pdf.PDFDoc(sourceFileName))
                {
                    foxit.common.ErrorCode error = doc.Load();
                    // A failed load is logged and returns null, so callers must treat null the
                    // same way as the exception path below.
                    if (error != foxit.common.ErrorCode.e_ErrSuccess)
                    {
                        Console.WriteLine($"The PDFDoc {sourceFileName} Error: {error.ToString()}");
                        return null;
                    }

                    int pageCount = doc.GetPageCount();
                    for (int i = 0; i < pageCount; i++)
                    {
                        using (foxit.pdf.PDFPage page = doc.GetPage(i))
                        {
                            var ocrPage = new OcrPage(OcrPage.OcrPageTypes.Text);

                            var rotation = page.GetRotation();
                            float width = page.GetWidth();
                            float height = page.GetHeight();

                            // Rotated pages swap dimensions so normalization matches the displayed
                            // page; a 612 by 792 page rotated 90 degrees is normalized with width
                            // 792 and height 612.
                            if (rotation == foxit.common.Rotation.e_Rotation90 || rotation == foxit.common.Rotation.e_Rotation270)
                            {
                                float temp = width;
                                width = height;
                                height = temp;
                            }

                            // Line-detection state starts fresh on every page and is shared with
                            // the extraction step through ref parameters.
                            int lastTop = 0;
                            int lastRight = 0;

                            // The page is parsed before ExtractTextRects builds a TextPage from
                            // it.
                            page.StartParse(0, null, false);
                            ExtractTextRects(page, ocrPage, width, height, ref lastTop, ref lastRight);
                            // Merging runs before overlap adjustment so that widths are adjusted
                            // on the final words, not on single letters.
                            MergeLettersToWords(ocrPage);
                            AdjustOverlaps(ocrPage);

                            ocrPage.PageIndex = i;
                            ocrResult.Pages.Add(ocrPage);
                        }
                    }
                    Console.WriteLine("Convert PDF file to TEXT file.");
                }

                return ocrResult;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Extract the rectangles for each recognized string on the pdf
        /// </summary>
        /// <param name="page"></param>
        /// <param name="ocrPage"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="lastTop"></param>
        /// <param name="lastRight"></param>
        private void ExtractTextRects(PDFPage page, OcrPage ocrPage, float width, float height, ref int lastTop, ref int lastRight)
        {
            using (TextPage textPage = new TextPage(page, (int)TextPage.ParseOptionFlag.e_ParseTextUseStreamOrder))
            {
                // Ocr keeps the whole page text in display order, while the rectangles below are
                // read in stream order.
                ocrPage.Ocr = textPage.GetText(TextPage.TextOrderFlag.e_TextDisplayOrder);

                int numRects = textPage.GetTextRectCount();
                if (numRects > 0)
                {
                    for (int j = 0; j < numRects; j++)
                    {
                        foxit.common.fxcrt.RectF rect = textPage.GetTextRect(j);
                        string textInRect = textPage.GetTextInRect(rect);

                        // A new line starts when the truncated top differs from the previous
                        // rectangle's; tops 700.4 and 700.9 both truncate to 700 and stay on one
                        // line.
                        if (lastTop != (int)rect.top)
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }

                        // The gap allowed before splitting is the rectangle's height, but at least
                        // 10 units; with lastRight 130, left 150 and height 12, 130 < 138 starts a
                        // new line.
                        var adjustRight = Math.Max(rect.top - rect.bottom, 10);
                        if (lastRight < rect.left - adjustRight)
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }

                        // Coordinates become fractions of the page, and Top is flipped from the
                        // PDF bottom-up origin; with height 792 and rect.top 700, Top is 92/792 ≈
                        // 0.116.
                        var word = new OcrWord()
                        {
                            Text = textInRect,
                            Width = (rect.right - rect.left) / width,
                            Height = (rect.top - rect.bottom) / height,
                            Left = rect.left / width,
                            Top = (height - rect.top) / height
                        };

                        lastTop = (int)rect.top;
                        lastRight = (int)rect.right;

                        // The same word object goes into the current line and the flat Words list,
                        // so later width edits show in both.
                        ocrPage.Lines.Last().Words.Add(word);
                        ocrPage.Words.Add(word);
                    }
                }
            }
        }

        /// <summary>
        /// Extract the rectangles for each recognized character on the pdf
        /// </summary>
        /// <param name="page"></param>
        /// <param name="ocrPage"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="lastTop"></param>
        /// <param name="lastRight"></param>
        private void ExtractCharRects(PDFPage page, OcrPage ocrPage, float width, float height, ref int lastTop, ref int lastRight)
        {
            // Applies the same line splitting and normalization as ExtractTextRects, using the
            // same shared lastTop and lastRight state.
            using (TextPage textPage = new TextPage(page, (int)TextPage.ParseOptionFlag.e_ParseTextUseStreamOrder))
            {
                ocrPage.Ocr = textPage.GetText(TextPage.TextOrderFlag.e_TextDisplayOrder);

                int numRects = textPage.GetTextRectCount();
                if (numRects > 0)
                {
                    for (int j = 0; j < numRects; j++)
                    {
                        foxit.common.fxcrt.RectF rect = textPage.GetTextRect(j);
                        string textInRect = textPage.GetTextInRect(rect);

                        if (lastTop != (int)rect.top)
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }

                        var adjustRight = Math.Max(rect.top - rect.bottom, 10);
                        if (lastRight < rect.left - adjustRight)
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }

                        var word = new OcrWord()
                        {
                            Text = textInRect,
                            Width = (rect.right - rect.left) / width,
                            Height = (rect.top - rect.bottom) / height,
                            Left = rect.left / width,
                            Top = (height - rect.top) / height
                        };

                        lastTop = (int)rect.top;
                        lastRight = (int)rect.right;

                        ocrPage.Lines.Last().Words.Add(word);
                        ocrPage.Words.Add(word);
                    }
                }
            }
        }

        private void AdjustOverlaps(OcrPage ocrPage)
        {
            foreach (var line in ocrPage.Lines)
            {
                var wordCount = line.Words.Count;

                // Only lines whose Height exceeds 0.005 of the page get neighbour adjustments; the
                // final-word widening below applies to every line.
                if (line.Height > 0.005)
                {
                    for (int i = 0; i < wordCount - 1; i++)
                    {
                        // A positive value means word i runs past the next word's left edge, and a
                        // negative value is the gap between them.
                        double overlap = line.Words[i].Right - line.Words[i + 1].Left;
                        // When words overlap or nearly touch, word i shrinks by the overlap plus
                        // 0.002; with Right 0.50 and next Left 0.49, the width drops by 0.012.
                        if (overlap >= -0.001)
                        {
                            line.Words[i].Width = (line.Words[i].Width - overlap) - 0.002;
                        }
                        // else if is deliberate so two or more words aren't affected if there are overlapping words next to one another. Eg "to the"
                        else if (overlap >= -0.02 && overlap <= -0.003)
                        {
                            // A gap of 0.003 to 0.02 is closed to 0.002; a gap of 0.01 widens the
                            // word by 0.008. Gaps under 0.003 that are not overlaps, or over 0.02,
                            // are left unchanged.
                            line.Words[i].Width = line.Words[i].Width + (-overlap) - 0.002;
                        }
                    }
                }

                // Every line is expected to hold at least one word here, since the last word is
                // indexed directly.
                line.Words[wordCount - 1].Width += 0.01;
            }
        }

        private void MergeLettersToWords(OcrPage ocrPage)
        {
            // Merging happens only when every word is a single character; if any rectangle already
            // holds a longer string, the page is kept as extracted.
            if (!ocrPage.Words.Any(p => p.Text.Length > 1))
            {
                var lines = new List<OcrLine>();
                var words = new List<OcrWord>();
                foreach (var line in ocrPage.Lines)
                {
                    var newLine = new OcrLine();
                    // The merge threshold is half the line's average letter width; widths 0.01,
                    // 0.012 and 0.008 give 0.005.
                    var averageWidth = line.Words.Select(p => p.Width).Average() / 2;
                    // Letters are copied into new word objects, so the extracted words are not
                    // modified.
                    var newWord = new OcrWord
                    {
                        Height = line.Words[0].Height,
                        Width = line.Words[0].Width,
                        Left = line.Words[0].Left,
                        Text = line.Words[0].Text,
                        Top = line.Words[0].Top
                    };

                    newLine.Words.Add(newWord);
                    words.Add(newWord);
                    for (int i = 1; i < line.Words.Count; i++)
                    {
                        var currentWord = line.Words[i];
                        // The gap is measured from the growing word's right edge, so each letter
                        // joins the word when it lies within the threshold of the previous one.
                        if (currentWord.Left - newWord.Right < averageWidth)
                        {
                            newWord.Width = currentWord.Right - newWord.Left;
                            newWord.Text += currentWord.Text;
                            // Top takes the smallest value so the word reaches the highest letter,
                            // while Height stays that of the first letter.
                            newWord.Top = Math.Min(currentWord.Top, newWord.Top);
                        }
                        else
                        {
                            newWord = new OcrWord
                            {
                                Height = currentWord.Height,
                                Width = currentWord.Width,
                                Left = currentWord.Left,
                                Text = currentWord.Text,
                                Top = currentWord.Top
                            };
                            newLine.Words.Add(newWord);
                            words.Add(newWord);
                        }
                    }
                    lines.Add(newLine);
                }

                // Both lists are replaced together so Lines and Words again share the same word
                // objects.
                ocrPage.Words = words;
                ocrPage.Lines = lines;
            }
        }
    }
}
