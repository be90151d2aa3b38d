/*
 * Tells an unchanged lyric from a stalled capture. The direct window capture delivers a frame only
 * when the window repaints, so a missing frame is normal while the lyric stands still. After a
 * quiet spell the loop rebuilds the capture once (a quiet refresh), which makes Windows send the
 * current picture; if that picture differs from the last one, a repaint was missed. A capture that
 * delivers nothing at all, from Begin or after a refresh, has stalled and is rebuilt.
 */
namespace QuaveRel.Windows;

public sealed class CaptureRecovery
{
    /// <summary>
    /// Time without a frame after which one quiet refresh is asked for; shorter than the 2000 ms after
    /// which CaptureHealthPolicy counts the capture stale, so a still lyric starts no probe.
    /// </summary>
    public const int QuietRefreshMs = 1500;
    /// <summary>After a refresh revealed a missed repaint, the next quiet refresh comes sooner.</summary>
    public const int MissedRepaintRefreshMs = 1000;
    /// <summary>Time a fresh capture may take to deliver its first frame before it counts as stalled.</summary>
    public const int StallMs = 2000;

    /// <summary>
    /// waitSince is when the current wait for a frame began: Begin, a refresh or a rebuild.
    /// </summary>
    private long waitSince, lastFrame;
    private bool hasFrame;
    private int quietMs = QuietRefreshMs;

    /// <summary>True from a quiet refresh until the next frame arrives.</summary>
    public bool Refreshing { get; private set; }

    public void Begin(long now)
    {
        waitSince = now;
        hasFrame = false;
        Refreshing = false;
        quietMs = QuietRefreshMs;
    }

    public void Frame(long now, bool missedRepaint)
    {
        if (Refreshing) quietMs = missedRepaint ? MissedRepaintRefreshMs : QuietRefreshMs;
        lastFrame = now;
        hasFrame = true;
        Refreshing = false;
    }

    /// <summary>
    /// The last frame still stands for the window: a frame has come, and no refresh has gone
    /// unanswered for StallMs.
    /// </summary>
    public bool IsUnchanged(long now) => hasFrame && !(Refreshing && now - waitSince >= StallMs);

    /// <summary>True once per quiet spell; the caller then rebuilds the capture.</summary>
    public bool ShouldRefresh(long now)
    {
        if (!hasFrame || Refreshing || now - lastFrame < quietMs) return false;
        Refreshing = true;
        waitSince = now;
        return true;
    }

    /// <summary>
    /// True when the wait for a frame has lasted StallMs; the wait then starts again, as for the
    /// rebuilt capture.
    /// </summary>
    public bool ShouldRebuild(long now)
    {
        if ((hasFrame && !Refreshing) || now - waitSince < StallMs) return false;
        Begin(now);
        return true;
    }
}
