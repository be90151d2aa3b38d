/*
 * Tracks whether window capture still yields usable frames and decides when to run a bounded probe
 * of a stale or blank capture. Begin resets the state, Observe takes each frame's quality from
 * Classify, and TryStartProbe opens a probe of at most 3 samples within 5000 ms. TryTakeProbeSlot
 * hands out sample slots, ProbeReply shortens the wait after a frame arrives, and CompleteProbe
 * ends the probe and blocks another for 30 seconds. The class has no locking of its own.
 */
namespace QuaveRel.Core;

public sealed class CaptureHealthPolicy
{
    /// <summary>
    /// degradedSince of -1 means no degraded run is in progress.
    /// </summary>
    private long lastFrame, nextEligible, probeDeadline, nextProbeSample, degradedSince = -1;
    private int degradedFrames, probeSamples;
    private bool probing;

    public bool IsProbing => probing;
    public void Begin(long now)
    {
        lastFrame = now; degradedSince = -1; degradedFrames = probeSamples = 0;
        // A probe may start at once, but since lastFrame is now, staleness cannot trigger for 2000
        // ms.
        nextEligible = now; probing = false;
    }
    public void Observe(long now, CaptureFrameQuality quality)
    {
        // Invalid frames do not refresh lastFrame, so a stream of them lets capture go stale.
        if (quality == CaptureFrameQuality.Invalid) return;
        lastFrame = now;
        if (quality == CaptureFrameQuality.Degraded)
        {
            if (degradedSince < 0) degradedSince = now;
            degradedFrames = Math.Min(8, degradedFrames + 1);
        }
        else
        {
            degradedSince = -1;
            degradedFrames = 0;
        }
    }
    public bool TryStartProbe(long now, bool verifiedLyricWindow, bool trustedAccessibleText)
    {
        if (probing || !verifiedLyricWindow || trustedAccessibleText || now < nextEligible) return false;
        bool stale = now - lastFrame >= 2000;
        // A degraded run starting at 1000 with 8 degraded frames qualifies at now 3000.
        bool prolongedDegraded = degradedFrames >= 8 && degradedSince >= 0 && now - degradedSince >= 2000;
        if (!stale && !prolongedDegraded) return false;
        probing = true;
        probeSamples = 0;
        probeDeadline = now + 5000;
        nextProbeSample = now;
        return true;
    }
    public bool TryTakeProbeSlot(long now)
    {
        // Without replies, a probe started at 0 gets slots at 0, 2000 and 4000 before the 5000
        // deadline.
        if (!probing || probeSamples >= 3 || now >= probeDeadline || now < nextProbeSample) return false;
        probeSamples++;
        nextProbeSample = now + 2000;
        return true;
    }
    /// <summary>
    /// A reply with a frame brings the next slot to 160 ms from now, so the remaining samples
    /// follow quickly.
    /// </summary>
    public void ProbeReply(long now, bool hasFrame) { if (probing && hasFrame) nextProbeSample = now + 160; }
    public int RemainingProbeMilliseconds(long now) => probing
        ? (int)Math.Clamp(probeDeadline - now, 0, 5000) : 0;
    public bool ProbeExhausted(long now) => probing && (probeSamples >= 3 || now >= probeDeadline);
    /// <summary>
    /// ProbeExhausted does not clear probing; only this call ends a probe and sets the 30-second
    /// cooldown.
    /// </summary>
    public void CompleteProbe(long now) { probing = false; nextEligible = now + 30_000; }

    public static CaptureFrameQuality Classify(int width, int height, ReadOnlySpan<byte> bgra)
    {
        long pixels = (long)width * height;
        // 2048x2048 passes the 4 Mi-pixel cap while 4096x2048 does not, and the buffer must hold
        // exactly 4 bytes per pixel.
        if (width < 2 || height < 2 || width > 8192 || height > 8192 || pixels > 4L * 1024 * 1024 || pixels * 4 != bgra.Length)
        {
            return CaptureFrameQuality.Invalid;
        }
        // Degraded means every pixel is fully transparent or every pixel is opaque black; the loop
        // returns Content once both flags are false.
        bool transparent = true, black = true;
        for (int i = 0; i < bgra.Length; i += 4)
        {
            if (bgra[i + 3] != 0) transparent = false;
            if (bgra[i + 3] != 255 || bgra[i] != 0 || bgra[i + 1] != 0 || bgra[i + 2] != 0) black = false;
            if (!transparent && !black) return CaptureFrameQuality.Content;
        }
        return CaptureFrameQuality.Degraded;
    }
}
