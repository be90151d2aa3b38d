/*
 * Covers choosing which player window to capture and the policies around that capture. It tests
 * profile matching and ranking of window snapshots, the automatic selector driven by playback
 * levels, mapping audio processes onto window processes through parent links, and the capture
 * backend and health rules. It also tests small helpers for accessible text, beat levels, song
 * titles, media sessions, product-name caching and worker shutdown. Time is passed in as plain
 * numbers, so each case steps the clock by hand.
 */
using System.Runtime.InteropServices;
using QuaveRel.Core;

namespace QuaveRel.Tests;

public class SourceSelectionTests
{
    /// <summary>
    /// By default the window is a layered 800×100 window of class LyricWnd owned by process 10.
    /// </summary>
    internal static WindowSnapshot Window(long handle, string process, string title = "桌面歌词", int pid = 10,
        int width = 800, int height = 100, bool layered = true, string cls = "LyricWnd") =>
        new(handle, process, "", title, cls, width, height, true, false, layered, pid);

    private static PlaybackSnapshot Audible(long at, params int[] pids) =>
        new(at, true, pids.Select(p => new PlaybackLevel(p, true, 0.5, false)).ToArray());

    [Fact]
    public void ProfilesMatchProcessOrProductAndRankNeedsALyricShape()
    {
        Assert.Equal("netease", PlayerProfiles.Match(Window(1, "CloudMusic.exe"))!.Id);
        Assert.Equal("qqmusic", PlayerProfiles.Match(Window(1, "x") with { Product = "QQ Music Player" })!.Id);
        Assert.Null(PlayerProfiles.Match(Window(1, "notepad")));
        // The default kugou window scores 18. Another title, or losing both the layered style and
        // the lyric class, yields no candidate.
        Assert.Equal(18, CandidateSelector.Rank(Window(1, "kugou"))!.Score);
        Assert.Null(CandidateSelector.Rank(Window(1, "kugou", title: "歌词设置")));
        Assert.Null(CandidateSelector.Rank(Window(1, "kugou", title: "main", layered: false, cls: "MainWnd")));
        // A lead of under three points is ambiguous.
        Assert.Null(CandidateSelector.Select([Window(1, "kugou"), Window(2, "kugou")]));
    }

    [Fact]
    public void AutomaticSelectorFollowsTheAudiblePlayerAndResistsBriefChallengers()
    {
        var selector = new AutomaticSourceSelector();
        WindowSnapshot[] windows = [Window(1, "kugou", pid: 10), Window(2, "cloudmusic", pid: 20)];
        Assert.Equal(1, selector.Select(windows, Audible(0, 10), 0)!.Window.Handle);
        // Process 20 becomes audible at 1000, but window 1 is kept until the challenger has lasted
        // 500 ms, so the switch happens at 1500.
        Assert.Equal(1, selector.Select(windows, Audible(1000, 20), 1000)!.Window.Handle);
        Assert.Equal(2, selector.Select(windows, Audible(1500, 20), 1500)!.Window.Handle);
        // Two audible players: the foreground one wins once it has held for 500 ms; a pinned player bypasses audio.
        Assert.Equal(2, selector.Select(windows, Audible(2000, 10, 20), 2000, foregroundProcessId: 10)!.Window.Handle);
        Assert.Equal(1, selector.Select(windows, Audible(2500, 10, 20), 2500, foregroundProcessId: 10)!.Window.Handle);
        Assert.Equal(2, selector.Select(windows, new(0, false, []), 2100, preferredPlayer: "netease")!.Window.Handle);
        // One player with windows while another known player sounds: nothing is followed.
        Assert.Null(new AutomaticSourceSelector().Select([Window(1, "kugou", pid: 10), Window(3, "cloudmusic", "main", 20, layered: false, cls: "MainWnd")], Audible(0, 20), 0));
    }

