/*
 * Draws removal marks over OCR zones in a PDF with the Foxit SDK, then tidies the saved file.
 * Annotate first makes a repaired copy of the source when the catalog's /Version entry is
 * malformed, and loads that copy. For each page that has zones it draws an outline box per zone,
 * then a small label on a dark backing box, all tagged as artifacts, and then it embeds fonts and
 * saves. The saved file then gets the same byte-level version repair, an Aspose pass that sets the
 * title and strips annotations, and the repair once more. The temporary source copy is deleted in
 * a finally block whatever happens.
 */
using CEActZoneRemoval.Common;
using CEActZoneRemoval.Settings;
using CECommon;
using CECommon.Structures;
using foxit;
using foxit.common;
using foxit.common.fxcrt;
using foxit.pdf;
using foxit.pdf.annots;
using foxit.pdf.graphics;
using foxit.pdf.objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Path = System.IO.Path;



namespace CEActZoneRemoval.Engines.Foxit
{
    /// <summary>
    /// Keeps the settings passed at construction. All PDF work goes through Annotate; the two
    /// drawing methods work on a page that Annotate has already parsed.
    /// </summary>
    public class FoxitAnnotator
    {
        private ZoneRemovalSettings _settings;

        public FoxitAnnotator(ZoneRemovalSettings settings)
        {
            _settings = settings;
        }
        /// <summary>
        /// Marks every zone on its page and saves to resultFileName, returning that name with .pdf
        /// appended. The source file itself is never changed; any repair happens on a copy.
        /// </summary>
        internal string Annotate(string sourceFileName, string resultFileName, List<RemovalZone> zones, string userFileName)
        {
            // Starts as the source path, so the finally block has nothing to delete if the copy
            // step throws or makes no copy.
            string foxitSourceFileName = sourceFileName;
            try
            {
                FoxitInitializer.InitializeEngine();

                // Returns the repaired copy when the catalog version needed fixing, otherwise the
                // unchanged original path.
                foxitSourceFileName = CreateNormalizedPdfSourceCopy(sourceFileName);

                // Each page is opened once, however many zones it holds.
                IEnumerable<int> pagesToAnnotate = zones.Select(p => p.Line.PageIndex).Distinct();

                using (var document = new PDFDoc(foxitSourceFileName))
                {

                    // No password is passed, and any load failure ends the run with the Foxit
                    // error code in the message.
                    ErrorCode errorCode = document.Load(null);
                    if (errorCode != ErrorCode.e_ErrSuccess)
                    {
                        throw new Exception($"Error loading pdf in FoxitAnnotator [{sourceFileName}] Error: {errorCode}");
                    }

                    foreach (int iPage in pagesToAnnotate)
                    {
                        using (var page = document.GetPage(iPage))
                        {
                            float width = page.GetWidth();
                            float height = page.GetHeight();

                            // The crop box, or the media box when the crop box is all zero, is the
                            // frame handed to the rotation helper together with the page size.
                            RectF crop = page.GetBox(PDFPage.BoxType.e_CropBox);
                            if (crop.left == 0 && crop.right == 0 && crop.top == 0 && crop.bottom == 0)
                            { // Use default MediaBox if CropBox is empty
                                crop = page.GetBox(PDFPage.BoxType.e_MediaBox);
                            }

                            // The page content is parsed before any graphics object position is
                            // read or any object is inserted; no pause callback is given.
                            page.StartParse(0, null, false);
                            Rotation rotation = page.GetRotation();


                            // First pass: one outline box per zone. All boxes are added before any
                            // label, so on this page the labels come after the boxes in the object
                            // order.
                            foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                            {
                                OcrLine line = zone.Line;
                                // Zones count as normalized when all four values are at most 1;
                                // otherwise they are read as percentages of the page. A percent
                                // zone whose values are all at most 1 is therefore also treated as
                                // normalized.
                                bool isNormalized = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;

                                double left = Math.Max(line.Left, 0);
                                double top = Math.Max(line.Top, 0);
                                double w = line.Width;
                                double h = line.Height;
                                if (isNormalized)
                                {
                                    left = Math.Max(line.Left, 0);
                                    top = Math.Max(line.Top, 0);
                                    w = line.Width;
                                    h = line.Height;
                                    h = Math.Min(h, 1 - top);
                                    w = Math.Min(w, 1 - left);
                                }
                                else
                                {
                                    // Percent example: top 90 and height 20 give min(20, 10) / 100
                                    // = 0.1, clipped at the page edge and scaled to 0 to 1. The
                                    // normalized branch clips the same way without scaling, so 0.9
                                    // and 0.3 give 0.1.
                                    h = Math.Min(h, 100 - top) / 100;
                                    w = Math.Min(w, 100 - left) / 100;
                                }

                                // The page-space corners come from the helper, given the line,
                                // rotation, page size and frame, and they feed the box drawn for
                                // this zone.
                                FoxitHelper.AdjustCoordinatesForRotation(line, rotation, width, height, crop, out double x1, out double y1, out double x2, out double y2);


                                string transcript = string.Join(" ", zone.Line.Words.Select(p => p.Text));

                                SetBoxAnnotation(page, (float)x1, (float)y1, (float)x2, (float)y2, line.Text);
                            }

                            // Now add the replacement text over each zone

                            foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                            {

                                OcrLine line = zone.Line;
                                bool isNormalized = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;

                                double left = Math.Max(line.Left, 0);
                                double top = Math.Max(line.Top, 0);
                                double w = line.Width;
                                double h = line.Height;
                                if (isNormalized)
                                {
                                    left = Math.Max(line.Left, 0);
                                    top = Math.Max(line.Top, 0);
                                    w = line.Width;
                                    h = line.Height;
                                    h = Math.Min(h, 1 - top);
                                    w = Math.Min(w, 1 - left);
                                }
                                else
                                {
                                    h = Math.Min(h, 100 - top) / 100;
                                    w = Math.Min(w, 100 - left) / 100;
                                }

                                // The same corners are recomputed here so each label lines up with
                                // the box drawn for its zone in the first pass.
                                FoxitHelper.AdjustCoordinatesForRotation(line, rotation, width, height, crop, out double x1, out double y1, out double x2, out double y2);


                                string transcript = string.Join(" ", zone.Line.Words.Select(p => p.Text));

                                // Second pass: each zone gets a label with its line text, placed
                                // just outside the zone's top edge and backed by a filled box.
                                SetTextObject(page, (float)x1, (float)y1, (float)x2, (float)y2, line.Text);
                            }
                        }
                    }

                    // Font embedding runs while the document is still open, before the save.
                    FontEmbedder.StartEmbedAllFonts(document);

                    document.SaveAs(resultFileName, 0);
                }

                // The saved file is repaired before Aspose opens it, and again after the Aspose
                // pass has replaced the file, so the final file carries the repaired catalog
                // version.
                TryNormalizePdfCatalogVersion(resultFileName);
                UpdateSavedPdfMetadata(resultFileName, userFileName);
                TryNormalizePdfCatalogVersion(resultFileName);
                return resultFileName + ".pdf";
            }
            finally
            {
                // Runs on success and failure alike, and removes only a copy made by
                // CreateNormalizedPdfSourceCopy.
                DeleteTemporarySourceCopy(sourceFileName, foxitSourceFileName);
            }
        }

