/*
 * Turns a stream of audio peaks into a 0–1 pulse that jumps on loud or sudden samples and
 * otherwise decays to 82% per call.
 */
namespace QuaveRel.Core;

public sealed class BeatEnvelope
{
    double slow;
    double agcLevel = 0.05, agcOnset = 0.02;
    double env;

    public double Push(double peak)
    {
        var x = double.IsFinite(peak) ? Math.Clamp(peak, 0, 1) : 0;
        slow += (x - slow) * 0.06;
        var onset = Math.Max(0, x - slow * 1.05);
        agcLevel = Math.Max(agcLevel * 0.997, Math.Max(x, 0.05));
        agcOnset = Math.Max(agcOnset * 0.995, Math.Max(onset, 0.02));
        var level = x / agcLevel;
        // Level and onset are scaled by slowly decaying maxima, so a peak equal to the current
        // level maximum gives a drive of at least 0.4.
        var drive = Math.Clamp(0.4 * level * level + 0.6 * onset / agcOnset, 0, 1);
        env = drive > env ? drive : env * 0.82;
        return Math.Round(env, 2);
    }

    public void Reset() { slow = 0; agcLevel = 0.05; agcOnset = 0.02; env = 0; }
}