    [Fact]
    public void PlaybackIsMappedThroughParentProcessesToPlayerWindows()
    {
        WindowSnapshot[] windows = [Window(1, "kugou", pid: 10), Window(2, "kugou", pid: 11)];
        var raw = new PlaybackSnapshot(5, true, [new PlaybackLevel(99, true, 0.3, false), new PlaybackLevel(7, true, 0.1, false)]);
        // The parent chain 99 → 50 → 10 reaches a window process. Processes 7 and 8 point at each
        // other and never do, so only the 0.3 level survives, and it is given to both kugou
        // processes, 10 and 11.
        var mapped = PlaybackProcessMap.Map(raw, windows, new Dictionary<int, int> { [99] = 50, [50] = 10, [7] = 8, [8] = 7 });
        Assert.Equal([10, 11], mapped.Levels.Select(l => l.ProcessId));
        Assert.All(mapped.Levels, l => Assert.Equal(0.3, l.Peak));
    }

    [Fact]
    public void BackendPolicyIsolatesOnlyAVerifiedWindowsItemFailure()
    {
        var candidate = CandidateSelector.Rank(Window(1, "kugou"))!;
        Assert.True(CaptureBackendPolicy.IsVerifiedLyricWindow(candidate));
        var itemFailure = new NativeInteropException(NativeOperation.CaptureItemCreate, new COMException("x", unchecked((int)0x80004005)));
        Assert.True(CaptureBackendPolicy.CanIsolateItemFailure(candidate, itemFailure));
        // The same COM error cannot be isolated when it is raised during session start; only a
        // failure at item creation can.
        Assert.False(CaptureBackendPolicy.CanIsolateItemFailure(candidate, new NativeInteropException(NativeOperation.CaptureSessionStart, itemFailure.InnerException!)));
        Assert.False(CaptureBackendPolicy.IsVerifiedLyricWindow(candidate with { Profile = PlayerProfiles.All[1] }));
        Assert.Equal(NativeOperation.None, new NativeInteropException((NativeOperation)99, new Exception()).Operation);
    }

    [Fact]
    public void HealthPolicyProbesAStaleVerifiedCaptureWithinItsBudget()
    {
        var health = new CaptureHealthPolicy();
        health.Begin(0);
        // No probe starts before 2000 has passed since Begin. At 2000, a probe starts only when
        // the third argument is false.
        Assert.False(health.TryStartProbe(1999, true, false));
        Assert.False(health.TryStartProbe(2000, true, true));
        Assert.True(health.TryStartProbe(2000, true, false));
        Assert.True(health.TryTakeProbeSlot(2000));
        // A second slot is refused until a reply arrives. After the reply at 2100, slots are
        // granted at 2260 and 4260, and then the probe counts as exhausted.
        Assert.False(health.TryTakeProbeSlot(2100));
        health.ProbeReply(2100, hasFrame: true);
        Assert.True(health.TryTakeProbeSlot(2260));
        Assert.True(health.TryTakeProbeSlot(4260));
        Assert.True(health.ProbeExhausted(4260));
        health.CompleteProbe(4300);
        // After the probe completes at 4300, the next one waits until 34300.
        Assert.False(health.TryStartProbe(34299, true, false));
        Assert.True(health.TryStartProbe(34300, true, false));
        // A 2×2 frame needs 16 bytes: 15 bytes is invalid, a blank 16-byte frame is degraded, and
        // differing pixels count as content.
        Assert.Equal(CaptureFrameQuality.Invalid, CaptureHealthPolicy.Classify(2, 2, new byte[15]));
        Assert.Equal(CaptureFrameQuality.Degraded, CaptureHealthPolicy.Classify(2, 2, new byte[16]));
        Assert.Equal(CaptureFrameQuality.Content, CaptureHealthPolicy.Classify(2, 2, [0, 0, 0, 255, 9, 9, 9, 255, 0, 0, 0, 0, 0, 0, 0, 0]));
    }

    [Fact]
    public void AccessibleTextKeepsTwoLyricLinesAndRefusesOtherDisplays()
    {
        // The null, the repeated line, the link and the first entry are dropped, leaving two lines
        // joined by a newline.
        Assert.Equal("第一句\n第二句", AccessibleLyricText.Read(["关闭", null, "第一句", "第一句", "http://x", "第二句"]));
        Assert.Null(AccessibleLyricText.Read(["一", "二三", "四五", "六七"]));
        Assert.Null(AccessibleLyricText.Read([new string('a', 245)]));
        Assert.Null(AccessibleLyricText.Read(["设置", "播放"]));
    }

