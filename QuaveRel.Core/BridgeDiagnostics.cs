/*
 * Tracks how far the streaming overlay has got, from the helper pipe connecting, through the page
 * loading and requesting state, to the page reporting what it drew. Callers record events with
 * their own millisecond clock, and Snapshot and Describe turn the stored timestamps into ages
 * against the time passed in. Every mutable field is guarded by one lock, so events and readers
 * may come from different threads.
 */
namespace QuaveRel.Core;

public enum NativeBrowserStage { Connected, Unavailable, Created, Loaded, None }

public enum OverlayStage { None, Waiting, Displayed, FontError, StateError }

public sealed record BridgeDiagnosticSnapshot(
    long PipeConnections,
    long OverlayLoads,
    long StateRequests,
    long RendererReports,
    NativeBrowserStage NativeBrowser,
    OverlayStage Renderer,
    bool PageLoaded,
    long? LastPipeAgeMs,
    long? LastStateAgeMs,
    long? LastRendererAgeMs)
{
    public static readonly BridgeDiagnosticSnapshot Empty = new(0, 0, 0, 0, NativeBrowserStage.Connected, OverlayStage.None, false, null, null, null);
}

public sealed class BridgeDiagnostics
{
    readonly object sync = new();
    long connections, loads, requests, reports;
    long? pipeAt, stateAt, rendererAt;
    NativeBrowserStage browser;
    OverlayStage renderer;
    bool pageLoaded;

    void ClearPage()
    {
        pageLoaded = false;
        stateAt = rendererAt = null;
        renderer = OverlayStage.None;
    }

    public void Connected(NativeBrowserStage stage, long now)
    {
        lock (sync)
        {
            // A change of browser stage to Connected or Unavailable means any earlier page is
            // gone, so page progress is cleared; repeating the same stage keeps that progress.
            if (stage != browser && stage is NativeBrowserStage.Connected or NativeBrowserStage.Unavailable) ClearPage();
            connections++;
            browser = stage;
            pipeAt = now;
        }
    }

    public void OverlayLoaded()
    {
        lock (sync) { ClearPage(); loads++; pageLoaded = true; }
    }

    public void StateRequested(long now) { lock (sync) { requests++; stateAt = now; } }

    public bool Report(string stage, long now)
    {
        var parsed = stage switch
        {
            "waiting" => OverlayStage.Waiting,
            "displayed" => OverlayStage.Displayed,
            "font-error" => OverlayStage.FontError,
            "state-error" => OverlayStage.StateError,
            _ => OverlayStage.None
        };
        // Unknown stage strings are rejected without counting them or changing state.
        if (parsed == OverlayStage.None) return false;
        lock (sync) { reports++; renderer = parsed; rendererAt = now; }
        return true;
    }

    public BridgeDiagnosticSnapshot Snapshot(long now)
    {
        lock (sync)
        {
            return new BridgeDiagnosticSnapshot(connections, loads, requests, reports, browser, renderer, pageLoaded,
                Age(pipeAt), Age(stateAt), Age(rendererAt));
        }

        // Ages are clamped at zero, so a timestamp later than now reads as 0.
        long? Age(long? at) => at is null ? null : Math.Max(0, now - at.Value);
    }

    public string Describe(long now)
    {
        var snapshot = Snapshot(now);
        // Checks run in pipeline order, so the message names the earliest step that has not
        // happened yet or has gone stale for more than 4000 ms.
        if (snapshot.PipeConnections == 0) return "OBS：等待来源连接";
        if (snapshot.LastPipeAgeMs is > 4000) return "OBS：来源连接已中断，等待重连";
        if (snapshot.NativeBrowser == NativeBrowserStage.Unavailable) return "OBS：浏览器模块不可用，请安装含浏览器来源的OBS";
        if (snapshot.NativeBrowser == NativeBrowserStage.Connected) return "OBS：已连接助手，等待创建透明页";
        if (!snapshot.PageLoaded) return "OBS：已创建来源，等待加载透明页";
        if (snapshot.LastStateAgeMs is null or > 4000) return "OBS：透明页已加载，等待读取歌词";
        if (snapshot.LastRendererAgeMs is null or > 4000) return "OBS：已传递歌词状态，等待网页绘制反馈";
        return snapshot.Renderer switch
        {
            OverlayStage.Displayed => "OBS：透明页已绘制文字",
            OverlayStage.FontError => "OBS：艺术字体加载失败",
            OverlayStage.StateError => "OBS：透明页读取状态失败",
            _ => "OBS：透明页已连接，等待当前歌词"
        };
    }
}
