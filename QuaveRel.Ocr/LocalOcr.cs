/*
 * Runs two ONNX models in sequence. The detector turns a downscaled copy of the image into a
 * text-probability grid. Flood fill groups that grid into boxes, and OcrGeometry.MergeDetections
 * combines them into horizontal or vertical regions. Each region is cropped, resized to height 48
 * and passed to the recognizer. Its per-step class scores are decoded greedily against the
 * character dictionary. Both sessions are created in the constructor and shared by every Read call
 * until Dispose releases them.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace QuaveRel.Ocr;

public sealed class LocalOcr : IDisposable
{
    private readonly InferenceSession detector;
    private readonly InferenceSession recognizer;
    private readonly string[] dictionary;
    public LocalOcr(string modelDirectory)
    {
        // Both sessions share these settings. Spinning is disabled so idle worker threads wait
        // instead of busy-polling between runs.
        using var options = new SessionOptions { IntraOpNumThreads = 2, InterOpNumThreads = 1, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
        detector = new(Path.Combine(modelDirectory, "det.onnx"), options);
        // If the recognizer or the character list fails to load, the sessions already made are
        // disposed so the exception does not leave a live session behind.
        try { recognizer = new(Path.Combine(modelDirectory, "rec.onnx"), options); }
        catch { detector.Dispose(); throw; }
        List<string> characters;
        try { characters = File.ReadAllLines(Path.Combine(modelDirectory, "characters.txt")).Where(s => s.Length > 0).ToList(); }
        catch { detector.Dispose(); recognizer.Dispose(); throw; }
        if (!characters.Contains(" ")) characters.Add(" ");
        // Index 0 is the empty blank class, so dictionary entry i matches recognizer class i. A
        // space is appended when the file lacks one, and the class count must then equal this
        // length.
        dictionary = [string.Empty, .. characters];
    }
    public IReadOnlyList<OcrLine> Read(OcrImage image)
    {
        // The pixel buffer must hold exactly four bytes per pixel, and both sides must be at least
        // 2.
        if (image.Width < 2 || image.Height < 2 || image.Bgra.Length != image.Width * image.Height * 4)
            throw new ArgumentException("Invalid captured pixels");
        image = ImageInput.CompositeTransparency(image);
        // The longer side is capped at 960 and each side is rounded to a multiple of 32, with a
        // minimum of 32. For example, 1920×1080 gives scale 0.5, so 960 stays 960 and 540 becomes
        // round(16.875)×32 = 544.
        var detectScale = Math.Min(1f, 960f / Math.Max(image.Width, image.Height));
        var detectWidth = Math.Max(32, (int)Math.Round(image.Width * detectScale / 32f) * 32);
        var detectHeight = Math.Max(32, (int)Math.Round(image.Height * detectScale / 32f) * 32);
        var input = Resize(image, 0, 0, image.Width, image.Height, detectWidth, detectHeight, true, detectWidth);
        using var detectionResults = detector.Run([NamedOnnxValue.CreateFromTensor(detector.InputMetadata.Keys.First(), input)]);
        var detection = detectionResults.First().AsTensor<float>();
        // The grid size comes from the model output, not the input tensor, and ScaleBounds maps
        // grid cells back to source pixels with truncating integer division.
        var probabilityWidth = detection.Dimensions[^1];
        var probabilityHeight = detection.Dimensions[^2];
        if (detection is DenseTensor<float> denseDetection) return Components(image, probabilityWidth, probabilityHeight, denseDetection.Buffer.Span);
        return Components(image, probabilityWidth, probabilityHeight, detection.ToArray());

        IReadOnlyList<OcrLine> Components(OcrImage source, int gridWidth, int gridHeight, ReadOnlySpan<float> probabilities)
        {
            var visited = new bool[gridWidth * gridHeight];
            var boxes = new List<OcrBounds>();
            var queue = new int[gridWidth * gridHeight];
            OcrBounds ScaleBounds(OcrBounds x) => new(x.Left * source.Width / gridWidth, x.Top * source.Height / gridHeight, x.Right * source.Width / gridWidth, x.Bottom * source.Height / gridHeight);
            // Any unvisited cell with probability at least 0.3 seeds a breadth-first flood fill.
            // The queue array is sized to the whole grid because each cell enters it at most once.
            for (var start = 0; start < visited.Length; start++)
                if (!visited[start] && !(probabilities[start] < 0.3f))
            {
                var head = 0;
                var queueLength = 0;
                queue[queueLength++] = start;
                visited[start] = true;
                // The bounds start inverted so that the first dequeued cell sets all four.
                var left = gridWidth;
                var top = gridHeight;
                var right = 0;
                var bottom = 0;
                double confidence = 0;
                while (head < queueLength)
                {
                    var index = queue[head++];
                    var px = index % gridWidth;
                    var py = index / gridWidth;
                    confidence += probabilities[index];
                    left = Math.Min(left, px);
                    right = Math.Max(right, px);
                    top = Math.Min(top, py);
                    bottom = Math.Max(bottom, py);
                    // Uses eight-way connectivity, so diagonal neighbours join the same component.
                    for (var yy = -1; yy <= 1; yy++)
                        for (var xx = -1; xx <= 1; xx++)
                    {
                        var nx = px + xx;
                        var ny = py + yy;
                        if (nx < 0 || ny < 0 || nx >= gridWidth || ny >= gridHeight) continue;
                        var neighbor = ny * gridWidth + nx;
                        if (!visited[neighbor] && probabilities[neighbor] >= 0.3f)
                        {
                            visited[neighbor] = true;
                            queue[queueLength++] = neighbor;
                        }
                    }
                }
                // Keeps components of at least 6 cells with a mean probability of at least 0.55,
                // spanning at least 5 cells across and 4 down.
                if (queueLength >= 6 && !(confidence / queueLength < 0.55) && right - left >= 4 && bottom - top >= 3)
                {
                    var width = right - left + 1.0;
                    var height = bottom - top + 1.0;
                    // The box grows by area×1.6/perimeter, with a minimum of 2. For a 20×5 box
                    // this is 100×1.6/50 = 3.2, which rounds up to 4. Right and bottom are
                    // exclusive and clamped to the grid.
                    var grow = Math.Max(2, (int)Math.Ceiling(width * height * 1.6 / (2 * (width + height))));
                    boxes.Add(new(Math.Max(0, left - grow), Math.Max(0, top - grow), Math.Min(gridWidth, right + grow + 1), Math.Min(gridHeight, bottom + grow + 1)));
                }
            }
            // Too many raw boxes or merged regions yields no lines at all rather than a partial
            // result.
            if (boxes.Count > 256) return [];
            var regions = OcrGeometry.MergeDetections(boxes);
            if (regions.Count > 64) return [];
            var lines = new List<OcrLine>();
            foreach (var region in regions)
            {
                var bounds = ScaleBounds(region.Bounds);
                var left = bounds.Left; var top = bounds.Top; var right = bounds.Right; var bottom = bounds.Bottom;
                var recognitionImage = image;
                var recognitionLeft = left;
                var recognitionTop = top;
                var recognitionRight = right;
                var recognitionBottom = bottom;
                // Vertical regions are read from a new image built from their scaled component
                // boxes, and that image is cropped whole. The region is skipped when TryCreate
                // fails.
                if (region.Vertical)
                {
                    if (!VerticalGlyphInput.TryCreate(image, bounds, region.Components.Select(ScaleBounds).ToArray(), out recognitionImage)) continue;
                    recognitionLeft = recognitionTop = 0;
                    recognitionRight = recognitionImage.Width;
                    recognitionBottom = recognitionImage.Height;
                }
                var recognitionHeight = 48;
                // Width keeps the aspect ratio at height 48, clamped to 16–2048. For example, a
                // 300×40 crop becomes 360×48.
                var recognitionWidth = Math.Clamp((int)Math.Ceiling((recognitionRight - recognitionLeft) * (double)recognitionHeight / Math.Max(1, recognitionBottom - recognitionTop)), 16, 2048);
                var recognitionInput = Resize(recognitionImage, recognitionLeft, recognitionTop, recognitionRight, recognitionBottom, recognitionWidth, recognitionHeight, false, recognitionWidth);
                using var recognitionResults = recognizer.Run([NamedOnnxValue.CreateFromTensor(recognizer.InputMetadata.Keys.First(), recognitionInput)]);
                var result = recognitionResults.First().AsTensor<float>();
                var steps = result.Dimensions[^2];
                var classes = result.Dimensions[^1];
                if (classes != dictionary.Length) throw new InvalidDataException($"OCR alphabet mismatch: {classes}/{dictionary.Length}");
                // A dense tensor's buffer is read directly, while other tensor kinds are flattened
                // with ToArray.
                var data = result is DenseTensor<float> denseResult ? denseResult.Buffer.Span : result.ToArray();
                var text = new System.Text.StringBuilder();
                double confidence = 0; var confidenceCount = 0; var previous = -1;
                // Takes the top class at each time step. A character is emitted only when it is
                // not blank and differs from the previous step, so repeats separated by a blank
                // still come through twice.
                for (var step = 0; step < steps; step++)
                {
                    var best = 0;
                    var bestValue = data[step * classes];
                    for (var item = 1; item < classes; item++)
                        if (data[step * classes + item] > bestValue) { bestValue = data[step * classes + item]; best = item; }
                    if (best != 0 && best != previous)
                    {
                        text.Append(dictionary[best]);
                        confidence += bestValue;
                        confidenceCount++;
                    }
                    previous = best;
                }
                var line = text.ToString().Trim();
                // Lines shorter than 2 characters after trimming are dropped. Confidence is the
                // mean top score of the emitted characters, and the box is always the region's
                // bounds in the source image.
                if (line.Length >= 2 && confidenceCount > 0) lines.Add(new(line, confidence / confidenceCount, left, top, right, bottom, region.Vertical));
            }
            return lines;
        }
    }
    /// <summary>
    /// Bilinearly samples the source rectangle into a 1×3×height×tensorWidth tensor. Channels keep
    /// the BGR byte order, and values are normalized to the range −1..1.
    /// </summary>
    static DenseTensor<float> Resize(OcrImage image, int left, int top, int right, int bottom, int width, int height, bool detection, int tensorWidth)
    {
        var tensor = new DenseTensor<float>([1, 3, height, tensorWidth]);
        var data = tensor.Buffer.Span;
        var plane = height * tensorWidth;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
        {
            // Destination pixel centres map to source pixel centres through the half-pixel
            // offsets. Coordinates are clamped at the image edges, so sampling never reads outside
            // the buffer.
            var sx = left + (x + 0.5f) * (right - left) / width - 0.5f;
            var sy = top + (y + 0.5f) * (bottom - top) / height - 0.5f;
            var x0 = Math.Clamp((int)Math.Floor(sx), 0, image.Width - 1);
            var y0 = Math.Clamp((int)Math.Floor(sy), 0, image.Height - 1);
            var x1 = Math.Min(x0 + 1, image.Width - 1);
            var y1 = Math.Min(y0 + 1, image.Height - 1);
            var dx = Math.Clamp(sx - x0, 0f, 1f);
            var dy = Math.Clamp(sy - y0, 0f, 1f);
            for (var channel = 0; channel < 3; channel++)
            {
                float Pixel(int px, int py) => image.Bgra[(py * image.Width + px) * 4 + channel];
                var a = Pixel(x0, y0);
                var b = Pixel(x1, y0);
                var d = Pixel(x0, y1);
                var e = Pixel(x1, y1);
                var value = ((a * (1 - dx) + b * dx) * (1 - dy) + (d * (1 - dx) + e * dx) * dy) / 255f;
                data[channel * plane + y * tensorWidth + x] = (value - 0.5f) / 0.5f;
            }
        }
        return tensor;
    }
    /// <summary>
    /// Releases both sessions, after which Read must not be called.
    /// </summary>
    public void Dispose() { detector.Dispose(); recognizer.Dispose(); }
}
