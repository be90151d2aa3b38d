/*
 * Picks which media session to follow from a list of candidates and returns its index, or -1 when
 * the list is empty.
 */
namespace QuaveRel.Core;

public static class MediaSessionPick
{
    public sealed record Candidate(string Player, bool Playing, bool IsCurrent);

    public static int Choose(
        System.Collections.Generic.IReadOnlyList<Candidate> candidates,
        string preferPlayer)
    {
        if (candidates.Count == 0)
        {
            return -1;
        }
        // When any candidate is playing, paused candidates are skipped entirely. When none is
        // playing, every candidate competes.
        var anyPlaying = System.Linq.Enumerable.Any(candidates, c => c.Playing);
        var firstPlaying = -1;
        var preferredPlaying = -1;
        var currentPlaying = -1;
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (anyPlaying && !candidate.Playing)
            {
                continue;
            }
            if (firstPlaying < 0)
            {
                firstPlaying = i;
            }
            if (preferredPlaying < 0 &&
                !string.IsNullOrEmpty(preferPlayer) &&
                candidate.Player == preferPlayer)
            {
                preferredPlaying = i;
            }
            if (currentPlaying < 0 && candidate.IsCurrent)
            {
                currentPlaying = i;
            }
        }
        // The first candidate of the preferred player wins, then the first current one, then the
        // first one considered. For example, [paused preferred, playing other] returns 1 because
        // the paused match was skipped.
        return preferredPlaying >= 0
            ? preferredPlaying
            : currentPlaying >= 0 ? currentPlaying : firstPlaying;
    }
}
