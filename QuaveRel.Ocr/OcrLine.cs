/*
 * One recognized line: text, mean confidence, source-pixel box, orientation.
 */
namespace QuaveRel.Ocr;

public record OcrLine(string Text, double Confidence, int Left, int Top, int Right, int Bottom, bool Vertical = false);
