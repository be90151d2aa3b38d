/*
 * Decides whether a beat value is worth writing: near-identical values (a change under 0.01 within
 * 200 ms) are skipped, and a null is written only once after activity.
 */
namespace QuaveRel.Core;

public sealed class BeatGate
{
    double? last;
    long lastAt = long.MinValue / 2;
    bool idle = true;
    public bool ShouldWrite(double? value, long nowMs)
    {
        if (value is not double v)
        {
            if (idle) return false;
            idle = true;
            last = null;
            lastAt = nowMs;
            return true;
        }
        if (!idle && last is double previous && Math.Abs(previous - v) < 0.01 && nowMs - lastAt < 200) return false;
        idle = false;
        last = v;
        lastAt = nowMs;
        return true;
    }
}
