/*
 * Turns per-window lyric readings into what the panel shows. LyricObservationFusion first chooses
 * between an accessibility reading and a screen-read (OCR) reading of the same window. LyricGate
 * then decides whether the chosen text is steady and confident enough to show, and hides it after
 * 1500 ms without an accepted reading. LyricProgressSmoother eases each visible line's fill
 * progress between polls. All three work from the caller's millisecond clock, keep per-sequence
 * state, and offer Reset or Suspend to drop that state.
 */
using System.Globalization;
using System.Text;

namespace QuaveRel.Core;

/// <summary>
/// Fail-closed visible-lyric gate. Accessible events reset uncertainty. The
/// injected clock expires a long-running pixel-only sequence without requiring
/// another provider callback. OCR text must survive two frames, and 1.5 seconds
/// without an accepted frame hides it.
/// </summary>
public sealed class LyricGate
{
    /// <summary>
    /// Starts invisible at revision 0. Clearing visible text or showing new text bumps Revision,
    /// while a status-only change keeps it.
    /// </summary>
    private LyricState current = new(0, "", "", "", false, "searching");
    /// <summary>
    /// source is the current sequence id. pending is the last valid normalised text, and frames
    /// counts how many consecutive valid samples carried it.
    /// </summary>
    private string source = "", pending = "";
    private int frames;
    /// <summary>
    /// Clock time of the last accepted sample. It is 0 at start and after Suspend, so the first
    /// check with a clock of at least 1500 clears.
    /// </summary>
    private long lastGood;

    public LyricState Suspend()
    {
        // System sleep must discard every prior frame and freshness deadline.
        // The first fresh poll starts at zero consecutive confirmations.
        pending = ""; frames = 0; lastGood = 0;
        Clear("unavailable");
        return current;
    }
    /// <summary>
    /// Lets a timer hide stale text without a new sample. For example, with lastGood 10000 a call
    /// at 11500 clears to searching, while 11499 leaves the state unchanged.
    /// </summary>
    public LyricState Advance(long milliseconds)
    {
        if (milliseconds - lastGood >= 1500) Clear("searching");
        return current;
    }
    public LyricState BeginSource(string sourceId)
    {
        // A new source id drops pending text and its count, so readings from an earlier source
        // never help confirm the new one. lastGood is left untouched.
        if (sourceId != source)
        {
            source = sourceId;
            pending = "";
            frames = 0;
            Clear("stabilizing");
        }
        return current;
    }

    public LyricState Observe(LyricObservation? sample, long milliseconds)
    {
        // The source switch happens before validation, so even an invalid sample from a new source
        // clears the panel to stabilizing.
        if (sample is not null) BeginSource(sample.SourceId);

        string text = sample is null ? "" : Normalize(sample.Text);
        // The IsFinite check is needed because NaN compares false against 0.78 and would otherwise
        // pass. Text must be 1 to 240 characters after normalising.
        bool invalid = sample is null || sample.Confidence < .78 || !double.IsFinite(sample.Confidence) ||
            text.Length is < 1 or > 240;

        if (invalid)
        {
            pending = ""; frames = 0;
            // An invalid sample breaks the consecutive run but hides text only once 1500 ms have
            // passed since the last accepted sample, so one bad frame does not blank the panel.
            if (milliseconds - lastGood >= 1500) Clear(sample is null ? "searching" : "uncertain");
            return current;
        }
        if (text == pending) frames++;
        else
        {
            pending = text;
            frames = 1;
        }
        // OCR text needs two consecutive identical valid readings, while accessibility text is
        // accepted on its first reading. For example, OCR "a" then "a" again reaches frames 2 and
        // is shown.
        if (sample!.Kind == ExtractionKind.Ocr && frames < 2)
        {
            if (milliseconds - lastGood >= 1500) Clear("uncertain");
            return current;
        }
        // Every accepted sample, including a repeat of the shown text, refreshes the freshness
        // deadline.
        lastGood = milliseconds;
        if (current.Text == text && current.Visible && current.SourceId == source)
        {
            // A presentation snapshot never changes the text-derived revision.
            // Stabilize it against the just-accepted filtered lines so a
            // reordered or duplicated host snapshot cannot tear the panel.
            current = current with { Presentation = CleanPresentation(sample.Presentation, text, milliseconds) };
            return current;
        }
        // New or changed text builds a fresh state with the next revision and the accepted source
        // and player.
        current = new(
            current.Revision + 1,
            source,
            sample.Player,
            text,
            true,
            "tracking",
            CleanPresentation(sample.Presentation, text, milliseconds));
        return current;
    }

