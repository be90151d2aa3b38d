/*
 * Checks the OCR path from image to lyric. Draw renders text with SkiaSharp into a BGRA OcrImage,
 * LocalOcr reads it using models from the folder beside the test binaries, and
 * SpatialLyricSelector picks the lyric lines from the result. Other cases check that Read refuses
 * a buffer of the wrong size and that CompositeTransparency flattens semi-transparent pixels by
 * brightness.
 */
using QuaveRel.Ocr;
using SkiaSharp;

namespace QuaveRel.Tests;

public class OcrTests
{
    private static readonly string Models = Path.Combine(AppContext.BaseDirectory, "models");

    /// <summary>Draws lines of dark text on white into a BGRA buffer, one line every 70 pixels.</summary>
    internal static OcrImage Draw(int width, int height, params string[] lines)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"), 40);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // Baselines sit at y = 60, 130, 200 and so on, so two lines fit in the 160-pixel height
        // used below.
        for (var i = 0; i < lines.Length; i++) canvas.DrawText(lines[i], 30, 60 + i * 70, font, paint);
        return new OcrImage(width, height, bitmap.Bytes);
    }

    [Fact]
    public void TwoDrawnLinesAreReadBackAndSelectedAsTheLyric()
    {
        using var ocr = new LocalOcr(Models);
        var image = Draw(640, 160, "Hello world", "Sing along");
        var selected = SpatialLyricSelector.Select(ocr.Read(image), image.Width, image.Height);
        Assert.Equal(["Hello world", "Sing along"], selected.Select(l => l.Text));
        // The two lines come back in top-to-bottom order and do not overlap vertically.
        Assert.True(selected[0].Bottom <= selected[1].Top);
    }

    [Fact]
    public void InvalidBufferIsRefused()
    {
        using var ocr = new LocalOcr(Models);
        // A 10×10 BGRA image needs 400 bytes, but only 12 are given.
        Assert.Throws<ArgumentException>(() => ocr.Read(new OcrImage(10, 10, new byte[12])));
    }

    [Fact]
    public void TransparentCaptureIsFlattenedByBrightness()
    {
        // Bright, half-transparent content goes onto black, dark content onto white, and the result is opaque.
        var bright = ImageInput.CompositeTransparency(new OcrImage(1, 1, [200, 200, 200, 128]));
        var dark = ImageInput.CompositeTransparency(new OcrImage(1, 1, [20, 20, 20, 128]));
        Assert.Equal(new byte[] { 200, 200, 200, 255 }, bright.Bgra);
        // 147 matches a premultiplied pixel laid over white: 20 + (255 − 128).
        Assert.Equal(new byte[] { 147, 147, 147, 255 }, dark.Bgra);
        var opaque = new OcrImage(1, 1, [1, 2, 3, 255]);
        // An image that is already opaque comes back as the same instance.
        Assert.Same(opaque, ImageInput.CompositeTransparency(opaque));
    }
}
