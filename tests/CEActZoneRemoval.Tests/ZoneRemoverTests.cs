using CEActZoneRemoval.Settings;
using CECommon.Structures;
using ImageMagick;
using Xunit;
using static CEActZoneRemoval.Tests.TestDocuments;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace CEActZoneRemoval.Tests;

public class ZoneRemoverTests
{
    private static readonly double[] Red = { 1, 0, 0 };
    private readonly string dir = NewFolder();

    [Fact]
    public void MarkOnly_MarksTheZonesInTheBorderColourAndRemovesTheirWords()
    {
        var pdf = MakePdf(Path.Combine(dir, "invoice.pdf"), 0, "Invoice 12345 Total 99");
        var doc = Doc(pdf, Field("InvoiceNumber", Zone(pdf, 0, "12345")));

        Run(Profile(ZoneRemovalModes.MarkOnly, new ZoneRemovalField { Name = "InvoiceNumber", IsRemoveZones = true }), doc);

        Assert.Equal(Path.Combine(dir, "invoice_rz.pdf"), doc.Media[0].FileName);
        var square = Assert.Single(Squares(doc.Media[0].FileName));
        Assert.Equal(Red, square.Color);
        Assert.True(Encloses(square.Rect, FindWord(pdf, 0, "12345").BoundingBox));
        Assert.Equal(new[] { "Invoice", "Total", "99" }, OcrWords(doc));
    }

    [Fact]
    public void Erase_RedactsTheZonesTextAndStampsTheReplacement()
    {
        var pdf = MakePdf(Path.Combine(dir, "invoice.pdf"), 0, "Invoice 12345 Total 99");
        var doc = Doc(pdf, Field("InvoiceNumber", Zone(pdf, 0, "12345")), Field("wl_Total", Zone(pdf, 0, "99")));

        Run(Profile(ZoneRemovalModes.Erase, new ZoneRemovalField { Name = "InvoiceNumber", IsRemoveZones = true, TextValue = "gone" }), doc);

        // TextValue goes through the host's ConvertText; a field without one gets its DescriptionValue.
        var words = PageWords(doc.Media[0].FileName, 0);
        Assert.DoesNotContain("12345", words);
        Assert.DoesNotContain("99", words);
        Assert.Contains("GONE", words);
        Assert.Contains("wl_Total-desc", words);
        Assert.Contains("Invoice", words);
        Assert.Contains("Total", words);
    }