    [Fact]
    public void BeatEnvelopeJumpsOnOnsetsAndDecaysAndTheGateWritesSilenceOnce()
    {
        var envelope = new BeatEnvelope();
        var hit = envelope.Push(0.8);
        Assert.True(hit >= 0.4);
        // An onset of 0.8 lifts the envelope to at least 0.4, and the following silence lets it
        // fall. After Reset, NaN gives 0.
        Assert.True(envelope.Push(0) < hit);
        envelope.Reset();
        Assert.Equal(0, envelope.Push(double.NaN));
        var gate = new BeatGate();
        Assert.False(gate.ShouldWrite(null, 0));
        Assert.True(gate.ShouldWrite(0.5, 0));
        // A change of 0.005 only 100 after the last write is held back, but it is written at 200.
        Assert.False(gate.ShouldWrite(0.505, 100));
        Assert.True(gate.ShouldWrite(0.505, 200));
        // Silence is written once when it begins and then suppressed.
        Assert.True(gate.ShouldWrite(null, 300));
        Assert.False(gate.ShouldWrite(null, 400));
    }

    [Fact]
    public void SongTitlesAndMediaSessionPickFollowThePlayer()
    {
        // For netease, the artist follows the last " - ", so "Song - A" stays as the title.
        Assert.Equal(new SongInfo("Song - A", "Band"), SongTitles.Parse("netease", "Song - A - Band"));
        Assert.Null(SongTitles.Parse("netease", "网易云音乐"));
        Assert.Null(SongTitles.Parse("kugou", "Song - Band"));
        // The title is read from the window whose process matches the requested player, here
        // cloudmusic for netease.
        Assert.Equal("Song", SongTitles.FromWindows("netease", [Window(1, "kugou", "X - Y"), Window(2, "cloudmusic", "Song - Band")])!.Title);
        MediaSessionPick.Candidate[] sessions = [new("kugou", false, true), new("netease", true, false), new("qqmusic", true, true)];
        Assert.Equal(1, MediaSessionPick.Choose(sessions, "netease"));
        Assert.Equal(2, MediaSessionPick.Choose(sessions, "kugou"));
        Assert.Equal(0, MediaSessionPick.Choose([new("kugou", false, false), new("x", false, true)] , "kugou"));
        Assert.Equal(-1, MediaSessionPick.Choose([], "kugou"));
    }

    [Fact]
    public void ProductCacheReusesAReadForTheSameProcessUntilItExpires()
    {
        var cache = new ProcessProductCache();
        var reads = 0;
        ProcessProductRead Read() { reads++; return new(true, "酷狗"); }
        var id = new ProcessMetadataIdentity(5, "kugou", 100);
        Assert.Equal("酷狗", cache.Read(id, 0, Read));
        // A repeat read of the same identity before 5000 is served from the cache.
        cache.Read(id, 4999, Read);
        Assert.Equal(1, reads);
        cache.Read(id, 5000, Read);
        // At 5000 the entry has expired, and a different start time counts as a different process,
        // so both calls read again.
        cache.Read(id with { StartedAtUtcTicks = 200 }, 5001, Read);
        Assert.Equal(3, reads);
        Assert.Equal("", cache.Read(null, 0, () => new(false, "x")));
        cache.Read(id with { ProcessId = 6 }, 6000, () => new(false, ""));
        // A failed read is not kept, so the next read for process 6 calls the reader again.
        cache.Read(id with { ProcessId = 6 }, 7000, Read);
        Assert.Equal(4, reads);
    }

    [Fact]
    public async Task WorkerLifetimeReleasesAfterTheWorkerEndsEvenPastTheGrace()
    {
        var released = 0;
        // A faulted worker still counts as ended, so StopAsync returns true and release runs.
        Assert.True(await WorkerLifetime.StopAsync(Task.FromException(new InvalidOperationException()), () => released++, TimeSpan.FromSeconds(1)));
        var slow = new TaskCompletionSource();
        // A worker that outlives the 20 ms grace makes StopAsync return false without releasing;
        // release runs later, once the task completes.
        Assert.False(await WorkerLifetime.StopAsync(slow.Task, () => released++, TimeSpan.FromMilliseconds(20)));
        Assert.Equal(1, released);
        slow.SetResult();
        await Task.Delay(50);
        Assert.Equal(2, released);
    }
}