        /// <summary>
        /// Returns the source path when no repair was needed. Otherwise it writes the repaired
        /// bytes to a uniquely named sibling file and returns that path, leaving the source
        /// untouched.
        /// </summary>
        private static string CreateNormalizedPdfSourceCopy(string sourceFileName)
        {
            byte[] sourceBytes = File.ReadAllBytes(sourceFileName);
            if (!TryNormalizePdfCatalogVersion(sourceBytes))
            {
                return sourceFileName;
            }

            // A path with no directory part falls back to the current directory.
            string directory = Path.GetDirectoryName(sourceFileName) ?? ".";
            string foxitSourceFileName = Path.Combine(
                directory,
                $"{Path.GetFileNameWithoutExtension(sourceFileName)}_pdfversion_{Guid.NewGuid():N}{Path.GetExtension(sourceFileName)}");
            File.WriteAllBytes(foxitSourceFileName, sourceBytes);
            return foxitSourceFileName;
        }

        private static void DeleteTemporarySourceCopy(string sourceFileName, string foxitSourceFileName)
        {
            // Equal paths mean no copy was made, so the caller's own source file must not be
            // deleted.
            if (string.Equals(sourceFileName, foxitSourceFileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                if (File.Exists(foxitSourceFileName))
                {
                    File.Delete(foxitSourceFileName);
                }
            }
            catch
            {
                // Leave the temporary copy for manual cleanup if Foxit is still releasing the file.
            }
        }

        /// <summary>
        /// Rewrites the file in place only when the byte-level repair changed something.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersion(string fileName)
        {
            byte[] bytes = File.ReadAllBytes(fileName);
            if (!TryNormalizePdfCatalogVersion(bytes))
            {
                return false;
            }

            File.WriteAllBytes(fileName, bytes);
            return true;
        }

        /// <summary>
        /// Latin-1 maps each byte to exactly one char, so indices found by the regex searches are
        /// also byte indices into the array that gets patched.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersion(byte[] bytes)
        {
            string latin = System.Text.Encoding.Latin1.GetString(bytes);
            var rootMatches = System.Text.RegularExpressions.Regex.Matches(latin, @"/Root\s+(\d+)\s+(\d+)\s+R");
            if (rootMatches.Count == 0)
            {
                return false;
            }

            // The last /Root reference is used, since incremental updates append newer trailers
            // later in a file. Likewise, the last definition of the matching object is taken.
            var rootMatch = rootMatches[rootMatches.Count - 1];
            string objectPattern = $@"\b{System.Text.RegularExpressions.Regex.Escape(rootMatch.Groups[1].Value)}\s+{System.Text.RegularExpressions.Regex.Escape(rootMatch.Groups[2].Value)}\s+obj\b";
            var objectMatches = System.Text.RegularExpressions.Regex.Matches(latin, objectPattern);
            if (objectMatches.Count == 0)
            {
                return false;
            }

            var objectMatch = objectMatches[objectMatches.Count - 1];
            // The /Version search stops at the first endobj after the object header, which keeps
            // it inside the catalog object.
            int endIndex = latin.IndexOf("endobj", objectMatch.Index, StringComparison.Ordinal);
            if (endIndex < 0)
            {
                return false;
            }

            return TryNormalizePdfCatalogVersionValue(bytes, objectMatch.Index, endIndex);
        }

        /// <summary>
        /// Patches only the first /Version key in the range whose value is a name. A valid value
        /// such as /1.7 is left alone. An invalid one is overwritten in place with the header
        /// version, and leftover bytes become spaces, so the file length and all byte offsets stay
        /// the same. A value shorter than the replacement is left unchanged, because patching it
        /// would shift bytes.
        /// </summary>
        private static bool TryNormalizePdfCatalogVersionValue(byte[] bytes, int startIndex, int endIndex)
        {
            byte[] versionKey = System.Text.Encoding.ASCII.GetBytes("/Version");
            byte[] targetVersion = GetPdfHeaderVersionName(bytes);
            // The loop bound keeps the whole key inside the range.
            for (int i = startIndex; i <= endIndex - versionKey.Length; i++)
            {
                if (!BytesMatch(bytes, i, versionKey))
                {
                    continue;
                }

                int valueStart = i + versionKey.Length;
                // Whitespace between the key and its value is skipped. A value that is not a name
                // sends the scan on to the next /Version occurrence.
                while (valueStart < endIndex && IsPdfWhiteSpace(bytes[valueStart]))
                {
                    valueStart++;
                }

                if (valueStart >= endIndex || bytes[valueStart] != (byte)'/')
                {
                    continue;
                }

                int valueEnd = valueStart + 1;
                // The name runs to the first whitespace or delimiter byte, or to the end of the
                // object.
                while (valueEnd < endIndex && IsPdfNameCharacter(bytes[valueEnd]))
                {
                    valueEnd++;
                }

                int valueLength = valueEnd - valueStart;
                if (IsValidPdfVersionName(bytes, valueStart, valueLength))
                {
                    return false;
                }

                if (valueLength < targetVersion.Length)
                {
                    return false;
                }

                // Example: with header %PDF-1.7 and value /1.7x9, the target /1.7 overwrites the
                // first four bytes and the loop blanks the last two.
                Array.Copy(targetVersion, 0, bytes, valueStart, targetVersion.Length);
                for (int j = valueStart + targetVersion.Length; j < valueEnd; j++)
                {
                    bytes[j] = (byte)' ';
                }
                return true;
            }

            return false;
        }

        private static byte[] GetPdfHeaderVersionName(byte[] bytes)
        {
            byte[] header = System.Text.Encoding.ASCII.GetBytes("%PDF-");
            // Only about the first 1024 bytes are searched. For a file shorter than the marker the
            // limit is negative, the loop never runs, and the fallback is used.
            int searchLimit = Math.Min(bytes.Length - header.Length, 1024);
            for (int i = 0; i <= searchLimit; i++)
            {
                if (!BytesMatch(bytes, i, header))
                {
                    continue;
                }

                int versionStart = i + header.Length;
                int versionEnd = versionStart;
                // The version runs to the next whitespace, so a header followed directly by other
                // bytes fails the digit-dot-digit check and the search moves on.
                while (versionEnd < bytes.Length && !IsPdfWhiteSpace(bytes[versionEnd]))
                {
                    versionEnd++;
                }

                string version = System.Text.Encoding.ASCII.GetString(bytes, versionStart, versionEnd - versionStart);
                if (System.Text.RegularExpressions.Regex.IsMatch(version, @"^\d+\.\d+$"))
                {
                    return System.Text.Encoding.ASCII.GetBytes("/" + version);
                }
            }

            // Fallback name when no usable header is found.
            return System.Text.Encoding.ASCII.GetBytes("/1.4");
        }

        private static bool IsValidPdfVersionName(byte[] bytes, int startIndex, int length)
        {
            // Four bytes is the shortest valid form: a slash, one digit, a dot and one digit.
            if (length < 4 || bytes[startIndex] != (byte)'/')
            {
                return false;
            }

            string value = System.Text.Encoding.ASCII.GetString(bytes, startIndex + 1, length - 1);
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+\.\d+$");
        }

        private static bool BytesMatch(byte[] bytes, int startIndex, byte[] expected)
        {
            // A start outside the array reports no match instead of throwing.
            if (startIndex < 0 || startIndex + expected.Length > bytes.Length)
            {
                return false;
            }

            for (int i = 0; i < expected.Length; i++)
            {
                if (bytes[startIndex + i] != expected[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsPdfWhiteSpace(byte value)
        {
            // The whitespace byte set of PDF syntax.
            return value == 0 || value == 9 || value == 10 || value == 12 || value == 13 || value == 32;
        }

        private static bool IsPdfNameCharacter(byte value)
        {
            // A name character is any byte other than whitespace and the listed delimiter bytes.
            return !IsPdfWhiteSpace(value)
                && value != 47
                && value != 60
                && value != 62
                && value != 91
                && value != 93
                && value != 40
                && value != 41
                && value != 123
                && value != 125
                && value != 37;
        }

        /// <summary>
        /// Opens the saved file with Aspose and sets the title in both the info dictionary and the
        /// XMP Dublin Core title, then clears annotations on every page. Saving goes to a sibling
        /// temporary file because the source is still open, and the replace happens only after the
        /// document is disposed. Nothing is written when there is no title to set and no
        /// annotations to remove.
        /// </summary>
        private static void UpdateSavedPdfMetadata(string fileName, string userFileName)
        {
            bool changed = false;
            string directory = Path.GetDirectoryName(fileName) ?? ".";
            string updatedFileName = Path.Combine(
                directory,
                $"{Path.GetFileNameWithoutExtension(fileName)}_metadata_{Guid.NewGuid():N}{Path.GetExtension(fileName)}");

            using (var pdfDocument = new Aspose.Pdf.Document(fileName))
            {
                if (!string.IsNullOrWhiteSpace(userFileName))
                {
                    pdfDocument.Info.Title = userFileName;
                    SetAsposeMetadataValue(pdfDocument, "dc", "http://purl.org/dc/elements/1.1/", "title", userFileName);
                    changed = true;
                }

                foreach (var page in pdfDocument.Pages)
                {
                    if (page.Annotations.Count > 0)
                    {
                        page.Annotations.Clear();
                        changed = true;
                    }
                }

                if (changed)
                {
                    pdfDocument.Save(updatedFileName);
                }
            }

            if (changed)
            {
                ReplaceFileWithRetry(updatedFileName, fileName);
            }
        }

        /// <summary>
        /// Moves the temporary file over the destination, retrying up to five times with a
        /// half-second pause when the file is locked or access is denied; the fifth failure is
        /// rethrown. Whether or not the move succeeded, the finally block removes the temporary
        /// file if it still exists.
        /// </summary>
        private static void ReplaceFileWithRetry(string sourceFileName, string destinationFileName)
        {
            try
            {
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        // The overwrite flag lets the move replace the existing destination.
                        File.Move(sourceFileName, destinationFileName, true);
                        return;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    catch (UnauthorizedAccessException) when (attempt < 5)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(sourceFileName))
                    {
                        File.Delete(sourceFileName);
                    }
                }
                catch
                {
                    // Leave the temp file for manual cleanup if the destination lock persists.
                }
            }
        }

        /// <summary>
        /// Sets a prefixed XMP property. If the first assignment throws, the namespace for the
        /// prefix is registered and the assignment is tried once more; a second failure propagates.
        /// </summary>
        private static void SetAsposeMetadataValue(Aspose.Pdf.Document pdfDocument, string prefix, string namespaceUri, string name, string value)
        {
            string prefixedName = prefix + ":" + name;
            try
            {
                pdfDocument.Metadata[prefixedName] = value;
            }
            catch (Exception)
            {
                pdfDocument.Metadata.RegisterNamespaceUri(prefix, namespaceUri);
                pdfDocument.Metadata[prefixedName] = value;
            }
        }
        /// <summary>
        /// Adds the line text as a 5-point Helvetica label next to the zone, turned to match the
        /// page rotation, with a dark grey filled box behind it. Both are tagged as artifacts so
        /// they stay out of the tagged content.
        /// </summary>
        private void SetTextObject(PDFPage page, float left, float bottom, float right, float top, string text)
        {

            // Add the replacement text
            long position = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_All);

            using (var textObject = foxit.pdf.graphics.TextObject.Create())
            {
                textObject.SetFillColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.Black));

                float fontSize = 5f;
                float annoTextHeight = 0f;
                float annoTextWidth = 0f;
                // Default placement for an unrotated page: one unit left of the zone and one unit
                // above its top edge.
                float xAdjustment = left - 1;
                float yAdjustment = top + 1;

                using (var state = new TextState())
                {
                    // ANSI Helvetica at the fixed size; the text is laid out with this state
                    // before it is measured.
                    Font font = new Font("Helvetica", 0, Font.Charset.e_CharsetANSI, 0);

                    state.font_size = fontSize;
                    state.font = font;
                    state.textmode = TextState.Mode.e_ModeFill;

                    textObject.SetTextState(page, state, false, 400);

                    textObject.SetText(text);


                    // The rect is measured after the text is set and before any transform, so its
                    // height and width are the label's unrotated size.
                    RectF r = textObject.GetRect();
                    annoTextHeight = r.top - r.bottom;
                    annoTextWidth = r.right - r.left;
                    page.InsertGraphicsObject(position, textObject);

                    float pageHeight = page.GetHeight();
                    // Example: page height 792 and zone top 789 give a start of 790, and with a
                    // label height of 5, 790 + 5 > 792, so the label moves below the edge to 789 -
                    // 5 - 1 = 783. Only the unrotated case uses this value; the others set their
                    // own.
                    if (yAdjustment + annoTextHeight > pageHeight)
                    {
                        yAdjustment = top - annoTextHeight - 1;
                    }

                    // Each matrix turns the label by a quarter, half or three-quarter turn to
                    // follow the page rotation, and translates it next to the matching edge of the
                    // zone.
                    switch (page.GetRotation())
                    {
                        case Rotation.e_Rotation0:
                            textObject.Transform(new Matrix2D(1, 0, 0, 1, xAdjustment, yAdjustment), false);
                            break;
                        case Rotation.e_Rotation90:
                            xAdjustment = left + annoTextHeight + 1;
                            yAdjustment = top - Math.Abs(top - bottom) + 1;
                            textObject.Transform(new Matrix2D(0f, 1f, -1f, 0f, xAdjustment, yAdjustment), false);
                            break;
                        case Rotation.e_Rotation180:
                            xAdjustment = right - 1;
                            yAdjustment = bottom + annoTextHeight + 1;
                            textObject.Transform(new Matrix2D(-1f, 0f, 0f, -1f, xAdjustment, yAdjustment), false);
                            break;
                        case Rotation.e_Rotation270:
                            xAdjustment = right + 1;
                            yAdjustment = top + 1;
                            textObject.Transform(new Matrix2D(0f, -1f, 1f, 0f, xAdjustment, yAdjustment), false);
                            break;
                    }

                    // The page content is rewritten with the inserted and transformed text before
                    // the backing box is built.
                    page.GenerateContent();
                }

                // Add a box behind the text, marked as artifact
                page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_Path);

                // On an unrotated page the backing box spans from just left of the zone across the
                // label width, with a fixed height of 5 matching the font size. On rotated pages
                // it uses the transformed label rect directly.
                using (var pathObject = foxit.pdf.graphics.PathObject.Create())
                {
                    using (var path = new foxit.common.Path())
                    {
                        switch (page.GetRotation())
                        {
                            case Rotation.e_Rotation0:
                                path.AppendRect(new RectF(left - 1, yAdjustment, left + annoTextWidth, yAdjustment + fontSize));
                                break;
                            case Rotation.e_Rotation90:
                                path.AppendRect(textObject.GetRect());
                                break;
                            case Rotation.e_Rotation180:
                                path.AppendRect(textObject.GetRect());
                                break;
                            case Rotation.e_Rotation270:
                                path.AppendRect(textObject.GetRect());
                                break;
                        }


                        pathObject.SetPathData(path);
                        pathObject.SetFillColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));
                        pathObject.SetFillMode(FillMode.e_FillModeAlternate);
                        pathObject.SetStrokeState(true);
                        pathObject.SetStrokeColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));