    [Fact]
    public void Preview_MarksTheAlternativesOfAllLevelsWithLabels()
    {
        var pdf = MakePdf(Path.Combine(dir, "invoice.pdf"), 0, "Invoice 12345 Total 99");
        var doc = Doc(pdf, Field("InvoiceNumber", Zone(pdf, 0, "12345")), Field("Total", Zone(pdf, 0, "99")));

        var result = new ZoneRemover(null, 1, CancellationToken.None).GeneratePreviews(doc, 2);

        Assert.Equal(Path.Combine(dir, "invoice_rz.pdf"), result);
        var squares = Squares(result);
        Assert.Equal(2, squares.Count);
        Assert.All(squares, p => Assert.Equal(new[] { 1, 165 / 255d, 0 }, p.Color, new ToleranceComparer()));
        var words = PageWords(result, 0);
        Assert.Contains("InvoiceNumber-desc", words);
        Assert.Contains("Total-desc", words);
        Assert.Equal(pdf, doc.Media[0].FileName);
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 2)]
    [InlineData(2, 3)]
    public void Preview_TakesTheAlternativesAtOrAboveTheLevelsConfidence(int level, int expected)
    {
        var pdf = MakePdf(Path.Combine(dir, "invoice.pdf"), 0, "Invoice 12345 Total 99");
        var field = Field("Any", Zone(pdf, 0, "Invoice"), Zone(pdf, 0, "12345"), Zone(pdf, 0, "99"));
        field.Alternatives[1].Confidence = 60;
        field.Alternatives[2].Confidence = 10;

        var result = new ZoneRemover(null, 1, CancellationToken.None).GeneratePreviews(Doc(pdf, field), level);

        Assert.Equal(expected, Squares(result).Count);
    }

    [Fact]
    public void EraseZonesImage_FillsEachZoneOnItsFrameAndKeepsTheFrames()
    {
        var file = Path.Combine(dir, "scan.tif");
        using (var frames = new MagickImageCollection())
        {
            frames.Add(new MagickImage(MagickColors.White, 100, 100));
            frames.Add(new MagickImage(MagickColors.White, 100, 100));
            frames.Write(file);
        }
        var zones = new List<OcrLine>
        {
            new OcrLine { PageIndex = 1, Left = 0.2, Top = 0.2, Width = 0.4, Height = 0.4 },
            new OcrLine { PageIndex = 0, Left = 60, Top = 60, Width = 30, Height = 30 }
        };

        var result = new ZoneRemover(null, 1, CancellationToken.None).EraseZonesImage(Profile(ZoneRemovalModes.Erase), zones, file);

        Assert.Equal(Path.Combine(dir, "scan_rz.tif"), result);
        using var images = new MagickImageCollection(result);
        Assert.Equal(2, images.Count);
        Assert.Equal(MagickColors.Black, images[1].GetPixels().GetPixel(40, 40).ToColor());
        Assert.Equal(MagickColors.White, images[1].GetPixels().GetPixel(70, 70).ToColor());
        Assert.Equal(MagickColors.Black, images[0].GetPixels().GetPixel(75, 75).ToColor());
        Assert.Equal(MagickColors.White, images[0].GetPixels().GetPixel(40, 40).ToColor());
    }

    [Fact]
    public void Execute_TakesSettingsFieldsWhateverTheirCaseAndWlFieldsAndClearsOnlyIsClearFields()
    {
        var pdf = MakePdf(Path.Combine(dir, "invoice.pdf"), 0, "Invoice 12345 Total 99");
        var doc = Doc(pdf, Field("invoicenumber", Zone(pdf, 0, "12345")), Field("WL_Total", Zone(pdf, 0, "99")),
            Field("Other", Zone(pdf, 0, "Invoice")), Field("Skipped", Zone(pdf, 0, "Total")));

        Run(Profile(ZoneRemovalModes.MarkOnly,
            new ZoneRemovalField { Name = "InvoiceNumber", IsRemoveZones = true, IsClearField = true },
            new ZoneRemovalField { Name = "Skipped", IsRemoveZones = false, IsClearField = true }), doc);

        Assert.Equal(2, Squares(doc.Media[0].FileName).Count);
        Assert.Equal(new[] { "Invoice", "Total" }, OcrWords(doc));
        Assert.Equal(new[] { 0, 1, 1, 1 }, doc.ExtractionResults.Results.Select(p => p.Alternatives.Count));
    }

    [Fact]
    public void Execute_PlacesPercentAndFractionZonesAlikeAndLeavesOutTheFullPageZone()
    {
        var pdf = MakePdf(Path.Combine(dir, "invoice.pdf"), 0, "Invoice 12345 Total 99");
        var fullPage = new OcrLine { Left = 0, Top = 0, Width = 100, Height = 100 };
        var doc = Doc(pdf, Field("wl_Number", Zone(pdf, 0, "12345", percent: true), Zone(pdf, 0, "12345", percent: false), fullPage));

        Run(Profile(ZoneRemovalModes.MarkOnly), doc);

        var squares = Squares(doc.Media[0].FileName);
        Assert.Equal(2, squares.Count);
        Assert.Equal(squares[0].Rect.Left, squares[1].Rect.Left, 3);
        Assert.Equal(squares[0].Rect.Top, squares[1].Rect.Top, 3);
        Assert.Equal(squares[0].Rect.Width, squares[1].Rect.Width, 3);
        Assert.Equal(squares[0].Rect.Height, squares[1].Rect.Height, 3);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Execute_SplitsOriginalOrGeneratedPdfsPerPageAndMergesThemInOrder(bool originalPdf, bool generated)
    {
        var pdf = MakePdf(Path.Combine(dir, "letter.pdf"), 0, "First page", "Second page", "Third page");
        var doc = Doc(pdf, Field("wl_Word", Zone(pdf, 1, "Second")));
        doc.OriginalFileName = originalPdf ? "letter.PDF" : "letter.tif";
        doc.Media[0].IsGenerated = generated;

        Run(Profile(ZoneRemovalModes.MarkOnly), doc);

        var result = doc.Media[0].FileName;
        using (var merged = PigDocument.Open(result))
        {
            Assert.Equal(new[] { "First", "Second", "Third" }, merged.GetPages().Select(p => p.GetWords().First().Text));
        }
        Assert.Empty(Squares(result, 0));
        Assert.Single(Squares(result, 1));
        Assert.Equal(new[] { "letter.pdf", "letter_rz.pdf" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void Execute_RebuildsARotatedPageAsAnImagePageAndMarksIt()
    {
        var pdf = MakePdf(Path.Combine(dir, "turned.pdf"), 90, "Turned");
        var doc = Doc(pdf, Field("wl_Zone", new OcrLine { Left = 0.1, Top = 0.1, Width = 0.5, Height = 0.2 }));

        Run(Profile(ZoneRemovalModes.MarkOnly), doc);

        using (var result = PigDocument.Open(doc.Media[0].FileName))
        {
            var page = result.GetPage(1);
            Assert.Equal(0, page.Rotation.Value);
            Assert.Single(page.GetImages());
        }
        var square = Assert.Single(Squares(doc.Media[0].FileName));
        Assert.Equal(Red, square.Color);
    }

    [Fact]
    public void Execute_RefusesMoreThanOneMediumAndNonPdfMedia()
    {
        var pdf = MakePdf(Path.Combine(dir, "invoice.pdf"), 0, "Invoice 12345");
        var twoMedia = Doc(pdf, Field("wl_Number", Zone(pdf, 0, "12345")));
        twoMedia.Media.Add(new Medium(pdf));
        var image = Doc(pdf, Field("wl_Number", Zone(pdf, 0, "12345")));
        image.Media[0].FileName = Path.Combine(dir, "invoice.tif");

        var many = Assert.Throws<AggregateException>(() => Run(Profile(ZoneRemovalModes.MarkOnly), twoMedia));
        var notPdf = Assert.Throws<AggregateException>(() => Run(Profile(ZoneRemovalModes.MarkOnly), image));

        Assert.Contains("multiple media", many.InnerException.Message);
        Assert.Contains("only be applied to PDF", notPdf.InnerException.Message);
    }

    [Fact]
    public void Execute_WithIgnoreErrorDocuments_MarksAFailingDocumentAsErrorWhileOthersExistAndRethrowsWhenAlone()
    {
        var pdf = MakePdf(Path.Combine(dir, "good.pdf"), 0, "Invoice 12345");
        var good = Doc(pdf, Field("wl_Number", Zone(pdf, 0, "12345")));
        var broken = Doc(pdf, Field("wl_Number", Zone(pdf, 0, "12345")));
        broken.Media[0].FileName = Path.Combine(dir, "broken.pdf");
        File.WriteAllText(broken.Media[0].FileName, "not a pdf");

        Run(Profile(ZoneRemovalModes.MarkOnly), true, good, broken);

        Assert.Equal(DocumentState.DocumentStates.Error, broken.DocumentState.State);
        Assert.False(string.IsNullOrEmpty(broken.DocumentState.Note));
        Assert.Equal(DocumentState.DocumentStates.Ok, good.DocumentState.State);
        Assert.True(File.Exists(good.Media[0].FileName) && good.Media[0].FileName.EndsWith("_rz.pdf"));
        var alone = Doc(pdf, Field("wl_Number", Zone(pdf, 0, "12345")));
        alone.Media[0].FileName = broken.Media[0].FileName;
        Assert.Throws<AggregateException>(() => Run(Profile(ZoneRemovalModes.MarkOnly), true, alone));
    }

    private class ToleranceComparer : IEqualityComparer<double>
    {
        public bool Equals(double x, double y) => Math.Abs(x - y) < 0.01;
        public int GetHashCode(double obj) => 0;
    }
}
