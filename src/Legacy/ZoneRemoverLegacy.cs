/*
 * Marks or erases rectangular zones in a document's single PDF medium, or in every frame of a
 * raster image, using the line boxes attached to extraction alternatives. Execute runs EraseFields
 * on each document that has extraction results, in parallel. EraseFields gathers the zones, passes
 * them to the OCR pages' RemoveZones, then points the medium's file name at the output of
 * AnnotateZonesPdf, EraseZonesPdf or EraseZonesImage. GeneratePreviews builds a grey-bordered
 * marked copy for zone selection. Both PDF routines allow four attempts, and under certain
 * conditions split the document into one file per page, call themselves on each page and merge the
 * results. A further group of helpers extracts, compares and repositions text fragments and writes
 * zone locations to JSON.
 */
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Text;
using CEActZoneRemoval.Common;
using CEActZoneRemoval.Extensions;
using CEActZoneRemoval.PdfInsection;
using CEActZoneRemoval.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Logging;
using CECommon.Settings;
using CECommon.Structures;
using ImageMagick;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO.Compression;
using ImageMagick.Drawing;
using CECommon.Utilities;
using CECommon.Processing;
using CECommon.Processing.Processes;
using CECommon.Processing.ZoneRemover;

namespace CEActZoneRemoval.Legacy
{
    internal class ZoneRemoverLegacy
    {
        /// <summary>
        /// Receives every notice, warning and error this instance reports. GeneratePreviews
        /// overwrites it, so after a preview this instance reports to the replacement handler.
        /// </summary>
        private IProgress<ProgressMessage> progress;
        private CancellationToken ct;
        /// <summary>
        /// Tag attached to the progress messages of this instance; the ignore warning in
        /// EraseFields uses the workflow's own ProcessId instead.
        /// </summary>
        private int processId;
        /// <summary>
        /// Only stores its arguments; no file is opened and nothing is validated here.
        /// </summary>
        public ZoneRemoverLegacy(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// baseSettings must really be a ZoneRemovalSettings: the as-cast yields null otherwise,
        /// and the first settings access throws. pop is handed on to EraseFields unchanged.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            ZoneRemovalSettings settings = baseSettings as ZoneRemovalSettings;
            // Documents without ExtractionResults are left out; the filter is lazy and runs as
            // Parallel.ForEach enumerates it.
            var toProcess = docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults != null);
            ParallelOptions opts = new ParallelOptions();
            // A zero or negative MaxDegreeOfParallelism becomes -1, which Parallel.ForEach treats
            // as no limit; for example 0 gives -1 and 4 stays 4.
            opts.MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism;
            // An exception thrown for one document stops the loop and reaches the caller wrapped
            // in an AggregateException, after other running documents finish.
            Parallel.ForEach(toProcess, opts, doc =>
            {
                // Each call replaces its own document's Media[0].FileName and may change its
                // DocumentState, so documents do not share output files.
                this.EraseFields(settings, doc, pop, docProcess); 
            });

            // true is returned whenever the loop completes; failure is signalled only by an
            // exception.
            return true;
        }
        /// <summary>
        /// Builds a marked copy of the document's single PDF medium for zone-selection previews and
        /// returns the new file's path (&lt;name&gt;_rzp.pdf beside the source). The medium's
        /// FileName is not changed, so the caller owns the returned file. validConfLevel chooses
        /// the confidence floor each alternative must reach.
        /// </summary>
        public string GeneratePreviews(WorkflowDocument doc,int validConfLevel)
        {
            // Replaces the shared progress field with a ConsoleProgress built with an empty
            // handler; this also affects any later call on this instance.
            progress = new ConsoleProgress<ProgressMessage>((data) => { });
            // Fixed preview settings: grey borders, and MarkOnlyLegacy so AnnotateZonesPdf draws
            // only borders plus labelled stamps (because the preview flag is passed as true). Up
            // to three pages run in parallel on the split path.
            ZoneRemovalSettings testSettings = new ZoneRemovalSettings()
            {
                BorderColor = ZoneRemovalColors.Grey,
                MaxDegreeOfParallelism = 3,
                ZoneRemovalMode = ZoneRemovalModes.MarkOnlyLegacy
            };

            // Exactly one medium is accepted, and its extension must be .pdf in any case; for
            // example "scan.Pdf" passes and "scan.tif" throws.
            if (doc.Media.Count != 1)
            {
                throw new Exception("Zone erasing is not supported for documents with multiple media. Please merge media first.");
            }
            else if (!Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "").Equals("PDF"))
            {
                throw new Exception("Zone removal can only be applied to PDF");
            }

            List<RemovalZone> zones = new List<RemovalZone>();
            // Results with no alternatives contribute nothing.
            foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                // Starts at 0, so a validConfLevel outside 0, 1 and 2 accepts every confidence,
                // just like 2. Level 0 uses each result's upper validation threshold and level 1
                // its lower one.
                int minConfidence = 0;
                switch (validConfLevel)
                {
                    case 0:
                        minConfidence = extractionResult.ValidationMinConfidenceUpper;
                        break;
                    case 1:
                        minConfidence = extractionResult.ValidationMinConfidenceLower;
                        break;
                    case 2:
                        minConfidence = 0;
                        break;
                }

