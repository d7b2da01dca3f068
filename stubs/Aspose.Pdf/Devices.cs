// Stand-in for Aspose.PDF devices: TiffDevice hands the rendering on to Magick.NET, which reads the PDF
// (as it currently stands) through Debian's ghostscript; the page's /Rotate is applied as a viewer does.
using ImageMagick;

namespace Aspose.Pdf.Devices;

public sealed class Resolution
{
    public Resolution(int value) => Value = value;

    internal int Value { get; }
}

public sealed class TiffDevice
{
    readonly Resolution resolution;
    public TiffDevice(Resolution resolution) => this.resolution = resolution;

    // Renders pages fromPage..toPage (1-based) into one TIFF, a frame per page, white background, LZW.
    public void Process(Document document, int fromPage, int toPage, string outputFile)
    {
        var settings = new MagickReadSettings
        {
            Format = MagickFormat.Pdf,
            Density = new Density(resolution.Value),
            FrameIndex = (uint)(fromPage - 1),
            FrameCount = (uint)(toPage - fromPage + 1),
        };
        using var frames = new MagickImageCollection(Document.WithChecksums(document.Snapshot()), settings);
        foreach (var frame in frames)
        {
            frame.BackgroundColor = MagickColors.White;
            frame.Alpha(AlphaAction.Remove);
            frame.Density = new Density(resolution.Value, resolution.Value, DensityUnit.PixelsPerInch);
            frame.Settings.Compression = CompressionMethod.LZW;
        }
        frames.Write(outputFile, MagickFormat.Tiff);
    }
}
