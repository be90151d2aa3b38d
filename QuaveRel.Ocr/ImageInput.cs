/*
 * Flattens transparent captures onto a solid background chosen by brightness. Fully opaque images
 * are returned unchanged, and composited output is always fully opaque.
 */
namespace QuaveRel.Ocr;

public static class ImageInput
{
    public static OcrImage CompositeTransparency(OcrImage image)
    {
        var hasTransparency = false;
        var weight = 0d;
        var luminance = 0d;
        for (var i = 0; i < image.Bgra.Length; i += 4)
        {
            var alpha = image.Bgra[i + 3];
            if (alpha < 255) hasTransparency = true;
            weight += alpha;
            luminance += image.Bgra[i] + image.Bgra[i + 1] + image.Bgra[i + 2];
        }
        if (!hasTransparency) return image;
        // Bright content goes onto black and dark content onto white. For example, channels
        // averaging 200 against alpha 255 give 200/255 ≈ 0.78, which exceeds 0.5, so the
        // background is black.
        var background = weight > 0 && luminance / (weight * 3) > 0.5 ? 0 : 255;
        var pixels = new byte[image.Bgra.Length];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var alpha = image.Bgra[i + 3];
            for (var channel = 0; channel < 3; channel++)
                pixels[i + channel] = (byte)Math.Min(255, image.Bgra[i + channel] + background * (255 - alpha) / 255);
            pixels[i + 3] = 255;
        }
        return new(image.Width, image.Height, pixels);
    }
}
