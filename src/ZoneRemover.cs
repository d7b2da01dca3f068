/*
 * Removes or marks rectangular zones in single-medium PDF documents, taking the zones from the
 * positions of extracted field values. Execute runs EraseFields on each document in parallel.
 * EraseFields gathers zones from the configured fields, strips them from the OCR text and hands
 * the PDF to AnnotateZonesPdf (mark only) or EraseZonesPdf (redact), whose result path replaces
 * the medium's file name. GeneratePreviews builds the same zones, filtered by confidence level,
 * and always annotates. Both PDF routines can split a document into single-page files, process
 * each page by calling themselves, merge the results and retry a failed run up to four times.
 */
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Text;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActZoneRemoval.Settings;
using ImageMagick;
using ImageMagick.Drawing;
using System.Drawing;
using Aspose.Pdf;
using System.Text;

namespace CEActZoneRemoval
{
    /// <summary>
    /// Each instance holds one progress sink, one process id and one token. The document methods
    /// receive everything else as parameters.
    /// </summary>
    public class ZoneRemover : CECommon.Interfaces.IActivity, IDisposable
    {
        /// <summary>
        /// Sink for status, warning and error messages. GeneratePreviews replaces it with a
        /// reporter that drops everything, and the replacement persists for later calls on the same
        /// instance. AnnotateZonesPdf reports through it with ?., while EraseFields and
        /// EraseZonesPdf call it directly and so need it non-null.
        /// </summary>
        private IProgress<ProgressMessage> progress;
        private CancellationToken ct;
        /// <summary>
        /// Attached to every progress message except the ignored-error warning in EraseFields,
        /// which uses docProcess.ProcessId instead.
        /// </summary>
        private int processId;

        /// <summary>
        /// Only stores the collaborators; no file or library work happens until Execute or
        /// GeneratePreviews is called.
        /// </summary>
        public ZoneRemover(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Runs EraseFields on each current export document that has extraction results, with at
        /// most MaxDegreeOfParallelism running at once. Zero or a negative value maps to -1, which
        /// ParallelOptions treats as no limit. baseSettings must be a ZoneRemovalSettings, because
        /// the as-cast otherwise yields null and the first member access throws. Returns true
        /// whenever it completes; an exception from any document surfaces from Parallel.ForEach
        /// wrapped in an AggregateException.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            ZoneRemovalSettings settings = baseSettings as ZoneRemovalSettings;

            // Documents without ExtractionResults are left out because EraseFields reads their
            // Results without a null check.
            var validDocs = docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults != null);

            ParallelOptions po = new ParallelOptions { MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism };

            Parallel.ForEach(validDocs, po, doc =>
            {
                EraseFields(settings, doc, settings.DocumentFields, pop, docProcess);
            });

            return true;
        }

        /// <summary>
        /// Builds a marked-up copy of the document's single PDF and returns its path (the medium
        /// name plus _rz.pdf); the medium's FileName is not changed. validConfLevel picks the
        /// threshold per field: 0 uses ValidationMinConfidenceUpper, 1 uses
        /// ValidationMinConfidenceLower, and 2 or any other value accepts every confidence. The
        /// settings are fixed: orange borders, MarkOnly mode and three parallel pages. Throws when
        /// the document has anything other than exactly one medium, or when that medium is not a
        /// .pdf file.
        /// </summary>
        public string GeneratePreviews(WorkflowDocument doc, int validConfLevel)
        {
            // Silences the nested AnnotateZonesPdf calls. The field stays replaced afterwards, so
            // later Execute calls on this instance also report nothing.
            progress = new ConsoleProgress<ProgressMessage>(data => { });
            ZoneRemovalSettings settings = new ZoneRemovalSettings() { BorderColor = ZoneRemovalColors.Orange, MaxDegreeOfParallelism = 3, ZoneRemovalMode = ZoneRemovalModes.MarkOnly };

            if (doc.Media.Count != 1)
            {
                throw new Exception("Zone erasing is not supported for documents with multiple media. Please merge media first.");
            }

            // The extension is upper-cased and its dot removed before comparing. For example,
            // report.Pdf passes, while report.tif or a name without an extension throws.
            if (!Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "").Equals("PDF"))
            {
                throw new Exception("Zone removal can only be applied to PDF");
            }


            List<RemovalZone> zones = new List<RemovalZone>();

            foreach (var field in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                int minConfidence = 0;
                switch (validConfLevel)
                {
                    case 0:
                        minConfidence = field.ValidationMinConfidenceUpper;
                        break;
                    case 1:
                        minConfidence = field.ValidationMinConfidenceLower;
                        break;
                    case 2:
                        minConfidence = 0;
                        break;
                }

                // Excludes alternatives without a Line, those below the threshold, and those
                // spanning the whole page (Left 0, Top 0, Right 100, Bottom 100). For example,
                // with a threshold of 80 an alternative at 79 is dropped.
                foreach (var alt in field.Alternatives.Where(p => p.Line != null && p.Confidence >= minConfidence && !(p.Line.Left == 0 && p.Line.Right == 100 && p.Line.Top == 0 && p.Line.Bottom == 100)))
                {
                    // The line is cloned before its Text is overwritten, so the extraction result
                    // keeps its own text. A blank description becomes a single space, which still
                    // counts as whitespace later, so that zone is outlined but gets no text stamp.
                    var line = ObjectCopier.Clone(alt.Line);
                    line.Text = string.IsNullOrWhiteSpace(alt.DescriptionValue) ? " " : alt.DescriptionValue;
                    zones.Add(new RemovalZone() { Line = line, IsPreventZoneShrinking = alt.IsPreventZoneRemovalShrink });
                }
            }



            // Both branches make the same AnnotateZonesPdf call. With no zones the list of zoned
            // pages is empty, so the result is an unannotated copy. When isOrgPdf is true or a
            // page is rotated, that copy comes from the split-and-merge path, with every page
            // passed through unchanged.
            if (zones.Any())
            {
                bool isOrgPdf = false;
                // isOrgPdf is true when the original upload name ends in .pdf (any case) or the
                // medium was generated; it forces the split-page path in the PDF routines.
                if ((!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase)) || doc.Media[0].IsGenerated)
                {
                    isOrgPdf = true;
                }

                try
                {
                    var res = AnnotateZonesPdf(settings, zones, doc.Media[0], isOrgPdf, true);
                    return res;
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

                    bool isOrgPdf = false;
                    if ((!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.OrdinalIgnoreCase)) || doc.Media[0].IsGenerated)
                    {
                        isOrgPdf = true;
                    }

                    var res = AnnotateZonesPdf(settings, zones, doc.Media[0], isOrgPdf, true);
                    return res;
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Processes one document. It checks that the document has a single PDF medium, builds
        /// zones from the fields selected by the settings, removes those zones from the OCR text,
        /// and writes the processed PDF, storing its path in the medium's FileName. A validation
        /// failure throws before anything changes. A failure while writing either marks the
        /// document as Error or rethrows. The finish message is sent only when no exception
        /// escapes.
        /// </summary>
        void EraseFields(ZoneRemovalSettings settings, WorkflowDocument doc, List<ZoneRemovalField> valFields, IFieldPopulator pop, IDocumentProcess docProcess)
        {
            progress.Report(new ProgressMessage("Removing zones from document " + doc.StoredName, processId, ProgressTypes.Activity_Document));


            if (doc.Media.Count != 1)
            {
                throw new Exception("Zone erasing is not supported for documents with multiple media. Please merge media first.");
            }

            if (!Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "").Equals("PDF"))
            {
                throw new Exception("Zone removal can only be applied to PDF");
            }


