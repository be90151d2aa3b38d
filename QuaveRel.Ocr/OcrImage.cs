/*
 * Captured pixels as width, height and four BGRA bytes per pixel.
 */
namespace QuaveRel.Ocr;

public record OcrImage(int Width, int Height, byte[] Bgra);
