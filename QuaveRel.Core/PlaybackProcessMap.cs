/*
 * Rewrites each audio playback level so it points at the process of a recognised player. It walks
 * up the parent-process chain until it finds a process that owns a window matching a player
 * profile. Levels that never reach a player are dropped.
 */
namespace QuaveRel.Core;

public static class PlaybackProcessMap
{
    public static PlaybackSnapshot Map(
        PlaybackSnapshot raw,
        System.Collections.Generic.IReadOnlyList<WindowSnapshot> windows,
        System.Collections.Generic.IReadOnlyDictionary<int, int> parents)
    {
        var eligible = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(windows, w => w.ProcessId > 0),
                    w => (w, Profile: PlayerProfiles.Match(w))),
                x => x.Profile is not null));
        var levels = new System.Collections.Generic.List<PlaybackLevel>();
        foreach (var level in raw.Levels)
        {
            var processId = level.ProcessId;
            string? profile = null;
            var seen = new System.Collections.Generic.HashSet<int>();
            // The walk stops after 16 steps, at a non-positive id, at an id already visited (which
            // breaks cycles), or at a process with no known parent.
            for (var depth = 0; depth < 16 && processId > 0 && seen.Add(processId); depth++)
            {
                profile = System.Linq.Enumerable.FirstOrDefault(
                    eligible, x => x.w.ProcessId == processId).Profile?.Id;
                if (profile is not null || !parents.TryGetValue(processId, out processId))
                {
                    break;
                }
            }
            if (profile is null)
            {
                continue;
            }
            // One level becomes one copy for each distinct process that has a window of the
            // matched profile. For example, a helper process whose parent owns a player window
            // yields a copy for every process of that player.
            foreach (var match in System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        eligible, x => x.Profile!.Id == profile),
                    x => x.w.ProcessId)))
            {
                levels.Add(level with { ProcessId = match });
            }
        }
        return raw with { Levels = levels };
    }
}