            List<RemovalZone> zones = new List<RemovalZone>();

            // Only fields with at least one alternative are visited, so IsClearField has no effect
            // on a field that is already empty.
            foreach (var field in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                // Settings names match the extraction field name case-insensitively, and the entry
                // must also have IsRemoveZones set. An entry with IsRemoveZones false yields null
                // here, so neither its TextValue nor its IsClearField is ever used.
                var fld = valFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase) && p.IsRemoveZones);
                // Fields whose extraction name starts with wl_ (any case) are zoned even without a
                // settings entry. For them fld is null, so each zone falls back to its description
                // text.
                if (fld != null || field.ExtractionField.Name.ToLower().StartsWith("wl_"))
                {
                    foreach (var alt in field.Alternatives.Where(p => p.Line != null && !(p.Line.Left == 0 && p.Line.Right == 100 && p.Line.Top == 0 && p.Line.Bottom == 100)))
                    {
                        var line = ObjectCopier.Clone(alt.Line);
                        // A configured TextValue is passed through pop.ConvertText with the
                        // process context and becomes the replacement text for every alternative
                        // of the field. Otherwise each zone uses its own description, or a single
                        // space when that is blank.
                        if (!string.IsNullOrWhiteSpace(fld?.TextValue))
                        {
                            line.Text = pop.ConvertText(fld.TextValue, docProcess);
                        }
                        else
                        {
                            line.Text = string.IsNullOrWhiteSpace(alt.DescriptionValue) ? " " : alt.DescriptionValue;
                        }
                        zones.Add(new RemovalZone() { Line = line, IsPreventZoneShrinking = alt.IsPreventZoneRemovalShrink });
                    }
                }
                // Clearing comes after the zones are built, so the alternative positions have
                // already been read. Swapping these steps would leave the field with no zones.
                if (fld?.IsClearField == true)
                {
                    field.Alternatives.Clear();
                }
            }

            // When no zones were found nothing else runs: the medium keeps its file and the OCR
            // results are untouched.
            if (zones.Any())
            {
                foreach (var res in doc.Media[0].OcrResults)
                {
                    foreach (var p in res.Pages)
                    {
                        // Every page of every OCR result receives the full list of zone lines from
                        // all pages. Each line carries its own PageIndex.
                        p.RemoveZones(zones.Select(p => p.Line).ToList());
                    }
                }

                bool isOrgPdf = false;
                if ((!string.IsNullOrWhiteSpace(doc.OriginalFileName) && Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase)) || doc.Media[0].IsGenerated)
                {
                    isOrgPdf = true;
                }

                try
                {
                    // The mode chooses the PDF routine, and the returned path becomes the medium's
                    // file, so later steps read the processed copy. The input file itself stays on
                    // disk.
                    if (Path.GetExtension(doc.Media[0].FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnly)
                        {
                            doc.Media[0].FileName = AnnotateZonesPdf(settings, zones, doc.Media[0], isOrgPdf);
                        }
                        else
                        {
                            doc.Media[0].FileName = EraseZonesPdf(settings, zones, doc.Media[0], isOrgPdf);
                        }
                    }
                    else
                    {
                        doc.Media[0].FileName = EraseZonesImage(settings, zones.Select(p => p.Line).ToList(), doc.Media[0].FileName);
                    }
                }
                catch (Exception ex)
                {
                    // With IgnoreErrorDocuments set, a failure is confined to this document only
                    // while another export document exists: the document is marked Error with the
                    // message as its note, and processing continues. If it is the only export
                    // document, the exception propagates. With ignoring off, a warning with the
                    // stack trace is reported first and then the exception is rethrown.
                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                    {
                        // Any export document other than this one keeps the batch going; for
                        // example, a batch of one always rethrows.
                        if (docProcess.AllExportDocuments.Any(p=>p != doc))
                        {
                            doc.DocumentState.State = DocumentState.DocumentStates.Error;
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
                        progress.Report(new ProgressMessage($"Error processing doc '{(doc.Media[0].FileName)}' : {ex.Message} {ex.StackTrace}", processId, ProgressTypes.Warning));
                        throw;
                    }
                }
            }
            progress.Report(new ProgressMessage("Finished removing zones from document " + doc.StoredName, processId, ProgressTypes.Activity_Document));
        }

        /// <summary>
        /// Writes &lt;name&gt;_rz.pdf next to the medium's file, with each zone outlined by a
        /// square annotation. Zone text is stamped inside the zone when the mode is not MarkOnly or
        /// when previewing. The input file is not modified, and the new path is returned. Zones use
        /// 0-based PageIndex values, with coordinates given either as fractions or as percentages
        /// of the page. Any failure restarts the whole run; after four failed attempts the last
        /// exception is rethrown.
        /// </summary>
        private string AnnotateZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, bool isOrgPdf, bool isZoneSelectionPreview = false)
        {
            // For example, in/doc.pdf gives in/doc_rz.pdf, and the split page file doc.pdf_3.pdf
            // gives doc.pdf_3_rz.pdf.
            string newFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rz.pdf");

            // attempts counts failures. isFirstAttempt turns false after the first failure, and
            // from then on pages are no longer disposed after stamping.
            bool isFirstAttempt = true;
            int attempts = 0;
            while (true)
            {
                try
                {
                    var pages = zones.Select(p => p.Line.PageIndex).Distinct();
                    List<TextStampZone> txtZones = new List<TextStampZone>();
                    // A page counts here when it holds more than 15 zones. The number of such
                    // pages feeds the split decision below.
                    int pagesWithManyZones = 0;
                    foreach (var p in pages)
                    {
                        if (zones.Count(q => q.Line.PageIndex == p) > 15)
                        {
                            pagesWithManyZones++;
                        }
                    }
                    // Any rotated page sends the document down the split path, because the
                    // in-place path throws on rotated pages.
                    bool isRotatedPage = false;
                    using (Document doc = new Document(medium.FileName))
                    {
                        foreach (var page in doc.Pages)
                        {
                            if (page.Rotate != Rotation.None)
                            {
                                isRotatedPage = true;
                                break;
                            }
                        }
                    }
                    // Splits when there is a rotated page, more than 20 crowded pages, more than 4
                    // zoned pages together with more than 50 zones, or isOrgPdf. Because && binds
                    // tighter than ||, 5 zoned pages with 40 zones do not split, while 5 pages
                    // with 51 zones do.
                    if ((isRotatedPage || pagesWithManyZones > 20 || pages.Count() > 4 && zones.Count > 50) || isOrgPdf)
                    {
                        // dict maps each 0-based page index to the path of that page's own file.
                        // docs keeps the opened page documents alive until the merged file has
                        // been saved.
                        Dictionary<int, string> dict = new Dictionary<int, string>();
                        List<Document> docs = new List<Document>();

                        using (Document doc = new Document(medium.FileName))
                        {

                            for (int i = 1; i <= doc.Pages.Count; i++)
                            {
                                // Rotated pages are rendered to a 900 DPI TIFF and rebuilt as a
                                // new page holding that image, so the per-page file contains an
                                // image page instead of the rotated original.
                                if (doc.Pages[i].Rotate != Rotation.None)
                                {
                                    var tmpFile = medium.FileName + "_" + i + ".tif";

                                    TiffDevice tiffDevice = new TiffDevice(new Resolution(900));
                                    tiffDevice.Process(doc, i, i, tmpFile);
                                    using (Document work = new Document())
                                    {
                                        using (var p = work.Pages.Add())
                                        {
                                            using (FileStream fs = new FileStream(tmpFile, FileMode.Open, FileAccess.Read))
                                            {
                                                // The whole TIFF is read into memory so that one
                                                // MemoryStream can feed both the Bitmap and the
                                                // Aspose image.
                                                byte[] bytes = new Byte[fs.Length];
                                                fs.Read(bytes, 0, Convert.ToInt32(fs.Length));

                                                using (MemoryStream ms = new MemoryStream(bytes))
                                                {
                                                    using (Bitmap b = new Bitmap(ms))
                                                    {
                                                        p.PageInfo.Margin.Bottom = 0;
                                                        p.PageInfo.Margin.Top = 0;
                                                        p.PageInfo.Margin.Left = 0;
                                                        p.PageInfo.Margin.Right = 0;

                                                        Aspose.Pdf.Image imagePdf = new Aspose.Pdf.Image();
                                                        // Pixels divided by DPI give inches; multiplying by
                                                        // 2.54 gives centimetres, and by 28.34 roughly
                                                        // points. For example, 7200 px at 900 DPI is 8 in,
                                                        // 20.32 cm, about 575.9 pt.
                                                        float widthCm = (b.Width / b.HorizontalResolution) * 2.54f;
                                                        float heightCm = (b.Height / b.VerticalResolution) * 2.54f;
                                                        widthCm *= 28.34f;
                                                        heightCm *= 28.34f;

                                                        var newW = 0d;
                                                        var newH = 0d;
                                                        // An image wider than it is tall gets an A2 page in
                                                        // landscape (sides swapped), otherwise in portrait;
                                                        // both the document and the page take that size.
                                                        if (widthCm > heightCm)
                                                        {
                                                            newH = Aspose.Pdf.PageSize.A2.Width;
                                                            newW = Aspose.Pdf.PageSize.A2.Height;
                                                        }
                                                        else
                                                        {
                                                            newH = Aspose.Pdf.PageSize.A2.Height;
                                                            newW = Aspose.Pdf.PageSize.A2.Width;
                                                        }
                                                        work.PageInfo.Height = newH;
                                                        work.PageInfo.Width = newW;
                                                        // The two clamps reduce the computed size to the
                                                        // page bounds while keeping the aspect ratio, height
                                                        // first and then width.
                                                        if (heightCm > newH)
                                                        {
                                                            widthCm = widthCm / heightCm * (float)newH;
                                                            heightCm = (float)newH;
                                                        }
                                                        if (widthCm > newW)
                                                        {
                                                            heightCm = heightCm / widthCm * (float)newW;
                                                            widthCm = (float)newW;
                                                        }
                                                        p.PageInfo.Width = newW;
                                                        p.PageInfo.Height = newH;
                                                        p.Paragraphs.Add(imagePdf);
                                                        // The stream is assigned after the image is added to
                                                        // the page, and the document is saved inside the
                                                        // using blocks, while ms is still open.
                                                        imagePdf.ImageStream = ms;
                                                        work.Save(medium.FileName + "_" + i + ".pdf");

                                                    }
                                                    ms.Close();
                                                }
                                            }
                                            File.Delete(tmpFile);
                                        }

                                        // The key is i - 1 because Aspose page numbers start at 1,
                                        // while zone PageIndex values start at 0.
                                        dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                                    }
                                }
                                else
                                {
                                    using (Document single = new Document())
                                    {
                                        // Unrotated pages are copied unchanged into a one-page
                                        // document.
                                        single.Pages.Add(doc.Pages[i]);
                                        single.Save(medium.FileName + "_" + i + ".pdf");
                                        dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                                    }
                                }
                            }
                        }

                        ParallelOptions po = new ParallelOptions { MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism };
                        // The loop enumerates a copy so that the original dict can receive the
                        // processed file paths while the iteration runs.
                        var dictClone = ObjectCopier.Clone(dict);
                        Parallel.ForEach(dictClone, po, kv =>
                        {
                            List<RemovalZone> pageZones = new List<RemovalZone>();
                            foreach (var z in (zones.Where(p => p.Line.PageIndex == kv.Key)))
                            {
                                // Each zone is cloned before its PageIndex is set to 0 (the only
                                // page of the split file), so the shared zones keep their real
                                // page numbers for the other pages.
                                var cln = ObjectCopier.Clone(z);
                                cln.Line.PageIndex = 0;
                                pageZones.Add(cln);
                            }

                            // Pages without zones keep their split file unchanged. A page with
                            // zones is processed by a recursive call, its entry becomes the _rz
                            // result, and the split file is deleted. The recursion passes isOrgPdf
                            // false and works on a single page, so only rotation could make it
                            // split again.
                            if (pageZones.Count > 0)
                            {
                                // The one-page medium copies the source medium's flags.
                                Medium newMedia = new Medium(kv.Value) { IsGenerated = medium.IsGenerated, IsZonesUpdated = medium.IsZonesUpdated, IsForceHighQualityValidationImages = medium.IsForceHighQualityValidationImages, IsForceStandardTextExtraction = medium.IsForceStandardTextExtraction, IsPreventPdfGeneration = medium.IsPreventPdfGeneration };
                                dict[kv.Key] = AnnotateZonesPdf(settings, pageZones, newMedia, false, isZoneSelectionPreview);
                                File.Delete(kv.Value);
                            }
                        });

                        try
                        {
                            // Merging starts from page 0's file and appends keys 1 to Count-1 in
                            // order, so the output keeps the original page order. Every page index
                            // up to Count-1 has an entry because each page was added above.
                            using (Document origPdf = new Document(dict[0]))
                            {
                                for (int i = 1; i < dict.Count; i++)
                                {
                                    progress?.Report(new ProgressMessage("Adding file: " + Path.GetFileName(dict[i]), processId, ProgressTypes.Activity_Document));
                                    Document merge = new Document(dict[i]);
                                    docs.Add(merge);
                                    origPdf.Pages.Add(merge.Pages);
                                }
                                origPdf.Save(newFile);

                            }
                        }
                        finally
                        {
                            // The appended documents are disposed only after the merged file is
                            // saved, and also when merging fails.
                            docs.ForEach(p => p.Dispose());
                        }
                        // Every intermediate file, whether a plain split page or a per-page _rz
                        // result, is deleted, leaving only newFile.
                        foreach (var kv in dict)
                        {
                            File.Delete(kv.Value);
                        }
                        return newFile;
                    }
                    else
                    {
                        using (Document pdf = new Document(medium.FileName))
                        {
                            foreach (var iPage in pages)
                            {
                                // Sizes come from the MediaBox in PDF points. iPage + 1 turns the
                                // 0-based zone index into Aspose's 1-based page number.
                                var width = pdf.Pages[iPage + 1].MediaBox.Width;
                                var height = pdf.Pages[iPage + 1].MediaBox.Height;
                                // Existing annotations are removed only from zoned pages; pages
                                // without zones keep theirs.
                                pdf.Pages[iPage + 1].Annotations.Clear();

                                if (pdf.Pages[iPage + 1].Rotate != Rotation.None)
                                {

                                    throw new Exception("Page rotation is not implemented");
                                }


                                foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                                {
                                    var line = zone.Line;

                                    // A zone whose four values are all at most 1 is read as
                                    // fractions of the page; any other zone is read as
                                    // percentages.
                                    bool isGenerated = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;

                                    var left = Math.Max(line.Left, 0);
                                    var top = Math.Max(line.Top, 0);
                                    var w = line.Width;
                                    var h = line.Height;
                                    // Width and height are cut at the page edge, then every value
                                    // becomes a fraction. For example, Left 10, Top 20, Width 30,
                                    // Height 5 (percent) on a 612 x 792 page gives w 0.3, h 0.05,
                                    // left 0.1 and top 0.2.
                                    if (isGenerated)
                                    {
                                        h = Math.Min(h, 1 - top);
                                        w = Math.Min(w, 1 - left);
                                    }
                                    else
                                    {
                                        h = (Math.Min(h, 100 - top)) / 100;
                                        w = (Math.Min(w, 100 - left)) / 100;
                                        left /= 100;
                                        top /= 100;
                                    }
                                    // PDF y grows upward from the bottom, so top is flipped. The
                                    // example gives llx 61.2, lly 594, urx 244.8 and ury 633.6.
                                    var llx = width * left;
                                    var lly = height * (1 - top - h);
                                    var urx = width * (left + w);
                                    var ury = height * (1 - top);

                                    // Blank text, including the single space used for a missing
                                    // description, produces no stamp.
                                    if (!string.IsNullOrWhiteSpace(line.Text))
                                    {
                                        txtZones.Add(new TextStampZone() { Text = line.Text, Llx = llx, Lly = lly, Ury = ury, Urx = urx, PageIndex = iPage + 1 });
                                    }

                                    // No outline is drawn for ZoneRemovalColors.None, which
                                    // GetAsposeColor would reject.
                                    if (settings.BorderColor != ZoneRemovalColors.None)
                                    {
                                        int adj = 0;
                                        // In MarkOnly the rectangle grows by 1 point on each side;
                                        // for the example zone that is 60.2, 593, 245.8, 634.6.
                                        if (settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnly)
                                        {
                                            adj = 1;
                                        }
                                        Aspose.Pdf.Annotations.SquareAnnotation squareAnnotation = new Aspose.Pdf.Annotations.SquareAnnotation(pdf.Pages[iPage + 1], new Aspose.Pdf.Rectangle(llx - adj, lly - adj, urx + adj, ury + adj))
                                        {
                                            Color = GetAsposeColor(settings.BorderColor),
                                            Opacity = 1,
                                            ZIndex = -1000
                                        };
                                        squareAnnotation.Border = new Aspose.Pdf.Annotations.Border(squareAnnotation) { Width = 1 };
                                        pdf.Pages[iPage + 1].Annotations.Add(squareAnnotation);
                                    }

                                }
                            }

                            int pageIndex = 0;
                            var font = Aspose.Pdf.Text.FontRepository.FindFont("Arial");
                            foreach (var page in pdf.Pages)
                            {
                                pageIndex++;

                                // Stamps are added after all annotations, with pages counted from
                                // 1 to match TextStampZone.PageIndex. They are added outside
                                // MarkOnly or when previewing; the single | evaluates both sides.
                                if (!(settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnly) | isZoneSelectionPreview)
                                {
                                    foreach (var zone in txtZones.Where(p => p.PageIndex == pageIndex).ToList())
                                    {
                                        var txt = new TextStamp(zone.Text);
                                        txt.Background = false;
                                        txt.Opacity = 1;
                                        // The stamp width is the smaller of the zone width minus 2
                                        // and 3 points per character, and the height is at most 4.
                                        // For example, an 8-character text in the example zone
                                        // gets width min(181.6, 24) = 24 and height min(37.6, 4) =
                                        // 4, placed at x 62.2 and y max(595, 626.6) = 626.6, near
                                        // the zone's top.
                                        txt.Width = Math.Min((zone.Urx - zone.Llx - 2), zone.Text.Length * 3);
                                        txt.Height = Math.Min((zone.Ury - zone.Lly - 2), 4);
                                        txt.Scale = false;
                                        txt.TreatYIndentAsBaseLine = false;
                                        txt.XIndent = zone.Llx + 1;
                                        txt.YIndent = Math.Max(zone.Lly + 1, (zone.Ury) - 5 - 2);

                                        var optSize = 5;

                                        // Scaling is switched on when Arial at size 5 is wider
                                        // than the stamp, or when the zone is under 6 points tall
                                        // (stamp height below 4). Below a stamp height of 2 the
                                        // width is also halved.
                                        if ((font.MeasureString(zone.Text, optSize) > txt.Width) || txt.Height < 4)
                                        {
                                            txt.Scale = true;
                                            {
                                                if (txt.Height < 2)
                                                {
                                                    txt.Width = txt.Width / 2;
                                                }
                                            }
                                        }
                                        // Stamps no taller than 1 point are skipped, so zones up
                                        // to 3 points tall get no text.
                                        if (txt.Height > 1)
                                        {
                                            txt.TextState.Font = Aspose.Pdf.Text.FontRepository.FindFont("Arial");

                                            txt.TextState.FontSize = optSize;
                                            if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnly)
                                            {
                                                txt.TextState.ForegroundColor = GetAsposeColor(settings.TextColor);
                                            }
                                            else if (isZoneSelectionPreview)
                                            {
                                                txt.TextState.BackgroundColor = GetAsposeColor(settings.BorderColor);
                                                txt.YIndent = txt.YIndent + 8;
                                                txt.XIndent = txt.XIndent - 3;
                                                txt.TextState.ForegroundColor = Aspose.Pdf.Color.White;
                                            }
                                            page.AddStamp(txt);
                                        }
                                    }
                                }
                                // Pages are disposed after processing only on the first attempt.
                                if (isFirstAttempt)
                                {
                                    page.Dispose();
                                }
                            }

                            pdf.Save(newFile);
                        }
                    }

                    return newFile;
                }
                catch (Exception ex)
                {
                    // Reports the attempt number, then loops back to redo everything with the same
                    // _rz path. The fourth failure is rethrown.
                    isFirstAttempt = false;
                    progress?.Report(new ProgressMessage($"Attempt {attempts + 1} failed to process doc '{(medium.FileName)}' : {ex.Message} {ex.StackTrace}", processId, ProgressTypes.Warning));
                    attempts++;
                    if (attempts > 3)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a settings colour to an Aspose colour; Grey is RGB 191, 191, 191. Any other value,
        /// None included, throws, so callers check for None before calling.
        /// </summary>
        private Aspose.Pdf.Color GetAsposeColor(ZoneRemovalColors color)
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
                    throw new Exception("Unhandled zone removal color: " + color.ToString());
            }
        }

        /// <summary>
        /// Writes &lt;name&gt;_rz.pdf with the zones removed by redaction annotations, which are
        /// applied and flattened, then stamps any replacement text inside each zone. On pages with
        /// a text layer, a zone that avoids all images is redacted only in a thin middle band and
        /// then covered by a filled square. Text fragments displaced by the redaction are moved
        /// back toward their earlier positions. Splitting, merging and retrying work as in
        /// AnnotateZonesPdf, with EraseZonesPdf as the recursive call.
        /// </summary>
        private string EraseZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, bool isOrgPdf)
        {
            string newFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rz.pdf");

            bool isFirstAttempt = true;
            int attempts = 0;

            while (true)
            {
                try
                {
                    var pages = zones.Select(p => p.Line.PageIndex).Distinct();
                    List<TextStampZone> txtZones = new List<TextStampZone>();
                    // Holds zones that are covered by drawn squares instead of a full-size
                    // redaction: shrunk zones, plus every zone in MarkOnly.
                    List<TextStampZone> corTxtZones = new List<TextStampZone>();
                    int pagesWithManyZones = 0;
                    foreach (var p in pages)
                    {
                        if (zones.Count(q => q.Line.PageIndex == p) > 15)
                        {
                            pagesWithManyZones++;
                        }
                    }
                    bool isRotatedPage = false;
                    using (Document doc = new Document(medium.FileName))
                    {
                        foreach (var page in doc.Pages)
                        {
                            if (page.Rotate != Rotation.None)
                            {
                                isRotatedPage = true;
                                break;
                            }
                        }
                    }
                    if ((isRotatedPage || pagesWithManyZones > 20 || pages.Count() > 4 && zones.Count > 50) || isOrgPdf)
                    {
                        Dictionary<int, string> dict = new Dictionary<int, string>();
                        List<Document> docs = new List<Document>();

                        using (Document doc = new Document(medium.FileName))
                        {

                            for (int i = 1; i <= doc.Pages.Count; i++)
                            {
                                if (doc.Pages[i].Rotate != Rotation.None)
                                {
                                    var tmpFile = medium.FileName + "_" + i + ".tif";

                                    TiffDevice tiffDevice = new TiffDevice(new Resolution(900));
                                    tiffDevice.Process(doc, i, i, tmpFile);
                                    using (Document work = new Document())
                                    {
                                        using (var p = work.Pages.Add())
                                        {
                                            using (FileStream fs = new FileStream(tmpFile, FileMode.Open, FileAccess.Read))
                                            {
                                                byte[] bytes = new Byte[fs.Length];
                                                fs.Read(bytes, 0, Convert.ToInt32(fs.Length));

                                                using (MemoryStream ms = new MemoryStream(bytes))
                                                {
                                                    using (Bitmap b = new Bitmap(ms))
                                                    {
                                                        p.PageInfo.Margin.Bottom = 0;
                                                        p.PageInfo.Margin.Top = 0;
                                                        p.PageInfo.Margin.Left = 0;
                                                        p.PageInfo.Margin.Right = 0;

                                                        Aspose.Pdf.Image imagePdf = new Aspose.Pdf.Image();
                                                        float widthCm = (b.Width / b.HorizontalResolution) * 2.54f;
                                                        float heightCm = (b.Height / b.VerticalResolution) * 2.54f;
                                                        widthCm *= 28.34f;
                                                        heightCm *= 28.34f;

                                                        var newW = 0d;
                                                        var newH = 0d;
                                                        if (widthCm > heightCm)
                                                        {
                                                            newH = Aspose.Pdf.PageSize.A2.Width;
                                                            newW = Aspose.Pdf.PageSize.A2.Height;
                                                        }
                                                        else
                                                        {
                                                            newH = Aspose.Pdf.PageSize.A2.Height;
                                                            newW = Aspose.Pdf.PageSize.A2.Width;
                                                        }
                                                        work.PageInfo.Height = newH;
                                                        work.PageInfo.Width = newW;
                                                        if (heightCm > newH)
                                                        {
                                                            widthCm = widthCm / heightCm * (float)newH;
                                                            heightCm = (float)newH;
                                                        }
                                                        if (widthCm > newW)
                                                        {
                                                            heightCm = heightCm / widthCm * (float)newW;
                                                            widthCm = (float)newW;
                                                        }
                                                        p.PageInfo.Width = newW;
                                                        p.PageInfo.Height = newH;
                                                        p.Paragraphs.Add(imagePdf);
                                                        imagePdf.ImageStream = ms;
                                                        work.Save(medium.FileName + "_" + i + ".pdf");

                                                    }
                                                    ms.Close();
                                                }
                                            }
                                            File.Delete(tmpFile);
                                        }

                                        dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                                    }
                                }
                                else
                                {
                                    using (Document single = new Document())
                                    {
                                        single.Pages.Add(doc.Pages[i]);
                                        single.Save(medium.FileName + "_" + i + ".pdf");
                                        dict.Add(i - 1, medium.FileName + "_" + i + ".pdf");
                                    }
                                }
                            }
                        }

                        ParallelOptions po = new ParallelOptions { MaxDegreeOfParallelism = settings.MaxDegreeOfParallelism <= 0 ? -1 : settings.MaxDegreeOfParallelism };
                        var dictClone = ObjectCopier.Clone(dict);
                        Parallel.ForEach(dictClone, po, kv =>
                        {
                            List<RemovalZone> pageZones = new List<RemovalZone>();
                            foreach (var z in (zones.Where(p => p.Line.PageIndex == kv.Key)))
                            {
                                var cln = ObjectCopier.Clone(z);
                                cln.Line.PageIndex = 0;
                                pageZones.Add(cln);
                            }

                            if (pageZones.Count > 0)
                            {
                                Medium newMedia = new Medium(kv.Value) { IsGenerated = medium.IsGenerated, IsZonesUpdated = medium.IsZonesUpdated, IsForceHighQualityValidationImages = medium.IsForceHighQualityValidationImages, IsForceStandardTextExtraction = medium.IsForceStandardTextExtraction, IsPreventPdfGeneration = medium.IsPreventPdfGeneration };
                                // Recursive call for a single page, with isOrgPdf false.
                                dict[kv.Key] = EraseZonesPdf(settings, pageZones, newMedia, false);
                                File.Delete(kv.Value);
                            }
                        });

                        try
                        {
                            using (Document origPdf = new Document(dict[0]))
                            {
                                for (int i = 1; i < dict.Count; i++)
                                {
                                    progress.Report(new ProgressMessage("Adding file: " + Path.GetFileName(dict[i]), processId, ProgressTypes.Activity_Document));
                                    Document merge = new Document(dict[i]);
                                    docs.Add(merge);
                                    origPdf.Pages.Add(merge.Pages);
                                }
                                progress.Report(new ProgressMessage("Saving merged file", processId, ProgressTypes.Activity_Document));
                                origPdf.Save(newFile);

                            }
                        }
                        finally
                        {
                            docs.ForEach(p => p.Dispose());
                        }
                        foreach (var kv in dict)
                        {
                            File.Delete(kv.Value);
                        }
                        return newFile;
                    }
                    // Both absorbers are created on first use and then reused across pages through
                    // the ref parameters.
                    TextFragmentAbsorber? textAbsorber = null;
                    ImagePlacementAbsorber? imageAbsorber = null;
                    using (Document pdf = new Document(medium.FileName))
                    {
                        foreach (var iPage in pages)
                        {
                            var width = pdf.Pages[iPage + 1].MediaBox.Width;
                            var height = pdf.Pages[iPage + 1].MediaBox.Height;
                            pdf.Pages[iPage + 1].Annotations.Clear();

                            if (pdf.Pages[iPage + 1].Rotate != Rotation.None)
                            {

                                throw new Exception("Page rotation is not implemented");
                            }

                            List<Aspose.Pdf.Rectangle> imageRegions = new List<Aspose.Pdf.Rectangle>();

                            // In MarkOnly the && skips the absorber visit altogether. A page with
                            // at most one non-whitespace fragment counts as having no text.
                            bool pageHasText = !(settings.ZoneRemovalMode == ZoneRemovalModes.MarkOnly) && HasPageText(ref textAbsorber, pdf.Pages[iPage + 1]);
                            // Image placements are needed only for non-generated media with a text
                            // layer, the one case where overlap with an image decides between
                            // shrinking and full redaction.
                            if (!medium.IsGenerated && settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnly)
                            {
                                if (pageHasText)
                                {
                                    progress.Report(new ProgressMessage($"Page {(Path.GetFileName(medium.FileName))} - {iPage} has a text layer", processId, ProgressTypes.Activity_Document));
                                    imageRegions = GetPageImageRegions(ref imageAbsorber, pdf.Pages[iPage + 1]);
                                }
                            }

                            foreach (var zone in zones.Where(p => p.Line.PageIndex == iPage))
                            {
                                var line = zone.Line;

                                bool isGenerated = line.Left <= 1 && line.Top <= 1 && line.Width <= 1 && line.Height <= 1;

                                var left = Math.Max(line.Left, 0);
                                var top = Math.Max(line.Top, 0);
                                var w = line.Width;
                                var h = line.Height;
                                if (isGenerated)
                                {
                                    h = Math.Min(h, 1 - top);
                                    w = Math.Min(w, 1 - left);
                                }
                                else
                                {
                                    h = (Math.Min(h, 100 - top)) / 100;
                                    w = (Math.Min(w, 100 - left)) / 100;
                                    left /= 100;
                                    top /= 100;
                                }
                                var llx = width * left;
                                var lly = height * (1 - top - h);
                                var urx = width * (left + w);
                                var ury = height * (1 - top);

                                if (!string.IsNullOrWhiteSpace(line.Text))
                                {
                                    txtZones.Add(new TextStampZone() { Text = line.Text, Llx = llx, Lly = lly, Ury = ury, Urx = urx, PageIndex = iPage + 1 });
                                }

                                if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnly)
                                {
                                    var sqRect = new Aspose.Pdf.Rectangle(llx, lly, urx, ury);

                                    // redactWord turns true when the zone touches any image
                                    // placement; the explicit edge test also counts shared edges.
                                    // Such zones keep their full size.
                                    bool redactWord = false;
                                    if (!medium.IsGenerated & pageHasText && !zone.IsPreventZoneShrinking)
                                    {
                                        foreach (var imageRegion in imageRegions)
                                        {
                                            if (sqRect.IsIntersect(imageRegion) || (sqRect.LLX <= imageRegion.URX && sqRect.URX >= imageRegion.LLX && sqRect.URY >= imageRegion.LLY && sqRect.LLY <= imageRegion.URY))
                                            {
                                                redactWord = true;
                                                break;
                                            }
                                        }
                                    }

                                    // Shrinking applies on generated media, or on text pages where
                                    // the zone misses every image, unless the alternative set
                                    // IsPreventZoneShrinking.
                                    if (medium.IsGenerated || (pageHasText && !redactWord))
                                    {
                                        if (!zone.IsPreventZoneShrinking)
                                        {
                                            // Margins derive from the zone height: a third off the
                                            // top and the bottom, 5.5% of it at the left, and 12%
                                            // at the right. For the example zone (height 39.6)
                                            // sqRect becomes 63.378, 607.2, 240.048, 620.4. The
                                            // full zone goes into corTxtZones so that it is still
                                            // covered later.
                                            var adjH = ((ury - lly) / 3);
                                            var adjW = ((ury - lly)) * 0.055;
                                            var adjX = ((ury - lly)) * 0.12;

                                            sqRect = new Aspose.Pdf.Rectangle(llx + adjW, lly + adjH, urx - adjX, ury - adjH);

                                            corTxtZones.Add(new TextStampZone() { Llx = llx, Lly = lly, Ury = ury, Urx = urx, PageIndex = iPage + 1 });
                                        }
                                    }

                                    // The redaction fills with FillColor. The border uses
                                    // BorderColor, or FillColor when the border is None, because
                                    // GetAsposeColor rejects None.
                                    RedactionAnnotation ra = new RedactionAnnotation(pdf.Pages[iPage + 1], sqRect)
                                    {
                                        FillColor = GetAsposeColor(settings.FillColor),
                                    };

                                    ra.BorderColor = settings.BorderColor != ZoneRemovalColors.None ? GetAsposeColor(settings.BorderColor) : GetAsposeColor(settings.FillColor);
                                    ra.Color = GetAsposeColor(settings.TextColor);
                                    ra.TextAlignment = HorizontalAlignment.Left;
                                    pdf.Pages[iPage + 1].Annotations.Add(ra);
                                }
                                else
                                {
                                    // MarkOnly zones are only outlined later, with no redaction.
                                    corTxtZones.Add(new TextStampZone() { Llx = llx, Lly = lly, Ury = ury, Urx = urx, PageIndex = iPage + 1 });
                                }
                            }
                        }
                        // pageIndex counts from 1 to match TextStampZone.PageIndex. hasDevanagari
                        // records whether any checked fragment used the AdobeDevanagariRegular
                        // font, which triggers a PDF/A-3u conversion before saving.
                        int pageIndex = 0;

                        var font = FontRepository.FindFont("Arial");

                        bool hasDevanagari = false;
                        foreach (var page in pdf.Pages)
                        {
                            // Taken at the start of the page, before its redactions are applied,
                            // so it can be compared with the fragments found afterwards.
                            var fragmentsBeforeRedaction = textAbsorber?.TextFragments;
                            pageIndex++;

                            var font2 = FontRepository.FindFont("Arial");

                            if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnly)
                            {
                                // Iterates from the last annotation down to the first. The
                                // Math.Min clamp keeps i inside the collection if the collection
                                // becomes shorter during the loop.
                                for (int i = page.Annotations.Count; i >= 1; i--)
                                {
                                    i = Math.Min(i, page.Annotations.Count);
                                    if (page.Annotations[i] is RedactionAnnotation r)
                                    {
                                        r.Redact();
                                        // A separate border square is added only when corTxtZones
                                        // is empty for the whole document, the fill and border
                                        // colours differ, and the border is not None. Otherwise
                                        // borders come from the corTxtZones squares below.
                                        if (!corTxtZones.Any() && settings.FillColor != settings.BorderColor && settings.BorderColor != ZoneRemovalColors.None)
                                        {
                                            var squareAnnotation = new Aspose.Pdf.Annotations.SquareAnnotation(page, r.Rect)
                                            {
                                                Color = GetAsposeColor(settings.BorderColor),
                                                Opacity = 0
                                            };

                                            squareAnnotation.Border = new Aspose.Pdf.Annotations.Border(squareAnnotation) { Width = 1 };
                                            page.Annotations.Add(squareAnnotation);
                                        }
                                    }
                                }

                                // After redaction the page text is extracted again. Each fragment
                                // is matched to the earlier list by integer-truncated X and Y,
                                // page and text, and an exact match just consumes the earlier
                                // entry.
                                if (textAbsorber != null)
                                {
                                    textAbsorber.Reset();
                                    textAbsorber.Visit(page);


                                    for (int i = 1; i <= textAbsorber.TextFragments.Count; i++)
                                    {
                                        var fr = textAbsorber.TextFragments[i];
                                        var match = fragmentsBeforeRedaction.FirstOrDefault(p => (int)p.Position.YIndent == (int)fr.Position.YIndent && (int)p.Position.XIndent == (int)fr.Position.XIndent && p.Page == fr.Page && p.Text.Equals(fr.Text));
                                        if (match == null)
                                        {
                                            // Without an exact match, earlier fragments on the
                                            // same line with the same text are tried. A gap of 0
                                            // counts as found. A gap of 1 to 6 counts as found and
                                            // consumes the earlier entry, and a gap of 2 or 3 also
                                            // moves the fragment back. For example, an earlier X
                                            // of 100 with a new X of 103 restores 100, while 105
                                            // is only accepted.
                                            var sameLineFragments = fragmentsBeforeRedaction.ToList().Where(p => (int)p.Position.YIndent == (int)fr.Position.YIndent && p.Text.Equals(fr.Text) && p.Page == fr.Page);
                                            bool foundOne = false;
                                            foreach (var existing in sameLineFragments)
                                            {

                                                var diff = Math.Abs((int)existing.Position.XIndent - (int)fr.Position.XIndent);
                                                if (diff == 0)
                                                {
                                                    foundOne = true;
                                                }
                                                if (diff > 0 && diff < 7)
                                                {
                                                    if (diff > 1 && diff < 4)
                                                    {
                                                        fr.Position = existing.Position;
                                                    }

                                                    fragmentsBeforeRedaction.Remove(existing);

                                                    foundOne = true;
                                                    break;
                                                }
                                            }
                                            // Failing that, the first earlier fragment to the
                                            // right on the same line with the same text supplies
                                            // the position.
                                            if (!foundOne)
                                            {
                                                var fragmentToTheRight = fragmentsBeforeRedaction.FirstOrDefault(p => (int)p.Position.YIndent == (int)fr.Position.YIndent && (int)p.Position.XIndent > (int)fr.Position.XIndent && p.Page == fr.Page && p.Text.Equals(fr.Text));
                                                if (fragmentToTheRight != null && (int)fragmentToTheRight.Position.XIndent > (int)fr.Position.XIndent)
                                                {
                                                    fr.Position = fragmentToTheRight.Position;
                                                    foundOne = true;
                                                }
                                            }

                                            // For a matched fragment, the other fragments on its
                                            // line that contain the letter f at a different X get
                                            // a font check. A font name other than the current one
                                            // is looked up, AdobeDevanagariRegular sets
                                            // hasDevanagari, and a failed lookup is reported. For
                                            // AdobeDevanagariRegular the fragment then switches to
                                            // TimesNewRoman, one point smaller.
                                            if (foundOne)
                                            {
                                                foreach (var fr2 in textAbsorber.TextFragments.Where(p => p.Text.Contains("f") && (int)p.Position.YIndent == (int)fr.Position.YIndent && p.Page == fr.Page && !((int)p.Position.XIndent == (int)fr.Position.XIndent)).ToList())
                                                {
                                                    bool textAdded = false;
                                                    try
                                                    {
                                                        if (font2 != null && font2.FontName != fr2.TextState.Font.FontName)
                                                        {
                                                            font2 = FontRepository.FindFont(fr2.TextState.Font.FontName);
                                                        }
                                                        // textAdded means a font object is available for the
                                                        // fragment's font name; a lookup that throws leaves
                                                        // it false.
                                                        textAdded = font2 != null;
                                                        if (fr2.TextState.Font.FontName == "AdobeDevanagariRegular")
                                                        {
                                                            hasDevanagari = true;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ;
                                                    }
                                                    if (!textAdded)
                                                    {
                                                        progress.Report(new ProgressMessage($"Font '{fr2.TextState.Font.FontName}' not found for '{fr2.Text}'", processId, ProgressTypes.Error));
                                                        try
                                                        {
                                                            if (fr2.TextState.Font.FontName == "AdobeDevanagariRegular")
                                                            {
                                                                fr2.TextState.Font = FontRepository.FindFont("TimesNewRoman");
                                                                fr2.TextState.FontSize = fr2.TextState.FontSize - 1;
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            progress.Report(new ProgressMessage($"Failed to subsitute the missing font with TimesNewRoman", processId, ProgressTypes.Error));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            fragmentsBeforeRedaction.Remove(match);
                                        }
                                    }
                                }
                            }
                            // Each recorded zone on this page is covered by a square filled with
                            // FillColor, 1 point larger on every side than the unshrunk zone. A
                            // transparent border square is added on top when the border differs
                            // from the fill and is not None. In MarkOnly only an outline is drawn,
                            // 2 points wider on each side, 1 lower and 2 higher.
                            foreach (var zone in corTxtZones.Where(p => p.PageIndex == pageIndex))
                            {
                                if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnly)
                                {
                                    var sqAnn = new Aspose.Pdf.Annotations.SquareAnnotation(page, new Aspose.Pdf.Rectangle(zone.Llx - 1, zone.Lly - 1, zone.Urx + 1, zone.Ury + 1))
                                    {
                                        Color = GetAsposeColor(settings.FillColor),
                                        InteriorColor = GetAsposeColor(settings.FillColor)
                                    };
                                    sqAnn.Border = new Aspose.Pdf.Annotations.Border(sqAnn) { Width = 1 };
                                    page.Annotations.Add(sqAnn);

                                    if (settings.FillColor != settings.BorderColor && settings.BorderColor != ZoneRemovalColors.None)
                                    {
                                        var sqAnn2 = new Aspose.Pdf.Annotations.SquareAnnotation(page, new Aspose.Pdf.Rectangle(zone.Llx - 1, zone.Lly - 1, zone.Urx + 1, zone.Ury + 1))
                                        {
                                            Color = GetAsposeColor(settings.BorderColor),
                                            Opacity = 0,
                                        };
                                        sqAnn2.Border = new Aspose.Pdf.Annotations.Border(sqAnn2) { Width = 1 };
                                        page.Annotations.Add(sqAnn2);
                                    }
                                }
                                else
                                {
                                    var sqAnn = new Aspose.Pdf.Annotations.SquareAnnotation(page, new Aspose.Pdf.Rectangle(zone.Llx - 2, zone.Lly - 1, zone.Urx + 2, zone.Ury + 2))
                                    {
                                        Color = GetAsposeColor(settings.BorderColor),
                                        Opacity = 0
                                    };
                                    sqAnn.Border = new Aspose.Pdf.Annotations.Border(sqAnn) { Width = 1 };
                                    page.Annotations.Add(sqAnn);
                                }
                            }

                            // Flattening comes after the redactions and squares are added and
                            // before the stamps, so the squares become page content and the text
                            // lands on top of them.
                            page.Flatten();

                            // Uses the same stamp sizing as AnnotateZonesPdf, always in TextColor;
                            // nothing is stamped in MarkOnly.
                            if (settings.ZoneRemovalMode != ZoneRemovalModes.MarkOnly)
                            {
                                foreach (var zone in txtZones.Where(p => p.PageIndex == pageIndex))
                                {

                                    var txt = new TextStamp(zone.Text);
                                    txt.Background = false;
                                    txt.Opacity = 1;
                                    txt.Width = Math.Min((zone.Urx - zone.Llx - 2), zone.Text.Length * 3);
                                    txt.Height = Math.Min((zone.Ury - zone.Lly - 2), 4);
                                    txt.Scale = false;
                                    txt.TreatYIndentAsBaseLine = false;
                                    txt.XIndent = zone.Llx + 1;
                                    txt.YIndent = Math.Max(zone.Lly + 1, (zone.Ury) - 5 - 2);

                                    var optSize = 5;

                                    {
                                        if ((font.MeasureString(zone.Text, optSize) > txt.Width) || txt.Height < 4)
                                        {
                                            txt.Scale = true;
                                            {
                                                if (txt.Height < 2)
                                                {
                                                    txt.Width = txt.Width / 2;
                                                }
                                            }
                                        }

                                    }
                                    if (txt.Height > 1)
                                    {
                                        txt.TextState.Font = FontRepository.FindFont("Arial");

                                        txt.TextState.FontSize = optSize;
                                        txt.TextState.ForegroundColor = GetAsposeColor(settings.TextColor);
                                        page.AddStamp(txt);
                                    }
                                }
                            }

                            if (isFirstAttempt)
                            {
                                page.Dispose();
                            }
                        }

                        // Tries converting to PDF/A-3u with a log written beside the input. If the
                        // conversion reports failure or throws, the document is converted back to
                        // its previous format, pf, with another log.
                        if (hasDevanagari)
                        {

                            var pf = pdf.PdfFormat;
                            try
                            {
                                if (!pdf.Convert(medium.FileName + "_log1.xml", PdfFormat.PDF_A_3U, ConvertErrorAction.Delete))
                                {
                                    pdf.Convert(medium.FileName + "_log2.xml", pf, ConvertErrorAction.Delete);
                                }
                            }
                            catch (Exception ex)
                            {
                                progress.Report(new ProgressMessage($"Failed to save '{medium.FileName}' as PDF/A-3u", processId, ProgressTypes.Error));
                                pdf.Convert(medium.FileName + "_log3.xml", pf, ConvertErrorAction.Delete);
                            }
                        }

                        pdf.Save(newFile);
                    }

                    return newFile;
                }
                catch (Exception ex)
                {
                    isFirstAttempt = false;
                    progress.Report(new ProgressMessage($"Attempt {attempts + 1} failed to process doc '{(medium.FileName)}' : {ex.Message} {ex.StackTrace}", processId, ProgressTypes.Warning));
                    attempts++;
                    if (attempts > 3)
                    {
                        throw;
                    }
                }
            }

        }

        /// <summary>
        /// Reports whether a page has more than one non-whitespace text run. The absorber is
        /// created on the first call, searching by regular expression for [\S]+, and reset on later
        /// calls. It therefore carries the fragments of the page most recently checked into
        /// EraseZonesPdf's fragment comparison.
        /// </summary>
        public bool HasPageText(ref TextFragmentAbsorber? absorber, Aspose.Pdf.Page page)
        {
            if (absorber == null)
            {
                TextSearchOptions tx = new TextSearchOptions(true);
                absorber = new TextFragmentAbsorber("[\\S]+", tx);
            }
            else
            {
                absorber.Reset();
            }
            page.Accept(absorber);

            // Uses Count > 1, so a page with exactly one fragment is treated like a page without
            // text.
            return absorber.TextFragments.Count > 1;
        }

        /// <summary>
        /// Collects the rectangles of the image placements found on the page, creating the absorber
        /// on first use; EraseZonesPdf tests zones against these rectangles for overlap.
        /// </summary>
        public List<Aspose.Pdf.Rectangle> GetPageImageRegions(ref ImagePlacementAbsorber? abs, Aspose.Pdf.Page page)
        {
            List<Aspose.Pdf.Rectangle> res = new List<Aspose.Pdf.Rectangle>();

            if (abs == null)
            {
                abs = new ImagePlacementAbsorber();
            }

            page.Accept(abs);
            foreach (ImagePlacement imagePlacement in abs.ImagePlacements)
            {
                res.Add(imagePlacement.Rectangle);
            }

            return res;
        }

        /// <summary>
        /// Zone rectangle in PDF points with a 1-based page number and optional stamp text; entries
        /// recorded for shrunk or outlined zones have no Text.
        /// </summary>
        [Serializable]
        internal class TextStampZone
        {
            internal int PageIndex { get; set; }
            internal double Llx { get; set; }
            internal double Lly { get; set; }
            internal double Urx { get; set; }
            internal double Ury { get; set; }
            internal string Text { get; set; }
        }

        /// <summary>
        /// Pairs a cloned OCR line with its shrink flag; instances are copied with
        /// ObjectCopier.Clone when pages are split.
        /// </summary>
        [Serializable]
        internal class RemovalZone
        {
            internal OcrLine Line { get; set; }
            internal bool IsPreventZoneShrinking { get; set; }
        }
        /// <summary>
        /// Draws each zone onto its frame of a possibly multi-frame image and writes all frames to
        /// &lt;name&gt;_rz&lt;ext&gt;, returning that path. Frames are read one at a time, written
        /// to temporary files, gathered into a collection, saved together, and the temporary files
        /// are deleted. Rectangles use a 3-pixel stroke in BorderColor with a FillColor fill, and
        /// the colours reach ImageMagick by their enum names.
        /// </summary>
        public string EraseZonesImage(ZoneRemovalSettings settings, List<OcrLine> zones, string fileName)
        {
            string newFile = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_rz" + Path.GetExtension(fileName));
            var pages = zones.Select(p => p.PageIndex).Distinct();
            // The number of frames in the file sets the loop count; frames without zones are
            // rewritten unchanged.
            var cnt = ImageMagick.MagickImageInfo.ReadCollection(fileName).Count();

            List<string> fileNames = new List<string> ();
            for (int i = 0; i < cnt; i++)
            {
                // FrameIndex selects frame i, and FrameCount 1 reads only that frame.
                MagickReadSettings rs = new MagickReadSettings()
                {
                    FrameIndex = (uint)Math.Max(0, i),
                    FrameCount = 1,
                };
                using (MagickImage image = new MagickImage(fileName, rs))
                {
                    foreach (var z in zones.Where(p => p.PageIndex == (i)))
                    {
                        var left = z.Left;
                        var top = z.Top;
                        var w = z.Width;
                        var h = z.Height;

                        DrawableStrokeColor col = new DrawableStrokeColor(new MagickColor(settings.BorderColor.ToString()));
                        DrawableStrokeWidth strokeWidth = new DrawableStrokeWidth(3);
                        DrawableFillColor fillColor = new DrawableFillColor(new MagickColor(settings.FillColor.ToString()));
                        DrawableRectangle? rect = null;
                        // Zones with width and height below 1 are fractions; all others are
                        // percentages. For example, Left 10, Top 20, Width 30, Height 5 on a 1000
                        // x 1400 frame gives 100, 280, 400, 350.
                        if (z.Width < 1 && z.Height < 1)
                        {
                            rect = new DrawableRectangle((int)(image.Width * left), (int)(image.Height * top), (int)(image.Width * (left + w)), (int)(image.Height * (top + h)));
                        } else
                        {
                            rect = new DrawableRectangle((int)(image.Width * left / 100), (int)(image.Height * top / 100), (int)(image.Width * (left + w) / 100), (int)(image.Height * (top + h) / 100));
                        }
                        image.Draw(col, strokeWidth, fillColor, rect);

                    }
                    // Each frame goes to <fileName>_<i><ext>, and fileNames keeps them in frame
                    // order for recombining.
                    image.Write(fileName + "_" + i + Path.GetExtension(fileName));
                    fileNames.Add(fileName + "_" + i + Path.GetExtension(fileName));
                }
            }
            using (var files = new MagickImageCollection())
            {
                foreach (var file in fileNames)
                {
                    files.Add(new MagickImage(file));
                }
                files.Write(newFile);
                foreach (var file in files)
                {
                    file.Dispose();
                }
            }

            foreach (var file in fileNames)
            {
                File.Delete(file);
            }

            return newFile;
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