    /// <summary>
    /// Progress is motion, not lyric identity. Keep the accepted identity fields
    /// unchanged and validate the host snapshot independently on each poll.
    /// </summary>
    private static LyricPresentation? CleanPresentation(LyricPresentation? value, string text, long now)
    {
        // The presentation is dropped unless it has one or two lines, an observation time between
        // 0 and now, and joined normalised line text equal to the accepted text.
        if (value is null || value.Lines.Count is < 1 or > 2 ||
            value.ObservedAtMs > now || value.ObservedAtMs < 0 ||
            Normalize(string.Join('\n', value.Lines.Select(l => l.Text))) != text) return null;
        var lines = new List<LyricLine>();
        foreach (var line in value.Lines)
        {
            var bounds = line.Bounds;
            // Any non-finite, negative-origin or empty-area box rejects the whole presentation,
            // not just that line.
            if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top) ||
                !double.IsFinite(bounds.Right) || !double.IsFinite(bounds.Bottom) ||
                bounds.Left < 0 || bounds.Top < 0 || bounds.Right <= bounds.Left ||
                bounds.Bottom <= bounds.Top) return null;
            // Progress is kept only for active lines with a finite value in 0..1 observed within
            // the last 1000 ms. Otherwise the line becomes inactive with no progress.
            double? safe = line.Active && line.Progress is { } cleanProgress &&
                double.IsFinite(cleanProgress) && cleanProgress is >= 0 and <= 1 &&
                now - value.ObservedAtMs <= 1000 ? cleanProgress : null;
            lines.Add(line with { Progress = safe, Active = safe is not null });
        }
        return value with { Lines = lines.ToArray() };
    }

    private void Clear(string status)
    {
        // A visible or text-bearing state is replaced by an empty one with a new revision. An
        // already empty state only changes its status.
        if (current.Visible || current.Text.Length > 0)
            current = new(current.Revision + 1, "", "", "", false, status);
        else current = current with { Status = status };
    }

    /// <summary>
    /// Applies Unicode NFC, normalises line endings, removes zero-width
    /// characters, trims each line and drops empty lines.
    /// </summary>
    public static string Normalize(string input) =>
        string.Join('\n', input.Normalize(NormalizationForm.FormC)
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Replace("\u200B", "")
            .Replace("\uFEFF", "")
            .Split('\n')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0))
        .Trim();

}

/// <summary>
/// Accessibility is the preferred semantic boundary, while OCR remains useful
/// for native renderers and Browser Apps without a stable text tree. An OCR
/// frame may fill in two missing lines of a previously matched accessible
/// sequence; it cannot replace its text or identity. This bounded, window-local
/// fusion happens before ordinary stabilization.
/// </summary>
public sealed class LyricObservationFusion
{
    /// <summary>
    /// Longest gap for one OCR frame to confirm the previous one, and longest age at which a
    /// confirmed frame may stand in for a missing pixel reading.
    /// </summary>
    public const int MaximumFrameGapMilliseconds = 1000;
    /// <summary>
    /// previous is the last qualifying OCR sample. confirmed is set only when two consecutive
    /// qualifying samples share source, player and normalised text.
    /// </summary>
    private LyricObservation? previous, confirmed;
    private long previousAt, confirmedAt;

    public void Reset()
    {
        previous = confirmed = null;
        previousAt = confirmedAt = 0;
    }

    public LyricObservation? Select(LyricObservation? accessible, LyricObservation? pixels, long now)
    {
        // Every pixel reading updates the OCR memory before the accessible reading is weighed, so
        // an unqualified pixel frame clears the confirmed fallback.
        if (pixels is not null) Remember(pixels, now);
        if (accessible is null) return pixels;

        LyricObservation? richer = pixels;
        // Without a current pixel reading, a confirmed OCR frame up to 1000 ms old can stand in. A
        // clock earlier than confirmedAt rules it out.
        if (richer is null && confirmed is not null &&
            now >= confirmedAt && now - confirmedAt <= MaximumFrameGapMilliseconds)
            richer = confirmed;
        // Only a reading from the same source and player may add to the accessible one.
        if (richer is null || richer.SourceId != accessible.SourceId ||
            richer.Player != accessible.Player) return accessible;

        string baseText = LyricGate.Normalize(accessible.Text);
        // With equal text, the accessible reading keeps its own fields and only takes the pixel
        // reading's line layout.
        if (baseText == LyricGate.Normalize(richer.Text))
            return accessible with { Presentation = richer.Presentation };

        var p = richer.Presentation;
        // Otherwise the pixel reading can win only when it has exactly two lines and the
        // accessible text is a single line.
        if (p is null || p.Lines is not { Count: 2 } || baseText.Contains('\n')) return accessible;
        // The accessible string may be an exact song title, not one whole
        // lyric. Just two verbatim identity boxes are still bounded evidence
        // when exactly one normalised line proves that windowing contract.
        int match = -1;
        // Lines are compared with all whitespace removed. Exactly one match selects the pixel
        // reading, while zero or two matches keep the accessible one. For example, "Hello world"
        // against lines "Helloworld" and "Next" returns the two-line reading.
        for (int i = 0; i < p.Lines.Count; i++)
            if (Comparable(p.Lines[i].Text) == Comparable(baseText))
            {
                if (match >= 0) return accessible;
                match = i;
            }
        if (match < 0) return accessible;
        return richer;
    }

