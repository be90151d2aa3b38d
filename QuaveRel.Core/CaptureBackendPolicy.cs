/*
 * Decides whether a candidate is a confirmed lyric window, and whether a failure to create a
 * capture item for it counts as specific to that window.
 */
using System.Runtime.InteropServices;

namespace QuaveRel.Core;

public static class CaptureBackendPolicy
{
    public static bool IsVerifiedLyricWindow(WindowCandidate candidate)
    {
        var w = candidate.Window;
        var strong = w.Title.Contains("桌面歌词", StringComparison.OrdinalIgnoreCase)
            || w.ClassName.Contains("桌面歌词", StringComparison.OrdinalIgnoreCase)
            || w.ClassName.Contains("lyric", StringComparison.OrdinalIgnoreCase)
            || (w.Title + " " + w.ClassName).Contains("desktop lyric", StringComparison.OrdinalIgnoreCase)
            || w.Layered && w.Title.Trim().Equals("歌词", StringComparison.Ordinal);
        // Verification re-checks the window live. It must still have a handle and a process, match
        // the same player profile, pass Rank, and carry a lyric marker in its title or class.
        return w.Handle != 0 && w.ProcessId > 0 && w.Visible && !w.Minimized
            && PlayerProfiles.Match(w)?.Id == candidate.Profile.Id && CandidateSelector.Rank(w) is not null && strong;
    }

    public static bool CanIsolateItemFailure(WindowCandidate candidate, Exception error) =>
        IsVerifiedLyricWindow(candidate) && error is NativeInteropException { Operation: NativeOperation.CaptureItemCreate }
        && error.InnerException is COMException { HResult: unchecked((int)0x80004005) };
}
