/*
 * Records render frame times, UI tick delays and preview-pane activity into bounded queues and
 * running counters, all guarded by one lock, and Snapshot reads that shared state to build
 * averages and 95th percentiles. Each recording method drops non-finite or negative input before
 * taking the lock. Hover starts or ends a hover session, and PreviewFrame calls for the Hover pane
 * then stamp the time that Snapshot turns into an age.
 */
namespace QuaveRel.Core;

/// Bounded in-memory diagnostics.
public sealed class RuntimePerformanceDiagnostics {
  private readonly object sync = new();
  private readonly Queue<double> renders = new();
  private readonly Queue<double> uiDelays = new();
  private readonly Queue<double> previewTimes = new();
  private long previewCount, applied, draft, hover;
  private long? lastHover;
  private bool hoverActive;
  private bool expectsHoverFrames;
  private long frames, hits, uiSamples, uiSlow;
  private double total, max, lastQueue, uiMax;
  private int width, height;
  private bool animating;
  public void Render(
    double milliseconds,
    double queueMs,
    int w,
    int h,
    bool moving,
    bool cached = false
  ) {
    // Invalid timings are discarded so that total, max and the average never become NaN or
    // negative.
    if (
      !double.IsFinite(milliseconds)
      || !double.IsFinite(queueMs)
      || milliseconds < 0
      || queueMs < 0
    )
      return;
    lock (sync) {
      frames++;
      total += milliseconds;
      max = Math.Max(max, milliseconds);
      lastQueue = queueMs;
      width = w;
      height = h;
      animating = moving;
      if (cached) hits++;
      // Only the last 120 frame times feed the percentile, while frames, total and max still cover
      // every frame recorded.
      if (renders.Count >= 120) renders.Dequeue();
      renders.Enqueue(milliseconds);
    }
  }
  public void UiTick(double elapsedMs, double expectedMs) {
    if (
      !double.IsFinite(elapsedMs)
      || !double.IsFinite(expectedMs)
      || elapsedMs < 0
      || expectedMs <= 0
    )
      return;
    // Delay is how late the tick fired, and an early tick counts as 0. For example, 130 elapsed
    // against 16 expected gives 114, which also counts as slow because it is over 100.
    var delay = Math.Max(0, elapsedMs - expectedMs);
    lock (sync) {
      uiSamples++;
      uiMax = Math.Max(uiMax, delay);
      if (delay > 100) uiSlow++;
      if (uiDelays.Count >= 240) uiDelays.Dequeue();
      uiDelays.Enqueue(delay);
    }
  }
  public void PreviewRendered(double milliseconds) {
    if (!double.IsFinite(milliseconds) || milliseconds < 0) return;
    lock (sync) {
      previewCount++;
      if (previewTimes.Count >= 120) previewTimes.Dequeue();
      previewTimes.Enqueue(milliseconds);
    }
  }
  public void Hover(bool active, bool expectsFrames = true) {
    lock (sync) {
      hoverActive = active;
      expectsHoverFrames = active && expectsFrames;
      // Starting a hover clears the previous hover frame time, so the age reported by Snapshot
      // stays null until a frame from this hover arrives.
      if (active) lastHover = null;
    }
  }
  public void PreviewFrame(PreviewPane pane, long now) {
    lock (sync) {
      switch (pane) {
        case PreviewPane.Applied:
          applied++;
          break;
        case PreviewPane.Draft:
          draft++;
          break;
        case PreviewPane.Hover:
          hover++;
          lastHover = now;
          break;
      }
    }
  }
  public (
    RenderTimingDiagnostic Render,
    UiTimingDiagnostic Ui,
    PreviewTimingDiagnostic Preview
  ) Snapshot(long? now = null) {
    lock (sync) {
      var render = new RenderTimingDiagnostic(
        frames,
        frames == 0 ? 0 : total / frames,
        P95(renders),
        max,
        lastQueue,
        width,
        height,
        animating,
        hits
      );
      var ui = new UiTimingDiagnostic(uiSamples, P95(uiDelays), uiMax, uiSlow);
      // Hover age is now minus the last hover frame time, clamped at 0. When no now is passed,
      // Environment.TickCount64 is used, so callers of PreviewFrame must pass times on the same
      // clock.
      var preview = new PreviewTimingDiagnostic(
        previewCount,
        P95(previewTimes),
        applied,
        draft,
        hover,
        hoverActive,
        lastHover is null
          ? null
          : Math.Max(0, (now ?? Environment.TickCount64) - lastHover.Value),
        expectsHoverFrames
      );
      return (render, ui, preview);
    }
  }
  private static double P95(IEnumerable<double> values) {
    var sorted = values.Order().ToArray();
    // The index rounds down. With 20 values, 19 * 0.95 = 18.05 truncates to 18, the 19th smallest.
    // An empty queue yields 0.
    return sorted.Length == 0 ? 0 : sorted[(int)((sorted.Length - 1) * 0.95)];
  }
}
