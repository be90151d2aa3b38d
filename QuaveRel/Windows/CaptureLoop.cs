/*
 * Runs the polling loop that finds a player's lyric window, reads its text through a background
 * accessibility query, captures its pixels for local OCR, and publishes fused lyric state with a
 * status code to RuntimeState. Each pass reads the requested capture control, enumerates windows,
 * refreshes a playback snapshot in the background, selects a candidate, takes the latest frame,
 * and may run a second probe capture when the direct window capture looks unhealthy. The current
 * handle, process id and sourceId identify the source, and any change to them tears down capture
 * and trackers through DisposeCapture. Background tasks are harvested only once completed, so a pass
 * never waits on them. Every pass ends with a 160 ms delay, and cancellation exits the loop.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Encodings.Web;
using QuaveRel.Core;
using QuaveRel.Ocr;

namespace QuaveRel.Windows;

public sealed class CaptureLoop(RuntimeState state) : IDisposable
{
    /// <summary>
    /// When the LD_OCR_DUMP environment variable is non-empty, Dump writes up to 30 frames there,
    /// at most one every 2000 ms.
    /// </summary>
    static readonly string? dumpDir = Environment.GetEnvironmentVariable("LD_OCR_DUMP");

    /// <summary>
    /// gate shapes the published lyric state for the primary path; probeGate separately decides
    /// when the probe capture has shown a visible lyric and may take over.
    /// </summary>
    private readonly LyricGate gate = new();
    private readonly LyricGate probeGate = new();
    private readonly LyricObservationFusion fusion = new();
    private readonly KaraokeProgressTracker highlighter = new();
    private readonly CaptureRecovery recovery = new();
    private readonly CaptureHealthPolicy health = new();
    private readonly AutomaticSourceSelector selector = new();
    /// <summary>
    /// Until the first audio query finishes, selection sees a snapshot at time 0 with nothing
    /// playing.
    /// </summary>
    private PlaybackSnapshot playback = new(0, false, []);
    private WindowCapture? capture;
    private WindowCapture? probe;
    private LocalOcr? ocr;
    /// <summary>
    /// The last recognized observation, republished when the direct window capture yields no new frame but
    /// recovery reports the lyric unchanged.
    /// </summary>
    private LyricObservation? held;
    /// <summary>
    /// Compared byte for byte with the next frame to tell real repaints from repeated frames while
    /// recovery is refreshing.
    /// </summary>
    private CapturedPixels? lastPixels;
    /// <summary>
    /// lastAccessible starts at long.MinValue to mean no text was ever read; callers test for it
    /// before subtracting so the difference cannot overflow.
    /// </summary>
    private long captureGeneration, handle, lastAccessible = long.MinValue;
    private int captureProcessId;
    /// <summary>
    /// lastProbeReason holds the latest isolation failure name; ProbeBlockedMessage turns some
    /// values into user messages, and DisposeCapture resets it to "NotAttempted".
    /// </summary>
    private string sourceId = "", lastProbeReason = "NotAttempted", accessibilitySourceId = "";
    /// <summary>
    /// accessibilitySourceId records which source a query was started for, so a result that arrives
    /// after a source change can be dropped.
    /// </summary>
    private Task<string>? accessibility;
    private long lastQuery;
    private Task<PlaybackSnapshot>? audioQuery;
    private long lastAudioQuery;
    private long lastDump;
    private int dumpCount;

    public async Task Run(CancellationToken token)
    {
        // A model load failure is not fatal: ocr stays null, the loop continues on accessibility
        // text alone, and "model-unavailable" is published once up front.
        try
        {
            state.Diagnostics.Stage(DiagnosticStage.ModelLoad);
            ocr = new LocalOcr(Path.Combine(AppContext.BaseDirectory, "models"));
            state.Diagnostics.ModelLoaded();
        }
        catch (Exception ex)
        {
            state.Diagnostics.Fault(DiagnosticStage.ModelLoad, ex, Environment.TickCount64);
            Publish(gate.Observe(null, Environment.TickCount64),
                "本地识别模型加载失败：" + ex.GetType().Name,
                "model-unavailable");
        }
        while (!token.IsCancellationRequested)
        {
            var requested = state.ReadCaptureControl();
            // A new generation means the controller asked for a fresh session, so the old capture
            // is released and the gate suspended before later publishes carry the new generation.
            if (requested.Generation != captureGeneration)
            {
                DisposeCapture();
                gate.Suspend();
                captureGeneration = requested.Generation;
            }
            // While stopped, the loop only polls the control every 160 ms and enumerates nothing.
            if (!requested.Control.Running)
            {
                DisposeCapture();
                gate.Suspend();
                try { await Task.Delay(160, token); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            DiagnosticStage stage = DiagnosticStage.Discovery;
            LyricObservation? accessible = null;
            string accessibleMessage = "";
            try
            {
                var all = WindowDiscovery.Enumerate();
                long now = Environment.TickCount64;
                // A finished audio query is harvested without waiting; a fault becomes a
                // not-playing snapshot stamped with the current time.
                if (audioQuery?.IsCompleted == true)
                {
                    try { playback = await audioQuery; }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        state.Diagnostics.Fault(DiagnosticStage.AudioQuery, ex, now);
                        playback = new PlaybackSnapshot(now, false, []);
                    }
                    audioQuery = null;
                }
                // Only one audio query runs at a time, started at least 600 ms apart; ToArray
                // gives the background read its own array of windows.
                if (audioQuery is null && now - lastAudioQuery >= 600)
                {
                    var windows = all.ToArray();
                    audioQuery = Task.Run(() => PlayerAudioDiscovery.Read(windows));
                    lastAudioQuery = now;
                }
                var candidate = selector.Select(all, playback, now, WindowDiscovery.ForegroundProcessId(),
                    requested.Control.Player);
                state.Diagnostics.ObserveWindows(all, candidate, playback, now);
                if (candidate is null)
                {
                    DisposeCapture();
                    // The reason is chosen from the windows that match the requested player
                    // ("auto" matches all): none gives player-not-detected, none with a Rank gives
                    // lyric-window-not-found, and otherwise ranked windows exist but none was
                    // selected, giving source-ambiguous.
                    var available = all
                        .Where(w => requested.Control.Player == "auto" || PlayerProfiles.Match(w)?.Id == requested.Control.Player)
                        .ToArray();
                    string reason = available.Length == 0
                        ? "player-not-detected"
                        : !available.Any(w => CandidateSelector.Rank(w) is not null)
                            ? "lyric-window-not-found"
                            : "source-ambiguous";
                    Publish(gate.Observe(null, now),
                        reason == "player-not-detected" ? "未发现目标播放器，请先打开桌面歌词。"
                        : reason == "lyric-window-not-found" ? "已发现播放器，正在等待可读取的桌面歌词窗口。"
                        : "正在结合播放声音与窗口信息，自动确认桌面歌词来源…",
                        reason);
                    try { await Task.Delay(160, token); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }
                long selectedHandle = candidate.Window.Handle;
                // A different handle or process id starts a new source. The tick suffix keeps ids
                // distinct when the same handle returns later, e.g. profile "x", handle 1234 at
                // tick 5000 gives "x:1234:5000".
                if (selectedHandle != handle || candidate.Window.ProcessId != captureProcessId)
                {
                    DisposeCapture();
                    handle = selectedHandle;
                    captureProcessId = candidate.Window.ProcessId;
                    sourceId = candidate.Profile.Id + ":" + handle + ":" + Environment.TickCount64;
                    recovery.Begin(Environment.TickCount64);
                    health.Begin(Environment.TickCount64);
                    state.Diagnostics.BeginCaptureSource();
                    state.Analysis.ResetProbeSource();
                    Publish(gate.BeginSource(sourceId), "正在连接新的桌面歌词窗口…", "connecting");
                }
                // At most one accessibility read is in flight, started at least 180 ms after the
                // previous one; the handle is copied to a local so the task does not read the
                // field later.
                if (accessibility is null && Environment.TickCount64 - lastQuery >= 180)
                {
                    nint queryHandle = (nint)handle;
                    accessibilitySourceId = sourceId;
                    accessibility = Task.Run(() => AutomationTextReader.Read(queryHandle));
                    lastQuery = Environment.TickCount64;
                    // A bounded COM read can outlive shutdown. Observe the task so
                    // its late result or fault cannot become an unhandled exception.
                    accessibility.ContinueWith(static task => _ = task.Exception,
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion |
                            TaskContinuationOptions.NotOnCanceled |
                            TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
                string? text = null;
                // The field is cleared before awaiting so the next pass can start a new query. A
                // fault rethrows into the outer catch under the Accessibility stage. Text from
                // a query started for an older source is ignored.
                if (accessibility?.IsCompleted == true)
                {
                    stage = DiagnosticStage.Accessibility;
                    var finished = accessibility;
                    accessibility = null;
                    if (accessibilitySourceId == sourceId) text = await finished;
                }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    lastAccessible = Environment.TickCount64;
                    state.Diagnostics.Accessibility();
                    // Official player text is authoritative when a player exposes
                    // it. Starting its window does not need the local OCR models.
                    accessible = new LyricObservation(sourceId,
                        candidate.Profile.Id,
                        text,
                        1,
                        ExtractionKind.Accessibility);
                    accessibleMessage = candidate.Profile.Name + " · 已读取桌面歌词文字";
                }
                stage = DiagnosticStage.CaptureOpen;
                state.Diagnostics.Stage(stage);
                try
                {
                    // The primary capture is reused across passes and built only when null;
                    // ResetSession nulls it so a later pass rebuilds it here.
                    capture ??= new WindowCapture((nint)handle, ReportCaptureFault,
                        candidate.Window.ProcessId, false);
                }
                catch (NativeInteropException ex)
                    when (CaptureBackendPolicy.CanIsolateItemFailure(candidate, ex))
                {
                    state.Diagnostics.Fault(DiagnosticStage.CaptureOpen, ex, Environment.TickCount64);
                    // When policy allows isolating the failure, creation is retried with the last
                    // argument true, the same form used for the probe.
                    capture = new WindowCapture((nint)handle, ReportCaptureFault,
                        candidate.Window.ProcessId, true);
                }
                state.Diagnostics.FrameSource(capture.Method, capture.Traits);
                stage = DiagnosticStage.CaptureFrame;
                state.Diagnostics.Stage(stage);
                // Comparing attempt counts before and after TakeLatest tells whether this frame
                // made a new isolation attempt, which is what gets reported to analysis.
                long isolationBefore = capture.IsolationAttempts;
                var image = capture.TakeLatest(token);
                state.Diagnostics.FrameSource(capture.Method, capture.Traits);
                if (capture.Method == WindowFrameMethod.IsolatedWindow ||
                    capture.IsolationAttempts > isolationBefore)
                {
                    lastProbeReason = capture.IsolationFailure;
                    state.Analysis.ObserveIsolation(lastProbeReason,
                        capture.IsolationAttempts > isolationBefore);
                }
                now = Environment.TickCount64;
                if (image is not null)
                {
                    state.Diagnostics.Frame();
                    // refresh is true only while recovery is refreshing and the frame differs from
                    // the previous one, so repeated identical frames never count as repaints.
                    bool refresh = recovery.Refreshing && !SamePixels(image, lastPixels);
                    if (refresh) state.Diagnostics.MissedRepaints();
                    recovery.Frame(now, refresh);
                    lastPixels = image;
                }
                var primaryQuality = image is null
                    ? CaptureFrameQuality.Invalid
                    : CaptureHealthPolicy.Classify(image.Width, image.Height, image.Bgra);
                // Health tracking and probing apply only to the WgcWindow method. Text counts as
                // recent when read within 1500 ms, e.g. now 10000 and lastAccessible 9000 give
                // 1000, which qualifies.
                if (capture.Method == WindowFrameMethod.WgcWindow)
                {
                    health.Observe(now, primaryQuality);
                    if (primaryQuality == CaptureFrameQuality.Content) lastProbeReason = "NotNeeded";
                    bool recentAccessibleText = lastAccessible != long.MinValue &&
                        now - lastAccessible <= 1500;
                    // A running probe is stopped as soon as the primary shows content or
                    // accessible text is recent, since the probe is then not needed.
                    if (health.IsProbing && ((primaryQuality == CaptureFrameQuality.Content) || recentAccessibleText))
                        StopProbe(now);
                    // A probe needs the OCR models, because its frames are only useful once
                    // recognized; health decides from the verified-window check and recent text
                    // whether to start one.
                    if (ocr is not null && health.TryStartProbe(now,
                        IsVerifiedLyricWindow(candidate) &&
                        ((image is null) || (primaryQuality != CaptureFrameQuality.Invalid)),
                        recentAccessibleText))
                        probe = new WindowCapture((nint)handle, ReportCaptureFault,
                            candidate.Window.ProcessId, true);
                }
                LyricObservation? pixels = null;
                bool frameFromIsolated = false;
                // The probe gets at most the health policy's remaining time: the linked token
                // cancels after that budget or with the outer token, whichever comes first.
                if (probe is not null && health.TryTakeProbeSlot(now))
                {
                    stage = DiagnosticStage.CapabilityProbe;
                    state.Diagnostics.Stage(stage);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                    linked.CancelAfter(health.RemainingProbeMilliseconds(now));
                    long probeBefore = probe.IsolationAttempts;
                    var isolated = probe.TakeLatest(linked.Token);
                    now = Environment.TickCount64;
                    health.ProbeReply(now, isolated is not null);
                    lastProbeReason = probe.IsolationFailure;
                    state.Analysis.ObserveIsolation(lastProbeReason,
                        probe.IsolationAttempts > probeBefore);
                    LyricObservation? isolatedPixels = null;
                    // Only frames classified as Content are recognized, and without progress
                    // tracking, since the highlighter still belongs to the primary capture.
                    if (isolated is not null && CaptureHealthPolicy.Classify(isolated.Width,
                        isolated.Height, isolated.Bgra) == CaptureFrameQuality.Content)
                    {
                        stage = DiagnosticStage.Ocr;
                        isolatedPixels = Recognize(isolated, probe, candidate, progress: false);
                    }
                    // probeGate observes even a null result so its visibility can lapse while the
                    // probe shows nothing.
                    var probeState = probeGate.Observe(isolatedPixels, now);
                    // When the probe shows a visible lyric, it replaces the primary: the old
                    // capture is disposed, the highlighter is reset for the new frames, and its
                    // frame and observation become this pass's result.
                    if (isolatedPixels is not null && probeState.Visible)
                    {
                        // A complete lyric replaces the primary owner at the
                        // session boundary.
                        capture.Dispose();
                        capture = probe;
                        probe = null;
                        health.CompleteProbe(now);
                        probeGate.Suspend();
                        highlighter.Reset();
                        image = isolated;
                        pixels = isolatedPixels;
                        frameFromIsolated = true;
                        state.Diagnostics.FrameSource(capture.Method, capture.Traits);
                        state.Diagnostics.Frame();
                        recovery.Frame(now, false);
                    }
                    else if (health.ProbeExhausted(now))
                    {
                        StopProbe(now);
                    }
                }
                // Checked again with a fresh time so a probe that got no slot this pass still ends
                // once its budget is spent.
                if (probe is not null && health.ProbeExhausted(Environment.TickCount64))
                    StopProbe(Environment.TickCount64);
                if (image is not null && ocr is not null)
                {
                    stage = DiagnosticStage.Ocr;
                    // Frames from the primary capture are recognized with progress tracking. A
                    // promoted probe frame was recognized without it, so its presentation is
                    // analysed here once with the freshly reset highlighter.
                    if (!frameFromIsolated)
                    {
                        pixels = Recognize(image, capture, candidate, true);
                    }
                    else if (pixels?.Presentation is { } presentation)
                    {
                        pixels = pixels with
                        {
                            Presentation = highlighter.Analyze(image.Width, image.Height,
                                image.Bgra, presentation, Environment.TickCount64)
                        };
                    }
                    // held is replaced even with null, so a failed recognition is not later
                    // republished as an unchanged lyric.
                    held = pixels;
                    PublishReading(pixels, accessible, accessibleMessage, candidate, capture.Method);
                }
                else if (ocr is not null && capture.Method == WindowFrameMethod.WgcWindow &&
                    capture.Error.Length == 0 && recovery.IsUnchanged(now))
                {
                    // No missed repaint and Windows' previous frame still represents the
                    // visible lyric. Emit a held reading to keep the passive path alive.
                    state.Diagnostics.UnchangedPoll();
                    PublishReading(held, accessible, accessibleMessage, candidate, capture.Method);
                    if (recovery.ShouldRefresh(now))
                    {
                        ResetSession();
                        state.Diagnostics.QuietRefresh();
                    }
                }
                else if (accessible is not null)
                {
                    Publish(gate.Observe(fusion.Select(accessible, null, Environment.TickCount64),
                        Environment.TickCount64), accessibleMessage, "reading-text");
                }
                else
                {
                    // Without models the status is model-unavailable; otherwise the capture's own
                    // error or a waiting message, and a blocked probe reason overrides both with
                    // capture-unavailable.
                    string message = ocr is null
                        ? "本地识别模型加载失败，当前仍在自动尝试读取可访问歌词文字。"
                        : capture.Error.Length > 0 ? capture.Error : "已定位歌词窗口，正在等待画面。";
                    string status = ocr is null ? "model-unavailable" : "waiting-frame";
                    if (ProbeBlockedMessage() is { } blocked)
                    {
                        message = blocked;
                        status = "capture-unavailable";
                    }
                    // A hidden window is expected to expose neither pixels nor text.
                    if (capture.WaitingForVisibility)
                    {
                        Publish(gate.Suspend(), capture.Error, "window-not-visible");
                    }
                    else
                    {
                        // Non-isolated captures that recovery judges stalled are dropped and
                        // rebuilt on the next pass; the isolated method is left alone.
                        if (capture.Method != WindowFrameMethod.IsolatedWindow &&
                            recovery.ShouldRebuild(Environment.TickCount64))
                        {
                            ResetSession();
                            state.Diagnostics.Reconnect();
                            message = "窗口捕获已中断，正在自动重新连接。";
                            status = "capture-reconnecting";
                        }
                        // Advance moves the gate's clock on with no observation.
                        Publish(gate.Advance(Environment.TickCount64), message, status);
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure except out-of-memory is recorded under the last stage reached. The
                // capture is dropped and the probe stopped so the next pass starts clean.
                state.Diagnostics.Fault(stage, ex, Environment.TickCount64);
                ResetSession();
                if (health.IsProbing) StopProbe(Environment.TickCount64);
                // Text already read this pass is still published. Otherwise the message names the
                // failure's type, using the inner exception's type for native interop errors.
                if (accessible is not null)
                {
                    Publish(gate.Observe(fusion.Select(accessible, null, Environment.TickCount64),
                        Environment.TickCount64), accessibleMessage, "reading-text");
                }
                else
                {
                    Publish(gate.Observe(null, Environment.TickCount64),
                        "自动抓取暂不可用：" + (ex is NativeInteropException native
                            ? native.InnerException?.GetType().Name ?? ex.GetType().Name
                            : ex.GetType().Name) + "，正在重试。",
                        "capture-unavailable");
                }
                // This wait adds to the regular 160 ms one below: 800 ms when no text was read,
                // 160 ms when it was.
                try { await Task.Delay(accessible is null ? 800 : 160, token); }
                catch (OperationCanceledException) { break; }
            }
            try { await Task.Delay(160, token); }
            catch (OperationCanceledException) { break; }
            accessible = null;
        }
    }

    /// <summary>
    /// Runs OCR on one frame and returns an Ocr observation, or null when no line survives
    /// selection. Lines below 0.78 confidence are dropped before spatial selection. Flow is
    /// vertical only when every selected line is vertical, so one horizontal line among two makes
    /// it Horizontal. The observation's confidence is the lowest of the selected lines, and
    /// analysis and timing are recorded even when null is returned.
    /// </summary>
    private LyricObservation? Recognize(CapturedPixels image, WindowCapture backend,
        WindowCandidate candidate, bool progress)
    {
        long start = Stopwatch.GetTimestamp();
        var recognized = ocr!.Read(new OcrImage(image.Width, image.Height, image.Bgra));
        var selected = SpatialLyricSelector.Select(
            recognized.Where(static x => x.Confidence >= 0.78).ToArray(),
            image.Width, image.Height);
        Dump(image, recognized, selected, backend, candidate);
        var flow = selected.Count > 0 && selected.All(static x => x.Vertical)
            ? LyricFlow.Vertical : LyricFlow.Horizontal;
        var initial = new LyricPresentation(flow, selected.Select(x => new LyricLine(
            x.Text, new LyricTextBox(x.Left, x.Top, x.Right, x.Bottom))).ToArray());
        var presentation = progress
            ? highlighter.Analyze(image.Width, image.Height, image.Bgra, initial,
                Environment.TickCount64)
            : initial;
        state.Analysis.Observe(recognized.Count, selected.Count,
            presentation.Lines.Count(static x => x.Progress is not null),
            flow, backend.Method, backend.IsolationFailure);
        state.Diagnostics.Ocr(Stopwatch.GetElapsedTime(start).TotalMilliseconds, recognized.Count, selected.Count);
        return selected.Count == 0 ? null : new LyricObservation(sourceId, candidate.Profile.Id,
            string.Join('\n', selected.Select(static x => x.Text)),
            selected.Min(static x => x.Confidence), ExtractionKind.Ocr, presentation);
    }

    private static bool IsVerifiedLyricWindow(WindowCandidate candidate) =>
        CaptureBackendPolicy.IsVerifiedLyricWindow(candidate);

    /// <summary>
    /// Faults of the graphics capture setup steps are reported under the capture-open stage, all
    /// others under the capture-frame stage.
    /// </summary>
    private void ReportCaptureFault(Exception ex) =>
        state.Diagnostics.Fault(ex is NativeInteropException { Operation: >= NativeOperation.CaptureItemFactory and <= NativeOperation.CaptureSessionStart }
            ? DiagnosticStage.CaptureOpen : DiagnosticStage.CaptureFrame,
            ex, Environment.TickCount64);

    /// <summary>
    /// Only the protected, restricted and affinity-unavailable reasons block reading; any other
    /// reason returns null and leaves the normal message in place.
    /// </summary>
    private string? ProbeBlockedMessage() => lastProbeReason switch
    {
        "ProtectedWindow" or "CaptureRestricted" =>
            "当前歌词窗口限制画面读取，正在等待可访问的歌词文字。",
        "AffinityUnavailable" =>
            "暂时无法确认歌词窗口的画面读取权限，正在等待可访问的歌词文字。",
        _ => null
    };

    /// <summary>
    /// Fusion picks between text and pixels, then the gate decides what is visible. When nothing
    /// was read and a blocked reason is known, that reason is published instead. Status is tracking
    /// when visible, ocr-unreliable when nothing was selected, and text-pending when a reading
    /// exists but the gate has not shown it yet.
    /// </summary>
    private void PublishReading(LyricObservation? pixels, LyricObservation? accessible,
        string accessibleMessage, WindowCandidate candidate, WindowFrameMethod method)
    {
        var selected = fusion.Select(accessible, pixels, Environment.TickCount64);
        var words = gate.Observe(selected, Environment.TickCount64);
        string? blocked = ProbeBlockedMessage();
        if (accessible is null && selected is null && blocked is not null)
        {
            Publish(words, blocked, "capture-unavailable");
            return;
        }
        Publish(words,
            accessible is not null ? accessibleMessage
                : selected is null ? "当前字形未可靠识别，正在自动重试。"
                : candidate.Profile.Name + (method == WindowFrameMethod.IsolatedWindow ? " · 独立窗口读取歌词"
                    : method == WindowFrameMethod.VisibleWindow ? " · 兼容读取与杂字筛选"
                    : " · 本地识别桌面歌词"),
            words.Visible ? "tracking" : selected is null ? "ocr-unreliable" : "text-pending");
    }

    /// <summary>
    /// A null previous frame counts as different, so the first frame after a reset always registers
    /// as changed.
    /// </summary>
    private static bool SamePixels(CapturedPixels a, CapturedPixels? b) =>
        b is not null && a.Width == b.Width && a.Height == b.Height &&
        a.Bgra.AsSpan().SequenceEqual(b.Bgra);

    /// <summary>
    /// Every publish is tagged with the current capture generation so the receiver can tell which
    /// session it belongs to.
    /// </summary>
    private void Publish(LyricState words, string message, string status)
    {
        state.Diagnostics.Status(status);
        state.Publish(words, message, captureGeneration, status);
    }

    /// <summary>
    /// Drops only the primary capture; the probe, trackers and source identity are kept.
    /// </summary>
    private void ResetSession()
    {
        capture?.Dispose();
        capture = null;
    }

    /// <summary>
    /// Disposes any probe, suspends its gate and ends the probing window in the health policy; safe
    /// to call with no probe present.
    /// </summary>
    private void StopProbe(long now)
    {
        probe?.Dispose();
        probe = null;
        probeGate.Suspend();
        health.CompleteProbe(now);
    }

    /// <summary>
    /// Returns to a no-source state so the next selected window is treated as new. lastQuery 0 lets
    /// the next pass start an accessibility query at once, and health restarts its timing from now.
    /// </summary>
    private void DisposeCapture()
    {
        ResetSession();
        StopProbe(Environment.TickCount64);
        highlighter.Reset();
        fusion.Reset();
        held = null;
        lastPixels = null;
        sourceId = "";
        lastQuery = 0;
        lastAccessible = long.MinValue;
        lastProbeReason = "NotAttempted";
        handle = 0;
        captureProcessId = 0;
        health.Begin(Environment.TickCount64);
    }

    /// <summary>
    /// Releases captures and the OCR models; the models are not rebuilt after this.
    /// </summary>
    public void Dispose()
    {
        DisposeCapture();
        ocr?.Dispose();
    }

    /// <summary>
    /// Writes each dumped frame as raw BGRA bytes plus JSON metadata named f01 to f30. The count
    /// rises before writing, so a failed write still uses one of the 30 slots. Relaxed escaping
    /// keeps non-ASCII lyric text readable in the JSON.
    /// </summary>
    private void Dump(CapturedPixels image, IReadOnlyList<OcrLine> recognized, IReadOnlyList<OcrLine> selected,
        WindowCapture backend, WindowCandidate candidate)
    {
        if (string.IsNullOrEmpty(dumpDir) || dumpCount >= 30) return;
        long now = Environment.TickCount64;
        if (now - lastDump < 2000) return;
        lastDump = now;
        dumpCount++;
        try
        {
            Directory.CreateDirectory(dumpDir);
            string prefix = Path.Combine(dumpDir, $"f{dumpCount:00}");
            File.WriteAllBytes(prefix + ".bgra", image.Bgra);
            using var meta = File.Create(prefix + ".json");
            using var json = new Utf8JsonWriter(meta, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            json.WriteStartObject();
            json.WriteNumber("width", image.Width);
            json.WriteNumber("height", image.Height);
            json.WriteString("method", backend.Method.ToString());
            json.WriteString("profile", candidate.Profile.Id);
            json.WriteString("title", candidate.Window.Title);
            json.WriteString("cls", candidate.Window.ClassName);
            json.WriteBoolean("layered", candidate.Window.Layered);
            json.WriteNumber("dpi", candidate.Window.Dpi);
            foreach (var (name, set) in new (string, IReadOnlyList<OcrLine>)[]
                { ("recognized", recognized), ("selected", selected) })
            {
                json.WriteStartArray(name);
                foreach (var x in set)
                {
                    json.WriteStartObject();
                    json.WriteString("text", x.Text);
                    json.WriteNumber("conf", Math.Round(x.Confidence, 3));
                    json.WriteString("box", $"{x.Left},{x.Top},{x.Right},{x.Bottom}");
                    json.WriteBoolean("vertical", x.Vertical);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
            }
            json.WriteEndObject();
            json.Flush();
        }
        catch (Exception)
        {
            // Diagnostic output must never alter the capture/OCR result.
        }
    }
}