                // An alternative becomes a zone only if it has a line, meets the confidence floor,
                // and is not exactly the whole-page box Left 0, Right 100, Top 0, Bottom 100. A
                // line that differs from that box in any single coordinate is kept.
                foreach (var alternative in extractionResult.Alternatives.Where(p => p.Line != null && p.Confidence >= minConfidence && (p.Line.Left != 0 || p.Line.Right != 100 || p.Line.Top != 0 || p.Line.Bottom != 100)))
                {
                    // The line is cloned so that overwriting Text below leaves the extraction
                    // result's own line unchanged.
                    OcrLine line = ObjectCopier.Clone(alternative.Line);
                    // Blank descriptions become a single space, which the annotators treat as no
                    // text, so such zones get a border but no label stamp.
                    line.Text = string.IsNullOrWhiteSpace(alternative.DescriptionValue) ? " " : alternative.DescriptionValue;

                    zones.Add(new RemovalZone()
                    {
                        Line = line,
                        IsPreventZoneShrinking = alternative.IsPreventZoneRemovalShrink
                    });
                }
            }
            // Both branches make the same call. With no zones, AnnotateZonesPdf draws nothing and
            // still saves a copy, so a preview file exists either way.
            if (zones.Any())
            {
                // Because && binds tighter than ||, the test is (an original file name ending in
                // .pdf) or (a generated medium). Either one sends AnnotateZonesPdf down the
                // per-page split path.
                bool isGeneratedOrPdf = false;
                if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase) || doc.Media[0].IsGenerated)
                {
                    isGeneratedOrPdf = true;
                }
                try 
                { 
                    return AnnotateZonesPdf(testSettings, zones, doc.Media[0], isGeneratedOrPdf, true);
                }
                catch (Exception ex)
                {                 
                    throw;
                }
            }
            else
            {
                try
                {
                    bool isGeneratedOrPdf = false;
                    if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase) || doc.Media[0].IsGenerated)
                    {
                        isGeneratedOrPdf = true;
                    }
                    return AnnotateZonesPdf(testSettings, zones, doc.Media[0], isGeneratedOrPdf, true);
                }
                catch(Exception ex)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Handles one document for Execute, possibly while other documents run concurrently. It
        /// validates the single PDF medium and turns every alternative line other than the
        /// whole-page box into a zone; unlike GeneratePreviews, it applies no confidence filter. It
        /// then strips those zones from the medium's OCR pages and points Media[0].FileName at the
        /// output file. A document with no zones keeps its file but still gets the start and finish
        /// notices.
        /// </summary>
        private void EraseFields(ZoneRemovalSettings settings, WorkflowDocument doc, IFieldPopulator pop, IDocumentProcess docProcess)
        {
            progress.Report(new ProgressMessage("Removing zones from document " + doc.StoredName, processId, ProgressTypes.Notice));

            // These checks throw outside the try below, so IgnoreErrorDocuments does not cover
            // them; the exception ends Execute's parallel loop.
            if (doc.Media.Count != 1)
            {
                throw new Exception("Zone erasing is not supported for documents with multiple media. Please merge media first.");
            }
            else if (!Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "").Equals("PDF"))
            {
                throw new Exception("Zone removal can only be applied to PDF");
            }

            List<RemovalZone> zones = new List<RemovalZone>();
            foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                foreach (var alternative in extractionResult.Alternatives.Where(p => p.Line != null && (p.Line.Left != 0 || p.Line.Right != 100 || p.Line.Top != 0 || p.Line.Bottom != 100)))
                {
                    // Cloned for the same reason as in GeneratePreviews: the Text overwrite must
                    // not reach the extraction result.
                    OcrLine line = ObjectCopier.Clone(alternative.Line);
                    line.Text = string.IsNullOrWhiteSpace(alternative.DescriptionValue) ? " " : alternative.DescriptionValue;

                    zones.Add(new RemovalZone()
                    {
                        Line = line,
                        IsPreventZoneShrinking = alternative.IsPreventZoneRemovalShrink
                    });
                }
            }

            // Nothing below runs without zones; the medium and OCR results stay exactly as they
            // were.
            if (zones.Any())
            {
                // Every page of every OCR result receives the full list of zone lines, not only
                // the lines whose PageIndex matches that page. The lines carry the description
                // values as Text.
                foreach (var ocrResult in doc.Media[0].OcrResults)
                {
                    foreach (var page in ocrResult.Pages)
                    {
                        page.RemoveZones(zones.Select(p => p.Line).ToList());
                    }
                }

                // Same grouping as in GeneratePreviews: (original name ends in .pdf) or (medium is
                // generated). A true value forces the split path.
                bool isGeneratedOrPdf = false;
                if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase) || doc.Media[0].IsGenerated )
                {
                    isGeneratedOrPdf = true;
                }
                try
                {
                    // The returned path replaces the medium's file name, so later steps read the
                    // marked (_rzp.pdf) or erased (_rz.pdf) file. The source file is not deleted
                    // here.
                    if (Path.GetExtension(doc.Media[0].FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // MarkOnlyLegacy only draws borders through AnnotateZonesPdf; every other
                        // mode redacts through EraseZonesPdf.
                        if (settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnlyLegacy)
                        {
                            doc.Media[0].FileName = AnnotateZonesPdf(settings, zones, doc.Media[0], isGeneratedOrPdf,false);
                        }
                        else
                        {
                            doc.Media[0].FileName = EraseZonesPdf(settings, zones, doc.Media[0], isGeneratedOrPdf);
                        }
                          
                    }
                    else
                    {
                        // Image branch: only the zone lines are passed, and preserving the zone
                        // size plays no part.
                        doc.Media[0].FileName = EraseZonesImage(settings, zones.Select(p => p.Line).ToList(), doc.Media[0].FileName);
                    }
                }
                catch (Exception ex)
                {
                    // With IgnoreErrorDocuments set, a failing document is marked Ignore with the
                    // exception message as its note, as long as the export list holds at least one
                    // other document. If it is the only document, the exception is rethrown.
                    // Without the setting, the message and stack trace are reported as a warning
                    // and the exception is rethrown.
                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                    {
                        // Reference comparison: any document object other than this one counts,
                        // whatever its state.
                        if (docProcess.AllExportDocuments.Any(p => p != doc)) //Leave it in the list so database stays complete
                        {
                            doc.DocumentState.State = DocumentState.DocumentStates.Ignore;
                            doc.DocumentState.Note = ex.Message;
                            progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName + ". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Warning));
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        // The stack trace is included in the warning text before rethrowing, so it
                        // appears in the progress log even if the caller only shows messages.
                        progress.Report(new ProgressMessage($"Error processing doc '{doc.Media[0].FileName}' : {ex.Message} {ex.StackTrace}", processId, ProgressTypes.Warning));
                        throw;
                    }
                }                
            }
            // Reached for documents without zones and for ignored documents, but not after a
            // rethrow.
            progress.Report(new ProgressMessage("Finished removing zones from document " + doc.StoredName, processId, ProgressTypes.Notice));
        }

        /// <summary>
        /// Maps the zone colour enum to a PDF colour; Grey is the RGB triple 191, 191, 191. Callers
        /// test BorderColor against None before calling. FillColor and TextColor are passed
        /// straight in and must map to a listed colour.
        /// </summary>
        private Color GetAsposeColor(ZoneRemovalColors color)
        {
            switch (color)
            {
                case ZoneRemovalColors.Black:
                    return Aspose.Pdf.Color.Black;
                case ZoneRemovalColors.Blue:
                    return Aspose.Pdf.Color.Blue;
                case ZoneRemovalColors.Green:
                    return Aspose.Pdf.Color.Green;
                case ZoneRemovalColors.Grey:
                    return Aspose.Pdf.Color.FromRgb(System.Drawing.Color.FromArgb(191, 191, 191));
                case ZoneRemovalColors.Orange:
                    return Aspose.Pdf.Color.Orange;
                case ZoneRemovalColors.Red:
                    return Aspose.Pdf.Color.Red;
                case ZoneRemovalColors.White:
                    return Aspose.Pdf.Color.White;
                case ZoneRemovalColors.Yellow:
                    return Aspose.Pdf.Color.Yellow;
                default:
                    // None and any unlisted value end here, so a None fill or text colour makes
                    // the calling attempt fail.
                    throw new Exception("Unhandled zone removal color: " + color.ToString());
            }
        }

        /// <summary>
        /// Rectangle in PDF page space (origin at the bottom-left, units of the page's MediaBox)
        /// with a 1-based PageIndex. It is recorded while zones are converted, then read page by
        /// page to place label stamps or fill boxes.
        /// </summary>
        [Serializable]
        internal class TextStampZone
        {
            internal int PageIndex { get; set; }
            internal double Llx { get; set; }
            internal double Lly { get; set; }
            internal double Urx { get; set;}
            internal double Ury { get;set; }
            internal string Text { get; set; }
        }
        /// <summary>
        /// Draws border annotations, and in some cases label stamps, around zones in medium's PDF.
        /// Returns the path of &lt;name&gt;_rzp.pdf in the same folder and leaves the source
        /// unchanged. Zone lines carry a 0-based PageIndex. isOrgPdf forces the per-page split
        /// path. isZoneSelectionPreview makes labels appear even in MarkOnlyLegacy mode. The body
        /// runs inside a retry loop.
        /// </summary>
        internal string AnnotateZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, bool isOrgPdf,bool isZoneSelectionPreview = false)
        {
            // Output sits beside the input: in/doc.pdf gives in/doc_rzp.pdf, and a per-page file
            // doc.pdf_3.pdf gives doc.pdf_3_rzp.pdf.
            string tmpName = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rzp" + ".pdf");
            // Cleared by the first failed attempt; later attempts then skip page.Dispose in the
            // stamping loop.
            bool success = true;
            // Each failure raises attempts to 1, 2, 3 and then 4. Only when it passes 3 is the
            // exception rethrown, so there are four attempts in all.
            int attempts = 0;
            while (true)
            {
                try
                {
                    // Distinct 0-based page indexes that hold zones. The query is lazy and is
                    // evaluated again every time it is enumerated.
                    var zonesPages = zones.Select(p => p.Line.PageIndex).Distinct();

                    List<TextStampZone> marktozones = new List<TextStampZone>();
                    List<TextStampZone> missed = new List<TextStampZone>();

                    int nrofzones = 0;
                    // Counts pages holding more than 15 zones; for example, pages with 16, 3 and
                    // 20 zones give 2.
                    foreach (var p in zonesPages)
                    {
                        if (zones.Count(q => q.Line.PageIndex == p) > 15)
                        {
                            nrofzones++;
                        }
                    }
                    bool rotatedpages = false;
                    // The document is opened here only to test rotation. The first page whose
                    // Rotate is not None sets the flag and ends the scan.
                    using (Document document = new Document(medium.FileName))
                    {
                        foreach (var page in document.Pages)
                        {
                            if (page.Rotate != Rotation.None)
                            {
                                rotatedpages = true;
                                break;
                            }
                        }
                    }
                    // Takes the split path when any page is rotated, more than 20 pages hold over
                    // 15 zones each, zones span more than 4 pages with more than 50 zones in total
                    // (say 5 pages and 51 zones), or isOrgPdf is set. Otherwise zones are drawn
                    // directly on one opened document.
                    if (rotatedpages || nrofzones>20 || (zonesPages.Count() > 4 && zones.Count>50) || isOrgPdf)
                    {                        
                        // Maps each 0-based page index to the file holding that page: first the
                        // one-page split, later its annotated output.
                        Dictionary<int, string> dict = new Dictionary<int, string>();
                        // Page documents appended to the merged output stay open until it has been
                        // saved, then the finally block disposes them.
                        List<Document> extraDocs = new List<Document>();

                        using (Document dc = new Document(medium.FileName))
                        {
                            for (int i = 1; i <= dc.Pages.Count; i++)
                            {
                                if (dc.Pages[i].Rotate != Rotation.None)
                                {
                                    // A rotated page is not copied. It is rendered to a TIFF, and
                                    // the image is placed on a newly added page of its own
                                    // document.
                                    string tiffFileName = medium.FileName + "_" + i.ToString() + ".tif";
                                    Aspose.Pdf.Devices.TiffSettings ts = new Aspose.Pdf.Devices.TiffSettings()
                                    {
                                    };
                                    // Renders only page i (first and last page both i) at 900 dpi
                                    // into the temporary TIFF.
                                    new Aspose.Pdf.Devices.TiffDevice(new Aspose.Pdf.Devices.Resolution(900)).Process(dc, i, i, tiffFileName);
                                    using (Document pageDoc = new Document())
                                    {
                                        using (Aspose.Pdf.Page pdfPage = pageDoc.Pages.Add())
                                        {
                                            // The whole TIFF is read into memory; both the Bitmap
                                            // used for measuring and the PDF image read from the
                                            // same MemoryStream.
                                            using (FileStream fstream = new FileStream(tiffFileName, FileMode.Open, FileAccess.Read))
                                            {
                                                // Create byte array to copy image bytes
                                                byte[] bytes = new byte[fstream.Length];
                                                // Read bytes from file stream to bytes array
                                                fstream.Read(bytes, 0, Convert.ToInt32(fstream.Length));
                                                // MemoryStream object to handle the actual tiff file
                                                using (MemoryStream mStream = new MemoryStream(bytes))
                                                {
                                                    // Create Bitmap object to read height and width. 
                                                    using (System.Drawing.Bitmap tiffImage = new System.Drawing.Bitmap(mStream))
                                                    {
                                                        // Zero margins let the image use the whole page
                                                        // area.
                                                        pdfPage.PageInfo.Margin.Bottom = 0;
                                                        pdfPage.PageInfo.Margin.Top = 0;
                                                        pdfPage.PageInfo.Margin.Left = 0;
                                                        pdfPage.PageInfo.Margin.Right = 0;
                                                        Aspose.Pdf.Image imageObj = new Aspose.Pdf.Image();
                                                        // Pixels divided by DPI give inches, times 25.4 give
                                                        // millimetres, and times 2.834 give roughly 72 units
                                                        // per inch. For example, 7440 px at 900 dpi is 8.267
                                                        // in, 210 mm, about 595.
                                                        double width = tiffImage.Width / tiffImage.HorizontalResolution * 25.4;
                                                        double height = tiffImage.Height / tiffImage.VerticalResolution * 25.4;
                                                        width = width * 2.834;
                                                        height = height * 2.834;
                                                        double tPageHeight = 0;
                                                        double tPageWidth = 0;
                                                        // A landscape image gets an A2 page with its sides
                                                        // swapped; a portrait or square image gets a normal
                                                        // A2 page.
                                                        if (width > height)
                                                        {
                                                            tPageHeight = PageSize.A2.Width;
                                                            tPageWidth = PageSize.A2.Height;
                                                        }
                                                        else
                                                        {
                                                            tPageHeight = PageSize.A2.Height;
                                                            tPageWidth = PageSize.A2.Width;
                                                        }
                                                        // Both the page document's default size and the new
                                                        // page get the chosen A2 size.
                                                        pageDoc.PageInfo.Height = tPageHeight;
                                                        pageDoc.PageInfo.Width = tPageWidth;
                                                        // Scales the size down to fit the page while keeping
                                                        // its ratio, first by height and then by width;
                                                        // sizes that already fit are left as they are.
                                                        if (height > tPageHeight)
                                                        {
                                                            width = (width / height) * tPageHeight;
                                                            height = tPageHeight;
                                                        }
                                                        if (width > tPageWidth)
                                                        {
                                                            height = (height / width) * tPageWidth;
                                                            width = tPageWidth;
                                                        }
                                                        pdfPage.PageInfo.Width = tPageWidth;
                                                        pdfPage.PageInfo.Height = tPageHeight;
                                                        // Saving happens inside the using blocks, so the
                                                        // image stream is still open and readable when the
                                                        // one-page PDF is written.
                                                        pdfPage.Paragraphs.Add(imageObj);
                                                        imageObj.ImageStream = mStream;
                                                        pageDoc.Save(medium.FileName + "_" + i.ToString() + ".pdf");
                                                    }
                                                    mStream.Close();
                                                }
                                            }
                                            // The intermediate TIFF is deleted once the one-page
                                            // PDF exists.
                                            File.Delete(tiffFileName);
                                        }
                                        // Keys are 0-based (i - 1) to match zone PageIndex values.
                                        dict.Add(i - 1, medium.FileName + "_" + i.ToString() + ".pdf");
                                    }
                                }
                                else
                                {
                                    using (Document pageDoc = new Document())
                                    {
                                        // A non-rotated page is copied as it is into a one-page
                                        // document.
                                        pageDoc.Pages.Add(dc.Pages[i]);
                                        pageDoc.Save(medium.FileName + "_" + i.ToString() + ".pdf");
                                        dict.Add(i - 1, medium.FileName + "_" + i.ToString() + ".pdf");
                                    }
                                }
                            }
                        }
                        ParallelOptions opts = new ParallelOptions();
                        // Same rule as in Execute: zero or negative means no limit.
                        opts.MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism;

                        // Enumerates a clone so entries of dict can be replaced inside the loop;
                        // changing a dictionary while it is being enumerated throws. Pages with
                        // zones are annotated in parallel.
                        Parallel.ForEach(ObjectCopier.Clone(dict), opts, kv =>
                        {
                            List<RemovalZone> localzones = new List<RemovalZone>();
                            // This page's zones are cloned and re-indexed to page 0, because the
                            // per-page file has one page; the caller's zones keep their indexes.
                            foreach (RemovalZone r in zones.Where(p => p.Line.PageIndex == kv.Key))
                            {
                                RemovalZone localZone = ObjectCopier.Clone(r);
                                localZone.Line.PageIndex = 0;
                                localzones.Add(localZone);
                            }
                            // Pages without zones are skipped and keep their split file in dict.
                            if (localzones.Count > 0)
                            {
                                // A one-page medium carrying the source's flags. The recursive
                                // call gets isOrgPdf false, and with a single page only a rotated
                                // page could send it back to splitting.
                                Medium localMedium = new Medium(kv.Value) { IsGenerated = medium.IsGenerated, IsOriginalPdfTagged = medium.IsOriginalPdfTagged, IsZonesUpdated = medium.IsZonesUpdated,IsForceHighQualityValidationImages = medium.IsForceHighQualityValidationImages,IsForceStandardTextExtraction = medium.IsForceStandardTextExtraction, IsPreventPdfGeneration = medium.IsPreventPdfGeneration };
                                dict[kv.Key] = AnnotateZonesPdf(settings, localzones, localMedium, false, isZoneSelectionPreview);
                                File.Delete(kv.Value);
                            }
                        });
                        try
                        {
                            // The merge starts from page 0's file and appends the rest in key
                            // order, which is page order.
                            using (Document outputDC = new Document(dict[0]))
                            {
                                for (int i = 1; i < dict.Count; i++)
                                {
                                    // progress is null-checked here; this method is also reached
                                    // from GeneratePreviews.
                                    progress?.Report(new ProgressMessage("Adding file: " + Path.GetFileName(dict[i]), processId, ProgressTypes.Notice));
                                    Document extraDoc = new Document(dict[i]);
                                    extraDocs.Add(extraDoc);
                                    outputDC.Pages.Add(extraDoc.Pages);
                                }
                                // The merged result is written to tmpName while the appended page
                                // documents are still open.
                                outputDC.Save(tmpName);
                            }
                        }
                        finally
                        {
                            extraDocs.ForEach(p => p.Dispose());
                        }
                        // Removes both the annotated and the untouched per-page files, leaving
                        // only tmpName.
                        foreach (var kv in dict)
                        {
                            File.Delete(kv.Value);
                        }
                        return tmpName;
                    }
                    else
                    {
                        // Direct path: annotations are drawn on the opened source, and the result
                        // is saved as tmpName.
                        using (Document dc = new Document(medium.FileName))
                        {
                            foreach (var iPage in zonesPages)
                            {
                                // The MediaBox size is the reference for converting the zone's
                                // relative coordinates into page units.
                                double height = dc.Pages[iPage + 1].MediaBox.Height;
                                double width = dc.Pages[iPage + 1].MediaBox.Width;

                                // Existing annotations on pages with zones are removed first;
                                // pages without zones keep theirs.
                                dc.Pages[iPage + 1].Annotations.Clear();

                                // Rotated documents were already routed to the split path, so this
                                // throws only for a rotated page inside a per-page call. The throw
                                // then counts as a failed attempt.
                                if (dc.Pages[iPage + 1].Rotate != Rotation.None)
                                {
                                    throw new Exception("Page rotation is not implemented");
                                }

                                int zoneIndex = 0;
                                foreach (var z in zones.Where(p => p.Line.PageIndex == iPage))
                                {
                                    OcrLine rz = z.Line;

                                    // All four values at or below 1 mean fractions of the page;
                                    // anything else means percentages. A percentage zone whose
                                    // values all happen to be at most 1 is therefore read as
                                    // fractions.
                                    bool isPercent = rz.Left <= 1 && rz.Top <= 1 && rz.Width <= 1 && rz.Height <= 1;

                                    
                                    // Negative offsets are clamped to 0, and the size is cut so
                                    // the zone ends at the page edge. For example, Top 90 and
                                    // Height 20 in percent give a height of 10, then 0.10.
                                    double left = Math.Max(rz.Left, 0);
                                    double top = Math.Max(rz.Top, 0);
                                    double zoneWidth = rz.Width;
                                    double zoneHeight = rz.Height;

                                    if (isPercent)
                                    {
                                        zoneHeight = Math.Min(zoneHeight, 1-top);
                                        zoneWidth = Math.Min(zoneWidth, 1-left);
                                    }
                                    else
                                    {
                                        zoneHeight = Math.Min(zoneHeight, 100 - top)/100;
                                        zoneWidth = Math.Min(zoneWidth, 100 - left)/100;
                                        left /= 100;
                                        top /= 100;
                                    }

                                    // PDF y grows upwards, so the top offset is flipped. For
                                    // example, a 600 by 800 page with Left 10, Top 20, Width 30,
                                    // Height 5 (percent) gives llx 60, lly 600, urx 240, ury 640.
                                    double llx = (width * (left));
                                    double lly = (height * (1 - top - zoneHeight));
                                    double urx = (width * (left + zoneWidth));
                                    double ury = (height * (1 - top));

                                    // Only non-blank texts are queued for a label; descriptions
                                    // that were blank became a space earlier, so they are skipped
                                    // here.
                                    if (!string.IsNullOrWhiteSpace(rz.Text))
                                    {
                                        marktozones.Add(new TextStampZone()
                                        {
                                            Text = rz.Text,
                                            Llx = llx,
                                            Lly = lly,
                                            Ury = ury,
                                            Urx = urx,
                                            PageIndex = iPage + 1
                                        });
                                    }

                                    // No border is drawn when BorderColor is None. In
                                    // MarkOnlyLegacy the square is pushed 1 unit outwards on every
                                    // side, so (60,600,240,640) becomes (59,599,241,641).
                                    if (settings.BorderColor != ZoneRemovalColors.None)
                                    {
                                        int offset = 0;
                                        if (settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnlyLegacy)
                                        {
                                            offset = 1;
                                        }
                                        var marker = new Aspose.Pdf.Annotations.SquareAnnotation(dc.Pages[iPage + 1], new Aspose.Pdf.Rectangle(llx - offset, lly - offset, urx + offset, ury + offset, true));

                                        marker.Color = GetAsposeColor(settings.BorderColor);
                                        marker.Opacity = 1;
                                        // Fully opaque square with a border width of 1 and a low
                                        // ZIndex.
                                        marker.ZIndex = -1000;
                                        marker.Border = new Aspose.Pdf.Annotations.Border(marker) { Width = 1 };
                                        dc.Pages[iPage + 1].Annotations.Add(marker);
                                    }
                                    zoneIndex++;
                                }
                            }
                            // Second pass over all pages. pageIndex is 0-based while
                            // TextStampZone.PageIndex is 1-based, hence the +1 in the filter.
                            int pageIndex = 0;

                            // Looked up once and used only to measure label widths.
                            Font font = FontRepository.FindFont("Arial");
                            foreach (var page in dc.Pages)
                            {
                                int index = 0;
                                // Labels are drawn in every mode except MarkOnlyLegacy, where they
                                // appear only for zone-selection previews.
                                if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy || isZoneSelectionPreview)
                                {
                                    foreach (var z in marktozones.Where(p => p.PageIndex == (pageIndex + 1)))
                                    {
                                        index++;
                                        TextStamp stamp = new TextStamp(z.Text);
                                        stamp.Background = false;
                                        stamp.Opacity = 1;
                                        // Stamp box: the width is the smaller of the zone width
                                        // minus 3 and three units per character, and the height is
                                        // at most 4. The stamp is placed 2 right of the left edge
                                        // and 7 below the top, or at lly+1 if that is higher. For
                                        // a 180 by 40 zone at llx 60, ury 640 with the text
                                        // "Total": width 15, height 4, XIndent 62, YIndent 633.
                                        stamp.Width = Math.Min(z.Urx - z.Llx - 3d, z.Text.Length * 3);
                                        stamp.Height = Math.Min(z.Ury - z.Lly - 2, 4);
                                        stamp.Scale = false;                                            
                                        stamp.TreatYIndentAsBaseLine = false;
                                        stamp.XIndent = z.Llx + 2;
                                        stamp.YIndent = Math.Max(z.Lly + 1, z.Ury - 5 - 2);

                                        // If the text measured at size 5 is wider than the box, or
                                        // the box is under 4 high, the stamp is scaled; boxes
                                        // under 2 high also have their width halved.
                                        int ps = 5;
                                        if (font.MeasureString(z.Text, ps) > (stamp.Width) || stamp.Height < 4)
                                        {
                                            stamp.Scale = true;
                                            if (stamp.Height < 2)
                                            {
                                                stamp.Width = stamp.Width / 2;
                                            }
                                        }

                                        // A box 1 unit high or less gets no stamp at all;
                                        // otherwise the text is set at size 5.
                                        if (stamp.Height > 1)
                                        {
                                            stamp.TextState.Font = FontRepository.FindFont("Arial");
                                            stamp.TextState.FontSize = ps;
                                            // In redacting modes the label takes TextColor. In
                                            // MarkOnlyLegacy this point is reached only for
                                            // previews.
                                            if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                                            {
                                                stamp.TextState.ForegroundColor = GetAsposeColor(settings.TextColor);
                                            }else
                                            { 
                                                if(isZoneSelectionPreview)
                                                {
                                                    // Preview labels get a background of the border
                                                    // colour and white text, shifted 8 up and 3 left.
                                                    stamp.TextState.BackgroundColor = GetAsposeColor(settings.BorderColor);
                                                    stamp.YIndent += 8;
                                                    stamp.XIndent -= 3;
                                                    stamp.TextState.ForegroundColor = Color.White;
                                                }
                                                
                                            }
                                           
                                            page.AddStamp(stamp);
                                        }
                                    }
                                }
                                // Pages are disposed only while no attempt has failed; after a
                                // failure, success stays false and retries skip this.
                                if (success)
                                {
                                    page.Dispose();
                                }
                                pageIndex++;
                            }
                            // The opened source is not saved back; only tmpName receives the
                            // annotations.
                            dc.Save(tmpName);
                            return tmpName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in an attempt, including the rotation guard and file errors, is
                    // reported with its stack trace, and the next attempt starts again from
                    // reading medium.FileName.
                    success = false;
                    progress?.Report(new ProgressMessage($"Attempt {attempts + 1} failed to process doc '{medium.FileName}' : {ex.Message} {ex.StackTrace}", processId, ProgressTypes.Warning));
                    attempts++;
                    if (attempts > 3)
                    {
                        throw;
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Redacts zones from medium's PDF, or in MarkOnlyLegacy only borders them, and returns
        /// &lt;name&gt;_rz.pdf beside the source. It shares AnnotateZonesPdf's split, merge and
        /// four-attempt retry logic and calls itself per page. On the direct path it applies
        /// redaction annotations, realigns text that moved during redaction, fills and flattens
        /// zone boxes, and stamps labels on top.
        /// </summary>
        internal string EraseZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, bool isOrgPdf)
        {
            // For example in/doc.pdf gives in/doc_rz.pdf; per-page inputs doc.pdf_2.pdf give
            // doc.pdf_2_rz.pdf.
            string tmpName = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rz" + ".pdf");
            bool success = true;
            int attempts = 0;
            while (true)
            {
                try
                {
                    // Lazy distinct list of 0-based zone pages, evaluated again on each use.
                    var zonesPages = zones.Select(p => p.Line.PageIndex).Distinct();


                    List<TextStampZone> marktozones = new List<TextStampZone>();
                    List<TextStampZone> missed = new List<TextStampZone>();

                    // Same count as in AnnotateZonesPdf: pages holding more than 15 zones.
                    int nrofzones = 0;
                    foreach (var p in zonesPages)
                    {
                        if (zones.Count(q => q.Line.PageIndex == p) > 15)
                        {
                            nrofzones++;
                        }
                    }
                    // Rotation scan on a separately opened copy of the source.
                    bool rotatedpages = false;
                    using (Document document = new Document(medium.FileName))
                    {
                        foreach (var page in document.Pages)
                        {
                            if (page.Rotate != Rotation.None)
                            {
                                rotatedpages = true;
                                break;
                            }
                        }
                    }

                    // Same split rule as AnnotateZonesPdf: rotation, zone density, zone spread, or
                    // isOrgPdf.
                    if (rotatedpages || nrofzones > 20 || (zonesPages.Count() > 4 && zones.Count > 50) || isOrgPdf)
                    {
                        // 0-based page index to per-page file, later replaced by the erased
                        // output.
                        Dictionary<int, string> dict = new Dictionary<int, string>();
                        List<Document> extraDocs = new List<Document>();
                        using (Document dc = new Document(medium.FileName))
                        {
                            for (int i = 1; i <= dc.Pages.Count; i++)
                            {
                                if (dc.Pages[i].Rotate != Rotation.None)
                                {
                                    string tiffFileName = medium.FileName + "_" + i.ToString() + ".tif";
                                    Aspose.Pdf.Devices.TiffSettings ts = new Aspose.Pdf.Devices.TiffSettings()
                                    {                                   
                                    };
                                    // Renders page i alone into the temporary TIFF.
                                    new Aspose.Pdf.Devices.TiffDevice(new Aspose.Pdf.Devices.Resolution(900)).Process(dc, i, i, tiffFileName);
                                    using(Document pageDoc = new Document())
                                    {
                                        using (Aspose.Pdf.Page pdfPage = pageDoc.Pages.Add())
                                        {
                                            using (FileStream fstream = new FileStream(tiffFileName, FileMode.Open, FileAccess.Read))
                                            {
                                                // Create byte array to copy image bytes
                                                byte[] bytes = new byte[fstream.Length];
                                                // Read bytes from file stream to bytes array
                                                fstream.Read(bytes, 0, Convert.ToInt32(fstream.Length));
                                                // MemoryStream object to handle the actual tiff file
                                                using (MemoryStream mStream = new MemoryStream(bytes))
                                                {
                                                    // Create Bitmap object to read height and width. 
                                                    using (System.Drawing.Bitmap tiffImage = new System.Drawing.Bitmap(mStream))
                                                    {
                                                        pdfPage.PageInfo.Margin.Bottom = 0;
                                                        pdfPage.PageInfo.Margin.Top = 0;
                                                        pdfPage.PageInfo.Margin.Left = 0;
                                                        pdfPage.PageInfo.Margin.Right = 0;
                                                        Aspose.Pdf.Image imageObj = new Aspose.Pdf.Image();
                                                        // Same pixel-to-page-unit conversion as in
                                                        // AnnotateZonesPdf: px / dpi * 25.4 * 2.834.
                                                        double width = tiffImage.Width / tiffImage.HorizontalResolution * 25.4;
                                                        double height = tiffImage.Height / tiffImage.VerticalResolution * 25.4;
                                                        width = width * 2.834;
                                                        height = height * 2.834;
                                                        double tPageHeight = 0;
                                                        double tPageWidth = 0;
                                                        // Landscape images use A2 with swapped sides,
                                                        // portrait images normal A2.
                                                        if (width > height)
                                                        {
                                                            tPageHeight = PageSize.A2.Width;
                                                            tPageWidth = PageSize.A2.Height;
                                                        }
                                                        else
                                                        {
                                                            tPageHeight = PageSize.A2.Height;
                                                            tPageWidth = PageSize.A2.Width;
                                                        }
                                                        pageDoc.PageInfo.Height = tPageHeight;
                                                        pageDoc.PageInfo.Width = tPageWidth;
                                                        // Shrinks the size to fit the page while keeping the
                                                        // ratio.
                                                        if (height > tPageHeight)
                                                        {
                                                            width = (width / height) * tPageHeight;
                                                            height = tPageHeight;
                                                        }
                                                        if (width > tPageWidth)
                                                        {
                                                            height = (height / width) * tPageWidth;
                                                            width = tPageWidth;
                                                        }
                                                        pdfPage.PageInfo.Width = tPageWidth;
                                                        pdfPage.PageInfo.Height = tPageHeight;
                                                        pdfPage.Paragraphs.Add(imageObj);
                                                        imageObj.ImageStream = mStream;
                                                        // Saved before the streams close, so the image data
                                                        // is still readable.
                                                        pageDoc.Save(medium.FileName + "_" + i.ToString() + ".pdf");
                                                    }
                                                    mStream.Close();
                                                }
                                            }
                                            File.Delete(tiffFileName);
                                        }
                                        dict.Add(i - 1, medium.FileName + "_" + i.ToString() + ".pdf");                                     
                                    }                               
                                }
                                else
                                {
                                    // Non-rotated pages are copied as they are into a one-page
                                    // document.
                                    using (Document pageDoc = new Document())
                                    {
                                        pageDoc.Pages.Add(dc.Pages[i]);
                                        pageDoc.Save(medium.FileName + "_" + i.ToString() + ".pdf");
                                        dict.Add(i-1, medium.FileName + "_" + i.ToString() + ".pdf");
                                    }
                                }
                                
                            }
                        }
                        ParallelOptions opts = new ParallelOptions();
                        // Zero or negative means no limit, as elsewhere.
                        opts.MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism;

                        // A clone is enumerated so dict entries can be replaced inside the
                        // parallel loop.
                        Parallel.ForEach(ObjectCopier.Clone(dict), opts, kv =>
                        {
                            List<RemovalZone> localzones = new List<RemovalZone>();
                            // Zones are cloned and set to page 0 for the one-page file, leaving
                            // the caller's zones as they were.
                            foreach (RemovalZone r in zones.Where(p => p.Line.PageIndex == kv.Key))
                            {
                                RemovalZone localZone = ObjectCopier.Clone(r);
                                localZone.Line.PageIndex = 0;
                                localzones.Add(localZone);
                            }
                            // Pages without zones keep their split file unchanged.
                            if (localzones.Count > 0)
                            {
                                Medium localMedium = new Medium(kv.Value) { IsGenerated = medium.IsGenerated, IsOriginalPdfTagged = medium.IsOriginalPdfTagged, IsZonesUpdated = medium.IsZonesUpdated, IsForceHighQualityValidationImages = medium.IsForceHighQualityValidationImages, IsForceStandardTextExtraction = medium.IsForceStandardTextExtraction, IsPreventPdfGeneration = medium.IsPreventPdfGeneration };
                                // The recursive call gets isOrgPdf false, so a one-page file is
                                // erased on the direct path unless that page is rotated.
                                dict[kv.Key] = EraseZonesPdf(settings, localzones, localMedium,false);
                                File.Delete(kv.Value);
                            }
                        });
                        try
                        {
                            // Merge starts from page 0 and appends the other pages in index order.
                            using (Document outputDC = new Document(dict[0]))
                            {
                                for (int i = 1; i < dict.Count; i++)
                                {
                                    // Unlike AnnotateZonesPdf, progress is used here without a
                                    // null check, so it must be set.
                                    progress.Report(new ProgressMessage("Adding file: " + Path.GetFileName(dict[i]), processId, ProgressTypes.Notice));
                                    Document extraDoc = new Document(dict[i]);
                                    extraDocs.Add(extraDoc);                                
                                    outputDC.Pages.Add(extraDoc.Pages);
                                }
                                progress.Report(new ProgressMessage("Saving merged file", processId, ProgressTypes.Notice));
                                outputDC.Save(tmpName);
                            }
                        }
                        finally
                        {
                            // Appended page documents are disposed only after the merged file has
                            // been saved.
                            extraDocs.ForEach(p => p.Dispose());
                        }
                        // Removes every per-page file, erased or not, leaving only tmpName.
                        foreach (var kv in dict)
                        {
                            File.Delete(kv.Value);
                        }
                        return tmpName;
                    }
                    else
                    {
                        // Created on first use by HasPageText and GetPageImageRegions and reused
                        // for every page. The text absorber keeps the fragments of the last page
                        // it visited, and the realignment pass reads them later.
                        TextFragmentAbsorber absorber = null;
                        ImagePlacementAbsorber imageAbsorber = null;
                        using (Document dc = new Document(medium.FileName))
                        {
                            foreach (var iPage in zonesPages)
                            {
                                    
                                // MediaBox size is the base for converting the zone's relative
                                // coordinates.
                                double height = dc.Pages[iPage + 1].MediaBox.Height;
                                double width = dc.Pages[iPage + 1].MediaBox.Width;

                                // Only pages with zones are cleared. The redaction pass later
                                // applies any RedactionAnnotation on every page, so existing
                                // redaction annotations on other pages are applied too.
                                dc.Pages[iPage + 1].Annotations.Clear();

                                // Guard for a rotated page inside a per-page call; the throw
                                // counts as a failed attempt.
                                if (dc.Pages[iPage + 1].Rotate != Rotation.None)
                                {
                                    throw new Exception("Page rotation is not implemented");
                                }

                                // Stays empty for generated media, for pages without text, and in
                                // MarkOnlyLegacy.
                                List<Rectangle> imageRegions = new List<Rectangle>();

                                // Text detection is skipped in MarkOnlyLegacy, so hasPageText is
                                // false there. HasPageText reports text only when the page has
                                // more than one non-whitespace run.
                                bool hasPageText = settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy && HasPageText(ref absorber,dc.Pages[iPage + 1]);

                                // Image placements are collected only for non-generated media in a
                                // redacting mode on a page with text; they decide below whether a
                                // zone may be shrunk.
                                if (!medium.IsGenerated)
                                {
                                    if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                                    {
                                        if (hasPageText)
                                        {
                                            progress.Report(new ProgressMessage($"Page {Path.GetFileName(medium.FileName)} - {iPage} has a text layer", processId, ProgressTypes.Notice));
                                            imageRegions = GetPageImageRegions(ref imageAbsorber,dc.Pages[iPage + 1]);
                                        }
                                    }
                                }

                                int zoneIndex = 0;
                                foreach (var z in zones.Where(p => p.Line.PageIndex == iPage))
                                {
                                    OcrLine rz = z.Line;

                                    // Same rule as AnnotateZonesPdf: all four values at most 1
                                    // means fractions, otherwise percentages.
                                    bool isPercent = rz.Left <= 1 && rz.Top <= 1 && rz.Width <= 1 && rz.Height <= 1;

                                    
                                    // Offsets are clamped to 0, and the sizes are cut at the
                                    // page's right and bottom edges.
                                    double left = Math.Max(rz.Left, 0);
                                    double top = Math.Max(rz.Top, 0);
                                    double zoneWidth = rz.Width;
                                    double zoneHeight = rz.Height;

                                    if (isPercent)
                                    {
                                        zoneHeight = Math.Min(zoneHeight, 1-top);
                                        zoneWidth = Math.Min(zoneWidth, 1-left);
                                    }
                                    else
                                    {
                                        zoneHeight = Math.Min(zoneHeight, 100 - top)/100;
                                        zoneWidth = Math.Min(zoneWidth, 100 - left)/100;
                                        left /= 100;
                                        top /= 100;
                                    }

                                    // y is flipped into PDF space: 1 - top gives the upper edge,
                                    // and 1 - top - height the lower edge.
                                    double llx = (width * (left));
                                    double lly = (height * (1 - top - zoneHeight));
                                    double urx = (width * (left + zoneWidth));
                                    double ury = (height * (1 - top));

                                    // Zones with a real description get a label stamp after the
                                    // page is flattened.
                                    if (!string.IsNullOrWhiteSpace(rz.Text))
                                    {
                                        marktozones.Add(new TextStampZone()
                                        {
                                            Text = rz.Text,
                                            Llx = llx,
                                            Lly = lly,
                                            Ury = ury,
                                            Urx = urx,
                                            PageIndex = iPage + 1
                                        });
                                    }

                                    if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                                    {
                                        // Starts as the full zone; it may be shrunk below.
                                        Aspose.Pdf.Rectangle redarea = new Aspose.Pdf.Rectangle(llx, lly, urx, ury, true);
                                        bool intersectionExists = false;

                                        // A zone that overlaps any image region keeps its full
                                        // size. The second test also counts rectangles that only
                                        // touch: a redarea with URX 240 and an image with LLX 240
                                        // count as overlapping. & evaluates both sides and gives
                                        // the same truth value as && here.
                                        if (!medium.IsGenerated & hasPageText && !z.IsPreventZoneShrinking)
                                        {
                                            foreach (var imageRegion in imageRegions)
                                            {
                                                if (redarea.IsIntersect(imageRegion)|| (redarea.LLX <= imageRegion.URX && redarea.URX >= imageRegion.LLX && redarea.URY >= imageRegion.LLY && redarea.LLY <= imageRegion.URY))
                                                {
                                                    intersectionExists = true;
                                                    break;
                                                }
                                            }
                                        }

                                        // Shrinking applies to generated media, or to text pages
                                        // whose zone does not touch an image, unless the zone
                                        // forbids it. The redaction keeps the middle third of the
                                        // height and loses 5.5% of the height on the left and 12%
                                        // on the right. For a zone (60,600,240,630), the height of
                                        // 30 gives (61.65,610,236.4,620).
                                        if (medium.IsGenerated || (hasPageText && !intersectionExists))
                                        {
                                            if (!z.IsPreventZoneShrinking)
                                            {
                                                double height_x = (ury - lly) / 3;
                                                double diff_left = (ury - lly) * 0.055;
                                                double diff_right = (ury - lly) * 0.12;
                                                redarea = new Aspose.Pdf.Rectangle(llx + diff_left, lly + height_x, urx - diff_right, ury - height_x, true);
                                                // The full, unshrunk zone is queued so it is later
                                                // covered by a filled box, drawn after redaction and
                                                // before flattening.
                                                missed.Add(new TextStampZone()
                                                {
                                                    Llx = llx,
                                                    Lly = lly,
                                                    Ury = ury,
                                                    Urx = urx,
                                                    PageIndex = iPage + 1
                                                });
                                            }
                                        }

                                        // BorderColor falls back to the fill colour when it is
                                        // None. FillColor and TextColor must map to real colours,
                                        // or GetAsposeColor throws and the attempt fails.
                                        Aspose.Pdf.Annotations.RedactionAnnotation ann = new Aspose.Pdf.Annotations.RedactionAnnotation(dc.Pages[iPage + 1], redarea);
                                        ann.FillColor = GetAsposeColor(settings.FillColor);
                                        ann.BorderColor = settings.BorderColor != ZoneRemovalColors.None ? GetAsposeColor(settings.BorderColor) : GetAsposeColor(settings.FillColor);
                                        ann.Color = GetAsposeColor(settings.TextColor);
                                        ann.TextAlignment = HorizontalAlignment.Left;
                                        dc.Pages[iPage + 1].Annotations.Add(ann);
                                    }
                                    else
                                    {
                                        // In MarkOnlyLegacy no redaction is added; the zone is
                                        // only queued so that a border is drawn for it later.
                                        missed.Add(new TextStampZone()
                                        {
                                            Llx = llx,
                                            Lly = lly,
                                            Ury = ury,
                                            Urx = urx,
                                            PageIndex = iPage + 1
                                        });
                                    }

                                    
                                    zoneIndex++;
                                }                           
                            }
                            // Incremented at the top of the page loop, so it is 1-based when
                            // compared with queued zones.
                            int pageIndex = 0;

                            // Used only to measure label widths.
                            Font font = FontRepository.FindFont("Arial");
                            // Set when a realigned line holds a fragment in one particular font
                            // name; it triggers the PDF/A conversion before saving.
                            bool foundfontmiss = false;

                            // Every page of the document is visited, not only pages with zones.
                            foreach (var page in dc.Pages)
                                {
                                    // Fragments gathered before redaction, read from the shared
                                    // absorber before it is reset for this page. Realignment
                                    // matches the post-redaction fragments against this set and
                                    // removes each earlier fragment it accounts for.
                                    TextFragmentCollection places = absorber?.TextFragments;

                                    pageIndex++;
                                    // Reset to the fixed font on each page, then cached per font
                                    // name during realignment.
                                    Font currentFont = FontRepository.FindFont("Arial");


                                    if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                                    {
                                        // Walks annotations from the last index down. Applying a
                                        // redaction may change the collection, and the clamp keeps
                                        // i within the current count.
                                        for (int i = page.Annotations.Count; i >= 1; i--)
                                        {
                                            i = Math.Min(i, page.Annotations.Count);

                                            // Annotations that are not redactions give null and
                                            // are left as they are.
                                            var pageAnnot = page.Annotations[i] as RedactionAnnotation;
                                            if (pageAnnot != null)
                                            {
                                                pageAnnot.Redact();

                                                // A separate transparent border over the redacted
                                                // area is added only when no zone in the whole
                                                // document went into missed, and the fill and border
                                                // colours differ. Otherwise the border comes from
                                                // the missed boxes below.
                                                if (!missed.Any())
                                                {
                                                    if (settings.FillColor != settings.BorderColor && settings.BorderColor != ZoneRemovalColors.None)
                                                    {
                                                        // With missed empty, no zone was shrunk, so Rect is
                                                        // the full zone rectangle.
                                                        SquareAnnotation borderAnnotation = new SquareAnnotation(page, pageAnnot.Rect);
                                                        borderAnnotation.Color = GetAsposeColor(settings.BorderColor);
                                                        // Opacity 0 with a width-1 border draws an outline
                                                        // without covering the fill.
                                                        borderAnnotation.Opacity = 0;
                                                        borderAnnotation.Border = new Border(borderAnnotation) { Width = 1 };
                                                        page.Annotations.Add(borderAnnotation);
                                                    }
                                                }
                                            }
                                        }

                                        // Realignment runs only if the text absorber was created,
                                        // meaning at least one page was checked for text in a
                                        // redacting mode.
                                        if (absorber != null)
                                        {
                                            
                                            // The page's text is read again after redaction, and
                                            // each new fragment is compared with the earlier set
                                            // by page, text, and integer-truncated X and Y.
                                            absorber.Reset();
                                            absorber.Visit(page);
                                           
                                            // The fragment collection is indexed from 1.
                                            for (int i = 1; i <= absorber.TextFragments.Count; i++)
                                            {
                                                var fragment = absorber.TextFragments[i];
                                                TextFragment replace = places.FirstOrDefault(p =>
                                                {
                                                    return (int)p.Position.YIndent == (int)fragment.Position.YIndent && (int)p.Position.XIndent == (int)fragment.Position.XIndent && p.Page == fragment.Page && p.Text.Equals(fragment.Text);
                                                });

                                                if (replace == null)
                                                {
                                                    // Without an exact match, earlier fragments on the
                                                    // same line with the same text are compared by X
                                                    // distance. A distance of 0 counts as found; a
                                                    // distance of 1 to 6 consumes that candidate, and
                                                    // only 2 or 3 also moves the fragment to the
                                                    // candidate's position. For example, with old X 100,
                                                    // new X 103 is moved back to 100, while new X 105
                                                    // removes the candidate and stays in place.
                                                    List<TextFragment> others = places.Where(p => (int)p.Position.YIndent == (int)fragment.Position.YIndent  && p.Text.Equals(fragment.Text) && p.Page == fragment.Page).ToList();

                                                    bool foundreplace = false;
                                                    foreach (var f in others)
                                                    {
                                                        // X values are truncated before subtracting, so
                                                        // 100.9 and 103.2 differ by 3.
                                                        int diff = Math.Abs(((int)f.Position.XIndent) - (int)fragment.Position.XIndent);
                                                        if (diff == 0)
                                                        {
                                                            foundreplace = true;
                                                            continue;
                                                        }else if(diff>0 && diff < 7)
                                                        {
                                                            if(diff >1 && diff < 4)
                                                            {
                                                                fragment.Position = f.Position;
                                                            }
                                                            places.Remove(f);
                                                            foundreplace = true;
                                                            break;
                                                        }

                                                        
                                                    }
                                                    if (!foundreplace)
                                                    {
                                                        // Failing that, the first earlier fragment of the
                                                        // same text further right on the line is taken, and
                                                        // the new fragment is moved to it; that earlier
                                                        // fragment stays in places.
                                                        replace = places.FirstOrDefault(p =>
                                                        {
                                                            return (int)p.Position.YIndent == (int)fragment.Position.YIndent && (int)p.Position.XIndent>(int)fragment.Position.XIndent && p.Page == fragment.Page && p.Text.Equals(fragment.Text);
                                                        });
                                                        if (replace != null)
                                                        {
                                                            fragment.Position = replace.Position;
                                                            foundreplace = true;
                                                        }
                                                    }
                                                        
                                                    if (foundreplace)
                                                    {
                                                        // Once a line is handled, other fragments on the
                                                        // same line at a different X whose text contains a
                                                        // lowercase f have their font looked up.
                                                        List<TextFragment> missing = absorber.TextFragments.Where(p =>
                                                        {
                                                            return (p.Text.Contains("f")) && (int)p.Position.YIndent == (int)fragment.Position.YIndent && p.Page == fragment.Page && ((int)p.Position.XIndent != (int)fragment.Position.XIndent);
                                                        }).ToList();

                               
                                                        foreach (TextFragment tf in missing)
                                                        {
                                                            bool found = false;
                                                            try
                                                            {
                                                                // The lookup is repeated only when the font name
                                                                // changes; a failure inside this try is swallowed
                                                                // and leaves found false.
                                                                if (currentFont != null && currentFont.FontName != tf.TextState.Font.FontName)
                                                                {
                                                                    currentFont = FontRepository.FindFont(tf.TextState.Font.FontName);
                                                                }
                                                                found = currentFont != null;

                                                                // A fragment in this one font name marks the
                                                                // document for PDF/A conversion.
                                                                if (tf.TextState.Font.FontName == "AdobeDevanagariRegular")
                                                                {
                                                                    foundfontmiss = true;
                                                                }
                                      
                                                            }
                                                            catch (Exception ex)
                                                            {

                                                            }

                                                            if (!found)
                                                            {
                                                                // Reported as an error for each fragment whose font
                                                                // could not be resolved; processing continues.
                                                                progress.Report(new ProgressMessage("Font '" + tf.TextState.Font.FontName + "' not found for '" + tf.Text + "'", processId,ProgressTypes.Error));
                                                                try
                                                                {
                                                                    // Only for that same font name, a fixed fallback
                                                                    // font is set and the size is reduced by 1; other
                                                                    // missing fonts are only reported.
                                                                    if (tf.TextState.Font.FontName == "AdobeDevanagariRegular")
                                                                    {
                                                                        tf.TextState.Font = FontRepository.FindFont("TimesNewRoman");
                                                                        tf.TextState.FontSize = tf.TextState.FontSize - 1;
                                                                    }
                                                                    
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    progress.Report(new ProgressMessage("Failed to subsitute the missing font with TimesNewRoman", processId,ProgressTypes.Error));
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // An exact match consumes the earlier fragment so it
                                                    // cannot be matched a second time.
                                                    places.Remove(replace);
                                                }
                                            }
                                        }
                                    }
                                    int index = 0;
                                    // Queued zones for this page. In redacting modes, a filled
                                    // square 1 unit larger on each side covers the full zone, plus
                                    // a transparent border when the border colour differs from the
                                    // fill and is not None. In MarkOnlyLegacy only a border is
                                    // drawn: 2 wider on the left and right, 1 below and 2 above.
                                    // BorderColor must then not be None, or GetAsposeColor throws.
                                    foreach (var z in missed.Where(p => p.PageIndex == pageIndex))
                                    {
                                        index++;

                                        if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                                        {
                                            // For the zone (60,600,240,630) the filled box is
                                            // (59,599,241,631).
                                            SquareAnnotation fillAnnotation = new SquareAnnotation(page, new Aspose.Pdf.Rectangle(z.Llx - 1, z.Lly - 1, z.Urx + 1, z.Ury + 1, true));
                                        
                                            fillAnnotation.Color = GetAsposeColor(settings.FillColor);
                                            fillAnnotation.InteriorColor = GetAsposeColor(settings.FillColor);
                                            fillAnnotation.Border = new Border(fillAnnotation) { Width = 1 };
                                            page.Annotations.Add(fillAnnotation);
                                            if (settings.FillColor != settings.BorderColor && settings.BorderColor != ZoneRemovalColors.None)
                                            {
                                                SquareAnnotation borderAnnotation = new SquareAnnotation(page, new Aspose.Pdf.Rectangle(z.Llx - 1, z.Lly - 1, z.Urx + 1, z.Ury + 1, true));
                                                borderAnnotation.Color = GetAsposeColor(settings.BorderColor);
                                                borderAnnotation.Opacity = 0;
                                                borderAnnotation.Border = new Border(borderAnnotation) { Width = 1 };
                                                page.Annotations.Add(borderAnnotation);
                                            }
                                        }
                                        else
                                        {
                                            SquareAnnotation borderAnnotation = new SquareAnnotation(page, new Aspose.Pdf.Rectangle(z.Llx - 2, z.Lly - 1, z.Urx + 2, z.Ury + 2, true));
                                            
                                            
                                                borderAnnotation.Color = GetAsposeColor(settings.BorderColor);
                                            borderAnnotation.Opacity = 0;
                                            borderAnnotation.Border = new Border(borderAnnotation) { Width = 1 };
                                            page.Annotations.Add(borderAnnotation);
                                        }
                                    }
                                    // Flattening turns the annotations, including applied
                                    // redactions and fill boxes, into page content; labels are
                                    // stamped afterwards so they are drawn over it.
                                    page.Flatten();

                                    if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnlyLegacy)
                                    {
                                        // Labels use the same sizing as AnnotateZonesPdf except
                                        // that the width margin is 2 and the left offset is 1. For
                                        // a 180 by 40 zone at llx 60 with "Total", that gives
                                        // width 15 and XIndent 61.
                                        index = 0;
                                        foreach (var z in marktozones.Where(p => p.PageIndex == pageIndex))
                                        {
                                            index++;
                                            TextStamp stamp = new TextStamp(z.Text);
                                            stamp.Background = false;
                                            stamp.Opacity = 1;
                                            stamp.Width = Math.Min(z.Urx - z.Llx - 2, z.Text.Length * 3);
                                            stamp.Height = Math.Min(z.Ury - z.Lly - 2, 4);
                                            stamp.Scale = false;
                                        
                                            stamp.TreatYIndentAsBaseLine = false;
                                            stamp.XIndent = z.Llx + 1;
                                            // 7 below the top edge, or 1 above the bottom edge
                                            // when the zone is shorter than that allows.
                                            stamp.YIndent = Math.Max(z.Lly+1, z.Ury - 5 - 2);

                                            if (font.MeasureString(z.Text, 5) > (stamp.Width) || stamp.Height < 4)
                                            {
                                                stamp.Scale = true;
                                                if (stamp.Height < 2)
                                                {
                                                    stamp.Width = stamp.Width / 2;
                                                }
                                            }

                                            // Boxes 1 unit high or less get no label.
                                            if (stamp.Height > 1)
                                            {
                                                stamp.TextState.Font = FontRepository.FindFont("Arial");
                                                stamp.TextState.FontSize = 5;
                                                stamp.TextState.ForegroundColor = GetAsposeColor(settings.TextColor);
                                                page.AddStamp(stamp);
                                            }
                                        }
                                    }

                                    // Skipped after any failed attempt, as in AnnotateZonesPdf.
                                    if (success)
                                    {
                                        page.Dispose();
                                    }                               
                                }
                                if (foundfontmiss)
                                {
                                    var originalFormat = dc.PdfFormat;
                                    try
                                    {
                                        if (dc.Convert(medium.FileName + "_log1.xml", PdfFormat.PDF_A_3U, ConvertErrorAction.Delete) == false)
                                        {
                                            dc.Convert(medium.FileName + "_log2.xml", originalFormat, Aspose.Pdf.ConvertErrorAction.Delete);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        progress.Report(new ProgressMessage("Failed to save '" + medium.FileName + "' as PDF/A-3u", processId,ProgressTypes.Error));
                                        dc.Convert(medium.FileName + "_log3.xml", originalFormat, Aspose.Pdf.ConvertErrorAction.Delete);
                                    }
                                }

                                // Only tmpName is written; the source PDF is left unchanged.
                                dc.Save(tmpName);
                            }

                            return tmpName;
                        }
                    }
                catch (Exception ex)
                {
                    // The failure is reported with its attempt number, and the loop starts again
                    // from the source file; the fourth failure is rethrown.
                    success = false;
                    progress.Report(new ProgressMessage($"Attempt {attempts + 1} failed to process doc '{medium.FileName}' : {ex.Message} {ex.StackTrace}", processId, ProgressTypes.Warning));
                    attempts++;
                    if (attempts > 3)
                    {
                        throw;
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Runs a regex absorber that matches every run of non-whitespace characters and reports
        /// text only when more than one run is found, so a page with a single word counts as
        /// textless. The absorber is created on the first call and reset on later ones. Passing it
        /// by ref lets the caller reuse it and read its fragments afterwards.
        /// </summary>
        public bool HasPageText(ref TextFragmentAbsorber absorber,Page page)
        {
            if (absorber == null)
            {
                // The second argument enables regular-expression search, so the pattern finds each
                // non-whitespace run.
                absorber = new Aspose.Pdf.Text.TextFragmentAbsorber("[\\S]+", new Aspose.Pdf.Text.TextSearchOptions(true));
            }
            else
            {
                absorber.Reset();
            }
            page.Accept(absorber);
            // For example, a page holding only "Invoice" returns false, and "Invoice 42" returns
            // true.
            return absorber.TextFragments.Count > 1;
        }


        /// <summary>
        /// Returns the rectangles of the images placed on page, creating the absorber only when it
        /// is null and handing it back by ref. A reused absorber is not reset before the page is
        /// visited.
        /// </summary>
        public List<Rectangle> GetPageImageRegions(ref ImagePlacementAbsorber abs,Page page)
        {
            var regions = new List<Rectangle>();

            if (abs == null)
            {
                abs = new ImagePlacementAbsorber();
            }

            page.Accept(abs);

            foreach (var imagePlacement in abs.ImagePlacements)
            {
                regions.Add(imagePlacement.Rectangle);
            }

            return regions;
        }

        public string EraseZonesImage(ZoneRemovalSettings settings, List<OcrLine> zones, string fileName)
        {
            // Keeps the source extension: in/scan.tif gives in/scan_rz.tif.
            string tmpName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_rz" + Path.GetExtension(fileName));


            var zonesPages = zones.Select(p => p.PageIndex).Distinct();

            // The number of frames is taken from the image's per-frame info.
            var frameCount = ImageMagick.MagickImageInfo.ReadCollection(fileName).Count();
            var lFilenames = new List<string>();
            for (int i = 0; i < frameCount; i++)
            {
                // Each frame is read on its own, one frame at a time.
                var readSettings = new MagickReadSettings
                {
                    FrameIndex = (uint)Math.Max(0, i),
                    FrameCount = 1
                };
                using (var image = new MagickImage(fileName, readSettings))
                {
                    // Frames without zones are still written unchanged, so the output keeps every
                    // frame.
                    var pageZones = zones.Where(p => p.PageIndex == i);
                    foreach (OcrLine rz in pageZones)
                    {
                        double left = rz.Left;
                        double top = rz.Top;
                        double zoneWidth = rz.Width;
                        double zoneHeight = rz.Height;

                        // Colours are given to ImageMagick by the enum member's name; the outline
                        // is 3 pixels wide.
                        var outlineStyle = new DrawableStrokeColor(new MagickColor(settings.BorderColor.ToString()));
                        var outlineWidth = new DrawableStrokeWidth(3);
                        var fillStyle = new DrawableFillColor(new MagickColor(settings.FillColor.ToString()));
                        DrawableRectangle rectangle = null;

                        // Unlike the PDF routines, only Width and Height decide here, and both
                        // must be strictly below 1 to mean fractions; otherwise the values are
                        // percentages. Image coordinates start at the top-left, so there is no
                        // flip: on a 1000 by 1400 frame, Left 10, Top 20, Width 30, Height 5 draws
                        // from (100,280) to (400,350). Values are truncated to int and not
                        // clamped.
                        if (rz.Width < 1 && rz.Height < 1)
                        {
                            rectangle = new DrawableRectangle(
                                            (int)(image.Width * left),
                                            (int)(image.Height * top),
                                            (int)(image.Width * (left + zoneWidth)),
                                            (int)(image.Height * (top + zoneHeight)));
                        }
                        else
                        {
                            rectangle = new DrawableRectangle(
                                            (int)(image.Width * left / 100.0),
                                            (int)(image.Height * top / 100.0),
                                            (int)(image.Width * (left + zoneWidth) / 100.0),
                                            (int)(image.Height * (top + zoneHeight) / 100.0));
                        }

                        image.Draw(
                            outlineStyle,
                            outlineWidth,
                            fillStyle,
                            rectangle);
                    }
                    // The frame is written before the image is disposed, and the name is
                    // remembered for reassembly in frame order.
                    image.Write(fileName + "_" + i + Path.GetExtension(fileName));
                    lFilenames.Add(fileName + "_" + i + Path.GetExtension(fileName));
                }
            }
            // Frames are added in the same order they were written, so the output keeps the source
            // frame order.
            using (var images = new MagickImageCollection())
            {
                foreach (var frameFileName in lFilenames)
                {
                    images.Add(new MagickImage(frameFileName));
                }
                images.Write(tmpName);
                // The collection's images are disposed explicitly after the multi-frame file has
                // been written.
                foreach (IMagickImage<byte> d in images)
                {
                    d.Dispose();
                }
            }
            // Deletes the per-frame temporaries; the source image stays as it was.
            foreach (var s in lFilenames)
            {
                File.Delete(s);
            }


            return tmpName;
        }

        /// <summary>
        /// Converts zones into location records with fractional Left, Top, Width and Height and
        /// 1-based page numbers, measured against each page's CropBox, and sorts them in reading
        /// order. The skip flag is true, with no list, as soon as one of the requested pages is
        /// rotated. Annotations are cleared only on the in-memory document, which is not saved.
        /// </summary>
        private (List<OctoboxLocation> locations, bool skip) PrepareZonesStructure(Medium medium, IEnumerable<int> pages, List<RemovalZone> zones)
        {
            List<OctoboxLocation> locations = new List<OctoboxLocation>();

            // One text absorber is reused by HasPageText for every requested page.
            TextFragmentAbsorber absorber = new TextFragmentAbsorber();


            using (Document dc = new Document(medium.FileName))
            {
                foreach (var iPage in pages)
                {

                    // Uses the CropBox, while the annotators use the MediaBox, so results differ
                    // on pages with a crop.
                    double width = dc.Pages[iPage + 1].CropBox.Width;
                    double height = dc.Pages[iPage + 1].CropBox.Height;

                    dc.Pages[iPage + 1].Annotations.Clear();

                    // A rotated page aborts the whole conversion; locations already built are
                    // dropped.
                    if (dc.Pages[iPage + 1].Rotate != Rotation.None)
                    {
                        return (null, true);
                    }

                    List<Rectangle> imageRegions = new List<Rectangle>();

                    // Reports text only when the page has more than one non-whitespace run.
                    bool hasPageText = HasPageText(ref absorber, dc.Pages[iPage + 1]);

                    if (!medium.IsGenerated)
                    {
                        if (hasPageText)
                        {
                            this.progress.Report(new ProgressMessage($"Page {Path.GetFileName(medium.FileName)} - {iPage} has a text layer", processId, ProgressTypes.Notice));
                            imageRegions = GetPageImageRegions(dc.Pages[iPage + 1]);
                        }
                    }

                    var ocrLines = ExtractTextCoordinates(medium.FileName);
                    var ocrTextLines = ocrLines.ToList();

                    foreach (var z in zones.Where(p => p.Line.PageIndex == iPage))
                    {
                        OcrLine rz = z.Line;

                        // Same fraction-or-percentage rule as the annotators: all four values at
                        // most 1 means fractions.
                        bool isPercent = rz.Left <= 1 && rz.Top <= 1 && rz.Width <= 1 && rz.Height <= 1;


                        // Offsets clamped at 0, sizes cut at the page edges, then everything
                        // stored as fractions.
                        double left = Math.Max(rz.Left, 0);
                        double top = Math.Max(rz.Top, 0);
                        double zoneWidth = rz.Width;
                        double zoneHeight = rz.Height;

                        if (isPercent)
                        {
                            zoneHeight = Math.Min(zoneHeight, 1 - top);
                            zoneWidth = Math.Min(zoneWidth, 1 - left);
                        }
                        else
                        {
                            zoneHeight = Math.Min(zoneHeight, 100 - top) / 100;
                            zoneWidth = Math.Min(zoneWidth, 100 - left) / 100;
                            left /= 100;
                            top /= 100;
                        }

                        // These page-space corners are computed from the CropBox size and the
                        // fractional zone.
                        double llx = (width * (left));
                        double lly = (height * (1 - top - zoneHeight));
                        double urx = (width * (left + zoneWidth));
                        double ury = (height * (1 - top));

                        Aspose.Pdf.Rectangle lengthfinderzone = new Aspose.Pdf.Rectangle(llx, lly, urx, ury, true);
                        

                        // The location keeps the fractional top-left values rather than page
                        // units, and PageNumber is 1-based.
                        OctoboxLocation location = new OctoboxLocation()
                        {
                            Text = rz.Text,
                            PageNumber = iPage + 1,
                            Top = top,
                            Left = left,
                            Width = zoneWidth,
                            Height = zoneHeight,
                            ShrinkZone = false
                        };

                        if (location.ShrinkZone)
                        {
                            int offset = 3;
                            var searchPdfFragments = SearchPageText(ref absorber, dc.Pages[location.PageNumber], string.Join(" ", z.Line.Words.Select(p => p.Text)));
                            bool found = false;
                            foreach (var fragment in searchPdfFragments)
                            {
                                if ((llx + offset >= fragment.Rectangle.LLX && llx - offset <= fragment.Rectangle.LLX && lly + offset >= fragment.Rectangle.LLY && lly - offset <= fragment.Rectangle.LLY))
                                {
                                    double left_ = location.Left;
                                    double width_ = location.Width;

                                    found = true;
                                    if (!(Math.Abs(width_ - location.Width) > location.Height * 4 || Math.Abs(left_ - location.Left) > location.Height * 4))
                                        {
                                            location.Left = (fragment.Rectangle.LLX / width);
                                            location.Width = (fragment.Rectangle.Width / width);
                                            location.Height = location.Height / 2;
                                        
                                    }
                                }
                            }
                        }
 
                        locations.Add(location);
                    }
                }
            }

            // Sorted by page, then top, then left; on the same page a Top of 0.1 comes before
            // 0.25.
            locations = locations.OrderBy(p => p.PageNumber).ThenBy(p => p.Top).ThenBy(p => p.Left).ToList();

            return (locations, false);
        }
        /// <summary>
        /// Writes the locations to path + ".json", replacing any existing file.
        /// </summary>
        private void ExportLocationsToJson(string path, List<OctoboxLocation> locations)
        {
            // Objects get reference ids so shared instances are written once; properties at
            // default values are omitted; and $type is added where a runtime type differs from its
            // declared type.
            JsonSerializer serializer = new JsonSerializer()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                ContractResolver = new WritablePropertiesOnlyResolver(),
                TypeNameHandling = TypeNameHandling.Auto,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            using (StreamWriter sw = new StreamWriter(path + ".json"))
            {
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, locations);
                }
            }
        }
        /// <summary>
        /// Moves text fragments back to earlier positions. For each difference on a page, the
        /// fragment whose truncated LLX and LLY equal RectAfter is found and then moved to
        /// RectBefore's lower-left corner. The result is saved as &lt;pdfPath&gt;_corr.pdf and that
        /// path is returned; the input file is not changed.
        /// </summary>
        private string CorrectTextPositions(string pdfPath, List<TextBlockDifference> differences)
        {
            using (var document = new Document(pdfPath))
            {
                int pageIndex = 0;
                foreach (var page in document.Pages)
                {  
                    // Page indexes are 0-based, as in ExtractTextCoordinates, and blank texts are
                    // ignored.
                    var diffs = differences.Where(p => p.PageIndex == pageIndex && p.Text.Trim().Length > 0).ToList();

                    if (diffs.Any())
                    {
                        foreach(var diff in diffs)
                        {
                            var text = diff.Text;
                            var rect1 = diff.RectBefore;
                            var rect2 = diff.RectAfter;

                            // A fresh absorber per difference rereads the whole page. If several
                            // fragments share the position, the last one found wins.
                            TextFragmentAbsorber absorber = new TextFragmentAbsorber();
                            page.Accept(absorber);

                            foreach (var fragment in absorber.TextFragments)
                            {
                                if (pageIndex == diff.PageIndex && (int)fragment.Rectangle.LLX == (int)rect2.LLX && (int)fragment.Rectangle.LLY == (int)rect2.LLY)
                                {
                                    diff.Fragment = fragment;
                                }
                            }
                        }

                        // Moves run from the highest RectAfter.URY downwards, with ties broken by
                        // the larger RectBefore.LLX. Every difference must have matched a fragment
                        // before this point.
                        foreach (var f in diffs.OrderByDescending(p => p.RectAfter.URY).ThenByDescending(p=>p.RectBefore.LLX))
                        { 
                            var rect1 = f.RectBefore;
                            f.Fragment.Position = new Position(rect1.LLX, rect1.LLY);
                        }
                    }

                    pageIndex++;
                }

                // Saved under a new name beside the input, for example in/doc.pdf gives
                // in/doc.pdf_corr.pdf.
                document.Save(pdfPath + "_corr.pdf");
                return pdfPath + "_corr.pdf";
            }
        }
        /// <summary>
        /// Lists every text fragment of every page with its rectangle and 0-based page index, using
        /// the absorber's default search.
        /// </summary>
        private List<TextBlock> ExtractTextCoordinates(string pdfPath)
        {
            var textBlocks = new List<TextBlock>();

            using (var document = new Document(pdfPath))
            {
                int pageIndex = 0;
                foreach (var page in document.Pages)
                {
                    TextFragmentAbsorber absorber = new TextFragmentAbsorber();
                    page.Accept(absorber);

                    foreach (var fragment in absorber.TextFragments)
                    {
                        var textBlock = new TextBlock
                        {
                            Text = fragment.Text,
                            Rect = fragment.Rectangle,
                            PageIndex = pageIndex
                        };
                        textBlocks.Add(textBlock);
                    }
                    pageIndex++;
                }
            }

            return textBlocks;
        }
        /// <summary>
        /// Finds fragments whose X position changed between two extractions. Both lists are
        /// modified: exact matches are removed from each, and matched earlier blocks are consumed,
        /// so pass copies if the caller still needs them.
        /// </summary>
        private List<TextBlockDifference> CompareTextCoordinates(List<TextBlock> before, List<TextBlock> after)
        {
            var differences = new List<TextBlockDifference>();

            // Walks after from the end so RemoveAt does not shift entries not yet visited.
            for (int i = after.Count - 1; i >= 0; i--)
            {
                TextBlock pair = after[i];

                // Every earlier block with the same text and exactly the same LLX and LLY is
                // removed; page index is not compared in this step.
                int removed = before.RemoveAll(p => p.Text == pair.Text && p.Rect.LLX == pair.Rect.LLX && p.Rect.LLY == pair.Rect.LLY);
                if (removed > 0)
                {
                    after.RemoveAt(i);
                }
            }

            foreach (var pair in after)
            {
                // A remaining later block is ignored when an earlier block on the same page has
                // the same truncated width and LLX.
                if (!before.Where(p => p.PageIndex == pair.PageIndex && (int)p.Rect.Width == (int)pair.Rect.Width && (int)p.Rect.LLX == (int)pair.Rect.LLX).Any())
                {
                    // Candidates share text, page and truncated LLY; MinBy picks the first of the
                    // equally closest ones by LLX distance.
                    var matches = before.Where(p => p.Text == pair.Text && p.PageIndex == pair.PageIndex && (int)p.Rect.LLY == (int)pair.Rect.LLY);
                    if (matches.Any())
                    {
                        TextBlock closest = matches.MinBy(p => Math.Abs(pair.Rect.LLX - p.Rect.LLX));
                        if (closest.Rect.LLX != pair.Rect.LLX && pair.Text.Trim().Length > 0)
                        {
                            differences.Add(new TextBlockDifference()
                            {
                                Text = pair.Text,
                                PageIndex = pair.PageIndex,
                                RectAfter = pair.Rect,
                                RectBefore = closest.Rect
                            });
                            // The paired earlier block is removed so it cannot pair with another
                            // later block.
                            before.Remove(closest);
                        }
                    }
                }
            }

            float offset = 0.3f;
            // Drops pairs whose LLX and URY both moved by 0.3 or less. For example, LLX 100.0 to
            // 100.2 with the same URY is dropped, and 100.0 to 101.0 is kept.
            differences.RemoveAll(p => (p.RectBefore.LLX + offset >= p.RectAfter.LLX && p.RectBefore.LLX - offset <= p.RectAfter.LLX && p.RectBefore.URY + offset >= p.RectAfter.URY && p.RectBefore.URY - offset <= p.RectAfter.URY));   
            return differences;
        }

        /// <summary>
        /// True only for exactly equal coordinates, since an absolute difference is at most 0 only
        /// when it is 0.
        /// </summary>
        private bool IsSamePosition(Rectangle rect1, Rectangle rect2)
        {
            return (Math.Abs(rect1.LLX - rect2.LLX) <= 0 && Math.Abs(rect1.LLY - rect2.LLY) <= 0 && Math.Abs(rect1.URX - rect2.URX) <= 0 && Math.Abs(rect1.URY - rect2.URY) <= 0);
        }
        /// <summary>
        /// Finds occurrences of searchText as plain text on page with a new absorber on each call;
        /// TextSearchOptions(false) turns off regular-expression matching.
        /// </summary>
        public TextFragmentCollection SearchPageText(ref TextFragmentAbsorber absorber2, Page page, string searchText)
        {
            var absorber = new TextFragmentAbsorber(searchText, new TextSearchOptions(false));
            page.Accept(absorber);

            return absorber.TextFragments;
        }

        /// <summary>
        /// Returns the rectangles of the images placed on page, using a new absorber on each call.
        /// </summary>
        public List<Rectangle> GetPageImageRegions(Page page)
        {
            var regions = new List<Rectangle>();
            var abs = new ImagePlacementAbsorber();
            page.Accept(abs);
            foreach (var imagePlacement in abs.ImagePlacements)
            {
                regions.Add(imagePlacement.Rectangle);
            }
            return regions;
        }
    }
}