    private void Remember(LyricObservation sample, long now)
    {
        // Anything but a confident two-line OCR sample clears all memory, so confirmation must
        // restart with two fresh frames.
        if (sample.Kind != ExtractionKind.Ocr || sample.Presentation is not { Lines.Count: 2 } ||
            sample.Confidence < 0.78 || !double.IsFinite(sample.Confidence))
        { Reset(); return; }
        // A sample confirms when it repeats the previous sample's source, player and normalised
        // text within 1000 ms. A clock that went backwards does not confirm.
        if (previous is not null && previous.SourceId == sample.SourceId &&
            previous.Player == sample.Player &&
            LyricGate.Normalize(previous.Text) == LyricGate.Normalize(sample.Text) &&
            now >= previousAt && now - previousAt <= MaximumFrameGapMilliseconds)
        {
            confirmed = sample;
            confirmedAt = now;
        }
        else
        {
            confirmed = null;
            confirmedAt = 0;
        }
        // The new sample always becomes the comparison point for the next call.
        previous = sample;
        previousAt = now;
    }

    /// <summary>
    /// Removing whitespace keeps spacing differences between accessibility and OCR text from
    /// blocking a match.
    /// </summary>
    private static string Comparable(string text) =>
        string.Concat(LyricGate.Normalize(text).Where(c => !char.IsWhiteSpace(c)));
}

/// <summary>
/// Turns low-frequency, bounded snapshots into a display state that remains
/// calm between polls. Validly matched verbatim enumerations without any
/// position/progress are never presented as an actionable transport.
/// </summary>
public sealed class LyricProgressSmoother
{
    /// <summary>
    /// Joins flow, each line's text and its progress to four decimals in invariant culture, writing
    /// unknown for inactive lines. Equal keys therefore mean the same visual state.
    /// </summary>
    public static string VisualKey(LyricPresentation? value) =>
        value is null ? "none" :
        value.Flow + "|" + string.Join("|", value.Lines.Select(l =>
            l.Text + ":" + (l.Active && l.Progress is { } detailed
                ? detailed.ToString("F4", CultureInfo.InvariantCulture)
                : "unknown")));

    /// <summary>
    /// The value starts at From when the clock reads At, is halfway after 50 ms, and equals Target
    /// from 100 ms on. An earlier clock clamps to From.
    /// </summary>
    private sealed record Transition(string Text, double From, double Target, long At)
    {
        // Linear interpolation towards the target over 100 ms.
        public double Value(long now) => From + (Target - From) * Math.Clamp((now - At) / 100.0, 0, 1);
    }

    public sealed record Result(LyricPresentation? Presentation, bool Animating);
    /// <summary>
    /// Transitions keyed by line position, 0 or 1.
    /// </summary>
    private readonly Dictionary<int, Transition> transitions = new();
    private LyricFlow? flow;

    public void Reset()
    {
        transitions.Clear();
        flow = null;
    }

    public Result Update(LyricPresentation? source, long now)
    {
        if (source is null) { Reset(); return new(null, false); }
        // A change of flow discards all transitions, so motion never carries across a change of
        // direction.
        if (flow != source.Flow) { Reset(); flow = source.Flow; }
        // A snapshot is fresh only if it has a positive observation time no later than now and at
        // most 1000 ms old. Stale snapshots show no progress.
        bool fresh = source.ObservedAtMs > 0 && now >= source.ObservedAtMs &&
            now - source.ObservedAtMs <= 1000;
        bool animating = false;
        var lines = new List<LyricLine>();
        int index = 0;
        // Only the first two lines are processed, so index never exceeds 2.
        foreach (var line in source.Lines.Take(2))
        {
            double? shown = null;
            if (fresh && line.Active && line.Progress is { } target &&
                double.IsFinite(target) && target is >= 0 and <= 1)
            {
                // A new line position or changed line text jumps straight to the target.
                if (!transitions.TryGetValue(index, out var transition) ||
                    transition.Text != line.Text)
                    transition = new Transition(line.Text, target, target, now);
                else if (transition.Target != target)
                {
                    double value = transition.Value(now);
                    // Backward progress jumps at once, and forward progress glides for 100 ms from
                    // the value currently shown. For example, shown 0.4 with new target 0.6 glides
                    // to 0.6, while target 0.2 jumps to 0.2.
                    transition = target < value
                        ? new Transition(line.Text, target, target, now)
                        : new Transition(line.Text, value, target, now);
                }
                transitions[index] = transition;
                shown = transition.Value(now);
                // Animating stays true while any line is short of its target, meaning a later
                // update would change the output.
                animating |= shown != transition.Target;
            }
            else transitions.Remove(index);
            // Lines without usable progress are shown inactive and lose their transition.
            lines.Add(line with { Progress = shown, Active = shown is not null });
            index++;
        }
        // Drops transitions for positions beyond this snapshot's lines, such as a second line that
        // disappeared.
        foreach (int key in transitions.Keys.Where(k => k >= index).ToArray())
            transitions.Remove(key);
        return new(source with { Lines = lines.ToArray() }, animating);
    }
}
