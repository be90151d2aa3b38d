/*
 * One captured frame: width, height and top-down BGRA bytes, four per pixel.
 */
namespace QuaveRel.Windows;

public sealed record CapturedPixels(int Width, int Height, byte[] Bgra);
