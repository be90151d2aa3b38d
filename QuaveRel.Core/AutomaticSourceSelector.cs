/*
 * Chooses which player's lyric window to follow on each poll, and keeps a sticky current choice so
 * brief ambiguity does not make the source flicker. Select must be called repeatedly with a rising
 * clock, because the handle and timestamp fields carry state between calls. With an explicit
 * player preference, the choice comes straight from CandidateSelector over that player's windows.
 * Otherwise candidates are grouped by player profile and narrowed by which processes are audible
 * and which one owns the foreground window.
 */
namespace QuaveRel.Core;

public sealed class AutomaticSourceSelector
{
    string preference = "auto";
    /// <summary>
    /// current is the followed window handle and pending is a challenger handle that must stay the
    /// choice for 500 ms after pendingSince; lastConfirmed times the last accepted choice for the
    /// 4000 ms grace period.
    /// </summary>
    long current, pending, lastConfirmed, pendingSince;
    public WindowCandidate? Select(IEnumerable<WindowSnapshot> windows, PlaybackSnapshot playback, long now, int foregroundProcessId = 0, string preferredPlayer = "auto")
    {
        if (preference != preferredPlayer)
        {
            current = pending = 0;
            preference = preferredPlayer;
        }
        var all = windows.ToArray();
        var candidates = all.Select(CandidateSelector.Rank).OfType<WindowCandidate>().ToArray();
        if (preferredPlayer != "auto")
        {
            var preferredCandidate = CandidateSelector.Select(all.Where(w => PlayerProfiles.Match(w)?.Id == preferredPlayer));
            current = preferredCandidate?.Window.Handle ?? 0;
            pending = 0;
            lastConfirmed = now;
            return preferredCandidate;
        }
        if (candidates.Length == 0)
        {
            current = pending = 0;
            return null;
        }
        var incumbent = candidates.FirstOrDefault(c => c.Window.Handle == current);
        var groups = candidates.GroupBy(c => c.Profile.Id).ToArray();
        WindowCandidate? candidate = null;
        // Audio levels count only if they were captured within the last 2000 ms and not in the
        // future; audible keeps processes with an active, unmuted, finite peak in (0.0001, 1].
        var fresh = playback.Available && now >= playback.CapturedAt && now - playback.CapturedAt <= 2000;
        var audible = fresh ? playback.Levels.Where(a => a.ProcessId > 0 && a.Active && !a.Muted && double.IsFinite(a.Peak)
            && a.Peak > 0.0001 && a.Peak <= 1.0).Select(a => a.ProcessId).ToHashSet() : new HashSet<int>();
        var audiblePlayers = all.Where(w => audible.Contains(w.ProcessId)).Select(PlayerProfiles.Match).OfType<PlayerProfile>().Select(p => p.Id).ToHashSet();
        if (groups.Length == 1)
        {
            // When only one player has candidate windows, audio still decides: if some other known
            // player is audible and this one is not, nothing is followed.
            if (audiblePlayers.Count > 0 && !audiblePlayers.Contains(groups[0].Key)) { current = pending = 0; return null; }
            candidate = Preferred(groups[0]);
        }
        else if (fresh)
        {
            var qualifiedGroups = groups.Where(g => g.Any(c => audible.Contains(c.Window.ProcessId))).ToArray();
            if (qualifiedGroups.Length == 1) candidate = Preferred(qualifiedGroups[0]);
            else if (qualifiedGroups.Length > 1)
            {
                var foregroundGroup = qualifiedGroups.FirstOrDefault(g => g.Any(c => c.Window.ProcessId == foregroundProcessId));
                if (foregroundGroup is not null) candidate = Preferred(foregroundGroup);
                else if (incumbent is not null && qualifiedGroups.Any(g => g.Key == incumbent.Profile.Id)) candidate = incumbent;
            }
        }
        if (candidate is null)
        {
            pending = 0;
            // When nothing qualifies, the incumbent is kept for up to 4000 ms after it was last
            // confirmed and is then dropped.
            if (incumbent is not null && now - lastConfirmed <= 4000) return incumbent;
            current = 0;
            return null;
        }
        if (incumbent is null || candidate.Window.Handle == current)
        {
            current = candidate.Window.Handle;
            pending = 0;
            lastConfirmed = now;
            return candidate;
        }
        // A new challenger restarts the timer. For example, one first seen at 1000 replaces the
        // incumbent only on a call at 1500 or later, and until then the incumbent stays unless its
        // confirmation is more than 4000 ms old.
        if (pending != candidate.Window.Handle) { pending = candidate.Window.Handle; pendingSince = now; }
        if (now - pendingSince < 500)
        {
            if (now - lastConfirmed > 4000) return null;
            return incumbent;
        }
        current = candidate.Window.Handle;
        pending = 0;
        lastConfirmed = now;
        return candidate;

        WindowCandidate? Preferred(IEnumerable<WindowCandidate> group)
        {
            var sameSource = group.FirstOrDefault(c => c.Window.Handle == current);
            return sameSource ?? CandidateSelector.Select(group.Select(c => c.Window));
        }
    }
}
