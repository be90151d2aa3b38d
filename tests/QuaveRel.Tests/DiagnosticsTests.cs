/*
 * Drives each diagnostics type through a short script of calls with explicit millisecond
 * timestamps, then checks its snapshot or description text. The expected figures therefore follow
 * from those timestamps and not from the clock. Capture, bridge, editor, output, analysis and
 * performance state live only in memory. The journal and report tests write into fresh temporary
 * folders and delete them in finally blocks, so no files outlive a test.
 */
using System.Text.Json;
using QuaveRel.Core;

namespace QuaveRel.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void CaptureDiagnosticsCountsAPollAndRecordsFaultsWithTheirOperation()
    {
        // The constructor takes the start time 1000, so the snapshot at 3000 should report
        // UptimeMs 2000 and the fault raised at 2500 should be stamped 1500, both measured from
        // the start.
        var diagnostics = new CaptureDiagnostics(1000);
        var lyric = SourceSelectionTests.Window(1, "kugou", pid: 10);
        // Two windows are observed, but only the ranked lyric window is expected in the snapshot.
        // The playback level for pid 10 is audible, so that window counts as the one audible
        // player.
        diagnostics.ObserveWindows([lyric, SourceSelectionTests.Window(2, "notepad")], CandidateSelector.Rank(lyric),
            new PlaybackSnapshot(1900, true, [new PlaybackLevel(10, true, 0.5, false)]), 2000);
        diagnostics.Frame();
        diagnostics.Ocr(12, 5, 7);
        // A NaN duration is expected to drop the whole call, its line counts included, so timing
        // and line figures come from the first call alone.
        diagnostics.Ocr(double.NaN, 9, 9);
        diagnostics.Status("waiting-frame");
        // A repeated status is not a change: two identical calls give one status change and one
        // waiting-frame entry.
        diagnostics.Status("waiting-frame");
        // The fault keeps the exception's type name, its HResult written as a hex string, and the
        // operation carried by the interop exception.
        diagnostics.Fault(DiagnosticStage.CaptureOpen, new NativeInteropException(NativeOperation.CaptureSessionCreate,
            new InvalidOperationException { HResult = unchecked((int)0x80004005) }), 2500);
        var s = diagnostics.Snapshot(3000);
        Assert.Equal((1, 1, "kugou", 1, true), (s.Polls, s.CandidatePolls, s.SelectedPlayer, s.AudiblePlayers, s.Windows.Single().Audible));
        Assert.Equal((1, 5, 5, 1, 1, 2000), (s.OcrTiming.Count, s.OcrReturnedLines, s.OcrAcceptedLines, s.StatusChanges, s.WaitingFrameEntries, s.UptimeMs));
        Assert.Equal(new DiagnosticFault(DiagnosticStage.CaptureOpen, "InvalidOperationException", "0x80004005", 1500, NativeOperation.CaptureSessionCreate), s.Faults.Single());
        Assert.Equal(DiagnosticStage.CaptureOpen, s.LastStage);
    }

    [Fact]
    public void BridgeDescribesTheEarliestMissingStep()
    {
        var bridge = new BridgeDiagnostics();
        Assert.Equal("OBS：等待来源连接", bridge.Describe(0));
        bridge.Connected(NativeBrowserStage.Connected, 0);
        Assert.Equal("OBS：已连接助手，等待创建透明页", bridge.Describe(100));
        bridge.Connected(NativeBrowserStage.Created, 100);
        bridge.OverlayLoaded();
        bridge.StateRequested(200);
        // An unknown report name is refused and returns false; a known one is accepted.
        Assert.False(bridge.Report("bogus", 300));
        Assert.True(bridge.Report("displayed", 300));
        Assert.Equal("OBS：透明页已绘制文字", bridge.Describe(400));
        // At 400 the drawn-text description still holds, but by 4101, far past the last activity,
        // the bridge is described as disconnected.
        Assert.Equal("OBS：来源连接已中断，等待重连", bridge.Describe(4101));
    }

    [Fact]
    public void EditorSummaryAndNativeOutputDescribeTheirState()
    {
        var editor = new EditorDiagnostics();
        Assert.Equal("本机网页自检尚无结果。", editor.CheckSummary());
        // The out-of-range status 704 is expected to be stored as 599, and on a successful
        // navigation the error argument 5 is not kept.
        editor.Navigation(true, 5, 704);
        Assert.Equal((EditorStage.Ready, 599, (int?)null), (editor.Snapshot().Stage, editor.Snapshot().NavigationHttpStatus, editor.Snapshot().NavigationError));
        editor.Checked([new(LocalCheckTarget.EditorHtml, 200, LocalCheckError.None)]);
        Assert.Equal("本机网页与接口自检通过。", editor.CheckSummary());
        // Each Checked call replaces the earlier result, so one timed-out target turns the summary
        // from passed to failed.
        editor.Checked([new(LocalCheckTarget.State, 0, LocalCheckError.Timeout)]);
        Assert.Equal("本机网页自检未通过，请导出诊断查看具体阶段。", editor.CheckSummary());

        var output = new NativeOutputDiagnostics();
        Assert.Equal("OBS：等待歌词来源连接", output.Describe(0));
        output.Connected();
        output.Sent(100, true, 1000);
        // A frame sent at 1000 still counts as sent at 2000; at 3001, 2001 ms later, the
        // description falls back to connected-and-waiting.
        Assert.Equal("OBS：已发送透明歌词画面", output.Describe(2000));
        Assert.Equal("OBS：已连接，等待原生透明画面", output.Describe(3001));
        // Free failure text is not kept as given; the snapshot reports the fixed label "unknown".
        output.Fault("disk");
        Assert.Equal("unknown", output.Snapshot(0).LastFailure);
    }

    [Fact]
    public void AnalysisAndPerformanceKeepBoundedFigures()
    {
        var analysis = new LyricAnalysisDiagnostics();
        analysis.Observe(99, 3, 5, LyricFlow.Vertical, WindowFrameMethod.IsolatedWindow, "caller text");
        // The second frame's values replace the first's, so RawRegions reads 1 rather than 99. The
        // frame is counted as rejected, and its reason becomes the isolation figure.
        analysis.Observe(1, 0, 0, LyricFlow.Vertical, WindowFrameMethod.IsolatedWindow, "Timeout");
        analysis.ObserveIsolation("BlankFrame");
        // An unrecognised probe reason is expected to read back as "Unavailable". Only the
        // attempted probe adds to ProbeRequests, which stays at 1.
        analysis.ObserveIsolation("nonsense", attempted: false);
        var a = analysis.Snapshot();
        Assert.Equal((2, 1, 1, 0, "Timeout", "Unavailable", 1), (a.Frames, a.RejectedFrames, a.RawRegions, a.SelectedLines, a.Isolation, a.LastProbeReason, a.ProbeRequests));
        // A region count of 99 is capped at 64 in the snapshot.
        analysis.Observe(99, 3, 5, LyricFlow.Vertical, WindowFrameMethod.IsolatedWindow, "x");
        Assert.Equal((64, 2, 2), (analysis.Snapshot().RawRegions, analysis.Snapshot().SelectedLines, analysis.Snapshot().KnownProgressLines));

        var performance = new RuntimePerformanceDiagnostics();
        // Twenty frames of 1 to 20 ms: the mean is 210 / 20 = 10.5, the 95th percentile is
        // expected at 19 and the maximum is 20.
        for (var i = 1; i <= 20; i++) performance.Render(i, 0, 10, 10, false);
        // A NaN render time is ignored, so the frame count stays at 20.
        performance.Render(double.NaN, 0, 10, 10, false);
        // The delay is taken as 130 − 16 = 114 ms, which is also the one delay over 100 ms.
        performance.UiTick(130, 16);
        performance.Hover(true);
        performance.PreviewFrame(PreviewPane.Hover, 100);
        // The hover frame at 100 is 50 ms old at the snapshot time of 150.
        var (render, ui, preview) = performance.Snapshot(150);
        Assert.Equal((20, 10.5, 19, 20), (render.Frames, render.AverageMs, render.P95Ms, render.MaxMs));
        Assert.Equal((114, 1), (ui.MaxDelayMs, ui.DelaysOver100Ms));
        Assert.Equal((1, 50L, true), (preview.HoverFrames, preview.LastHoverFrameAgeMs, preview.ExpectsHoverFrames));
    }

    [Fact]
    public async Task JournalWritesFiltersReadsBackAndTrimsItsFiles()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A 4096-byte cap and two files keep the journal small enough for sixty samples to
            // force a rollover within the test.
            var journal = new SessionJournal(folder, "1.0.0", maxFileBytes: 4096, maxFiles: 2);
            // Of the six settings, only Size, Color and Shadow are expected to survive. The NaN
            // number is stored as null.
            journal.Record(LogAction.StyleApplied, LogArea.Style, new Dictionary<LogSetting, string>
            {
                [LogSetting.Color] = "#b4cfe1", [LogSetting.ProgressColor] = "blue", [LogSetting.Shadow] = "True",
                [LogSetting.Smart] = "yes", [LogSetting.Size] = "86", [LogSetting.Font] = "comic"
            }, number: double.NaN);
            var error = new IOException("disk");
            journal.Record(LogAction.Fault, LogArea.Capture, error: error);
            // Recording the same error object a second time counts as one suppressed repeat, not a
            // second fault.
            journal.Record(LogAction.Fault, LogArea.Capture, error: error);
            for (var i = 0; i < 60; i++) journal.Record(LogAction.PerformanceSample, LogArea.Application, number: i);
            await journal.FlushAsync();
            var snapshot = journal.Snapshot();
            var styled = snapshot.Entries.Single(e => e.Action == LogAction.StyleApplied);
            Assert.Equal([LogSetting.Size, LogSetting.Color, LogSetting.Shadow], styled.Settings!.Keys.Order());
            Assert.Null(styled.Number);
            Assert.Equal((1, "healthy", 0), (snapshot.SuppressedRepeatedErrors, snapshot.StorageState, snapshot.DroppedEntries));
            Assert.Equal(63, snapshot.WrittenEntries);
            // The rollover may make more files, but the file count stays at the maxFiles limit of
            // 2.
            Assert.Equal(2, Directory.GetFiles(folder, "session-*.jsonl").Length);
            await journal.DisposeAsync();
            // A second journal on the same folder reads earlier sessions back, including the
            // SessionEnded entry written when the first journal was disposed.
            var reread = new SessionJournal(folder, null);
            Assert.Contains(reread.Snapshot().Entries, e => e.SessionId == journal.SessionId && e.Action == LogAction.SessionEnded);
            await reread.DisposeAsync();
            // A folder that can't be made fails every write, the fault entry's too; flushes still end.
            var blocked = new SessionJournal(Directory.GetFiles(folder)[0], null);
            await blocked.FlushAsync();
            // The timeout makes the test fail, rather than hang, if a flush never completes.
            await blocked.FlushAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(("degraded", 2), (blocked.Snapshot().StorageState, blocked.Snapshot().DroppedEntries));
            await blocked.DisposeAsync();
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task DiagnosticFileIsWrittenWholeAndNeverOverwritten()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.json");
        try
        {
            // A default report still serialises its nested bridge enum by name, so "Connected" is
            // expected as text.
            await DiagnosticFile.WriteNewAsync(path, new DiagnosticReport { CaptureStatus = "tracking" });
            var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            Assert.Equal((DiagnosticSchemaVersion.Current, "tracking", "Connected"), (json.GetProperty("SchemaVersion").GetInt32(),
                json.GetProperty("CaptureStatus").GetString(), json.GetProperty("Bridge").GetProperty("NativeBrowser").GetString()));
            // Writing to a path that already exists throws IOException. The single file left
            // afterwards shows that nothing was overwritten and no side file remains.
            await Assert.ThrowsAsync<IOException>(() => DiagnosticFile.WriteNewAsync(path, new DiagnosticReport()));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }
}