                        // Inserted at the same saved position as the label, which puts the box
                        // before the label in the object order so it is drawn beneath it.
                        page.InsertGraphicsObject(position, pathObject);
                        page.GenerateContent();

                        // Marking the box as an Artifact keeps it out of the document's logical
                        // content, and the content is regenerated again so the tag is written.
                        var pathMarkedContent = pathObject.GetMarkedContent();
                        if (pathMarkedContent != null)
                        {
                            PDFDictionary dict = PDFDictionary.Create();
                            pathMarkedContent.AddItem("Artifact", dict);

                            page.GenerateContent();
                        }

                    }
                }

                // The label gets the same Artifact tag after the box does, and a final
                // regeneration writes both tags into the page content.
                var textMarkedContent = textObject.GetMarkedContent();
                if (textMarkedContent != null)
                {
                    PDFDictionary textDict = PDFDictionary.Create();
                    textMarkedContent.AddItem("Artifact", textDict);

                    page.GenerateContent();
                }
            }
        }
        /// <summary>
        /// Draws an unfilled dark grey outline one unit outside the zone on every side, with a
        /// one-point line. It is placed at the current end of the page's objects and tagged as an
        /// artifact.
        /// </summary>
        private void SetBoxAnnotation(PDFPage page, float left, float bottom, float right, float top, string text)
        {
            // Define where in the ordering of graphics objects the new graphics object should be placed

            // Add the content
            long position = page.GetLastGraphicsObjectPosition(GraphicsObject.Type.e_All);
            using (var pathObject = foxit.pdf.graphics.PathObject.Create())
            {
                using (var path = new foxit.common.Path())
                {
                    path.AppendRect(new RectF(left - 1, bottom - 1, right + 1, top + 1));

                    pathObject.SetPathData(path);
                    pathObject.SetFillColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));
                    pathObject.SetFillMode(FillMode.e_FillModeNone);
                    pathObject.SetStrokeState(true);
                    pathObject.SetStrokeColor(FoxitHelper.GetFoxitColor(ZoneRemovalColors.DarkGrey));
                    // The graph state is copied out, given a one-point width and written back to
                    // the object.
                    var gs = pathObject.GetGraphState();
                    gs.line_width = 1f;
                    pathObject.SetGraphState(gs);

                    page.InsertGraphicsObject(position, pathObject);
                    page.GenerateContent();


                    var pathMarkedContent = pathObject.GetMarkedContent();
                    if (pathMarkedContent != null)
                    {
                        PDFDictionary dict = PDFDictionary.Create();
                        pathMarkedContent.AddItem("Artifact", dict);

                        page.GenerateContent();
                    }


                }
            }
        }
    }
}
