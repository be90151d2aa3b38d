/*
 * Turns successive reads of an on-screen gift list into gift events, reporting each row once and
 * folding repeat sends of one gift identity into labelled combos. GiftTracker keeps the previous
 * read and aligns each new read against it at either edge. Rows outside the shared run become new
 * events, and matched rows whose count grew become increments. When no alignment is found, a
 * bounded history of recently seen row keys screens out repaints. The first Push, or an explicit
 * Rebase, only records a baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRel.Core;

/// <summary>The gift table is read by repainting leftovers, so the same moment can
/// arrive several times a second before it has settled.</summary>
public sealed class GiftTracker
{
    /// <summary>
    /// A newly appearing row continues its identity's combo only if that combo was last active at
    /// most this many milliseconds earlier. Otherwise it starts a new combo.
    /// </summary>
    public const int ComboMs = 3000;
    public const int MaxPerRead = 30;
    /// <summary>
    /// Counts row observations, not distinct keys: every Push remembers every row it read, so a key
    /// seen in many reads fills many slots.
    /// </summary>
    public const int HistorySize = 400;

    /// <summary>Consecutive empty reads before the previous image is forgotten.</summary>
    public const int EmptyClears = 3;

    private List<GiftRow> prev = new();
    private bool started;
    private int empties;
    private long seq;
    private long comboSeq;
    /// <summary>
    /// Each vote is a read where alignment at that edge added rows. DownOnly and UpOnly need at
    /// least two votes and more than twice the other edge's votes; for example, 3 down against 1 up
    /// qualifies, while 3 against 2 does not.
    /// </summary>
    private int downVotes;
    private int upVotes;
    private readonly Queue<string> historyOrder = new();
    private readonly Dictionary<string, int> history = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by gift identity: the time of last activity, the last row count seen, the running
    /// total and the combo label ("c1", "c2", ...).
    /// </summary>
    private readonly Dictionary<string, (long At, int Count, int Total, string Combo)> combos = new(StringComparer.Ordinal);

    /// <summary>The sequence number of the last emitted event. Exposed so tests can
    /// check the first-read behaviour without reaching into the private history.</summary>
    public long Seq => seq;

    private bool DownOnly => downVotes >= 2 && downVotes > 2 * upVotes;
    private bool UpOnly => upVotes >= 2 && upVotes > 2 * downVotes;

    /// <summary>Mark <paramref name="rows"/> as already present without reporting
    /// anything, so the opening read becomes the baseline rather than an
    /// avalanche of backfill. A window we attach to partway through has the same
    /// problem, which is one of the things this is for.</summary>
    public void Rebase(IReadOnlyList<GiftRow> rows)
    {
        prev = rows.ToList();
        started = true;
        empties = 0;
        foreach (var r in rows) Remember(r.Key);
    }

    /// <summary>Compare a fresh read with the previous one and return what is new.</summary>
    public IReadOnlyList<GiftEvent> Push(IReadOnlyList<GiftRow> rows, long nowMs)
    {
        var output = new List<GiftEvent>();
        // Rebase emits nothing and leaves seq at 0, so the first read never produces events.
        if (!started) { Rebase(rows); return output; }

        if (rows.Count == 0)
        {
            // Screenshot reads are asynchronous, so a single empty result can be a
            // transient failure rather than a real transition. Only clear memory
            // once the table has been empty across several consecutive reads, so a
            // burst arriving right behind a refresh is judged against what was
            // actually on screen rather than forgotten against nothing.
            if (++empties >= EmptyClears) prev = new List<GiftRow>();
            return output;
        }
        empties = 0;

        // Bottom is the longest run where the previous read's tail equals the new read's head, so
        // new rows follow it. Top is the run where the previous head equals the new tail, so new
        // rows precede it.
        var bottom = Overlap(prev, rows, bottom: true);
        var top = Overlap(prev, rows, bottom: false);
        var fresh = new List<GiftRow>();

        // If the two refreshes agree, neither added rows nor the agreement is
        // accidental. A small list can otherwise match at the nearest edge purely
        // by coincidence. The two disagree only when a refresh appended rows or
        // move edge, so the edge with more agreement is the stable one. A lone
        // disagreement is treated as that refresh's alignment being coincidental
        // rather than as the table moving, and a vote has to persist before the
        // stable edge changes.
        if ((DownOnly && top > bottom) || (UpOnly && bottom > top)) { bottom = 0; top = 0; }

        // After three empty reads clear prev, it is empty and nothing aligns, so the next read is
        // screened against the history too.
        if (bottom == 0 && top == 0)
        {
            // The tables overlap nowhere. When the read carries rows that were
            // already reported this is a repaint or a transient garbled read, so
            // only rows that are not in the recent history are reported, which is
            // real backfill rather than the last moment arriving again.
            foreach (var r in rows)
                if (!history.ContainsKey(r.Key)) fresh.Add(r);
        }
        else if (bottom >= top)
        {
            // Old rows at the bottom updated.
            for (var k = 0; k < bottom; k++)
                Update(prev[prev.Count - bottom + k], rows[k], nowMs, output);
            for (var k = bottom; k < rows.Count; k++) fresh.Add(rows[k]);
            // A vote is cast only when bottom strictly beat top and rows were actually added.
            if (bottom > 0 && bottom < rows.Count && bottom > top) downVotes++;
        }
        else
        {
            for (var k = 0; k < top; k++) Update(prev[k], rows[rows.Count - top + k], nowMs, output);
            // Walked backwards, so fresh rows are reported starting from the one next to the
            // matched run.
            for (var k = rows.Count - top - 1; k >= 0; k--) fresh.Add(rows[k]);
            if (top < rows.Count) upVotes++;
        }

        // Keeps the last 30 fresh rows in their reporting order and drops the earlier ones.
        if (fresh.Count > MaxPerRead) fresh = fresh.Skip(fresh.Count - MaxPerRead).ToList();
        foreach (var r in fresh) output.Add(New(r, nowMs));
        // Matched rows are remembered too, which keeps rows that stay on screen inside the history
        // window.
        foreach (var r in rows) Remember(r.Key);
        prev = rows.ToList();
        return output;
    }

    /// <summary>
    /// A grown count still counts as the same row. For example, a row going from x3 to x5 aligns,
    /// and Update then reports the +2.
    /// </summary>
    private static bool Same(GiftRow a, GiftRow b)
        => a.Key == b.Key || (a.Identity == b.Identity && b.Count >= a.Count);

    /// <summary>Longest run shared with the neighbouring edge, so whole leading rows
    /// can scroll away without being misread as new.</summary>
    private static int Overlap(List<GiftRow> P, IReadOnlyList<GiftRow> N, bool bottom)
    {
        // Tries the longest candidate first, so the first full match is the maximum.
        for (var t = Math.Min(P.Count, N.Count); t > 0; t--)
        {
            var ok = true;
            for (var k = 0; k < t && ok; k++)
                ok = bottom ? Same(P[P.Count - t + k], N[k]) : Same(P[k], N[N.Count - t + k]);
            if (ok) return t;
        }
        return 0;
    }

    private void Update(GiftRow before, GiftRow now, long nowMs, List<GiftEvent> output)
    {
        // A lower count, or a different identity at the aligned position, emits nothing.
        if (now.Count <= before.Count || now.Identity != before.Identity) return;
        var delta = now.Count - before.Count;
        var gKey = now.Identity;
        if (combos.TryGetValue(gKey, out var c))
        {
            // Continuing an existing combo here does not check ComboMs, so an on-screen row keeps
            // its combo however long it has been idle.
            combos[gKey] = (nowMs, now.Count, c.Total + delta, c.Combo);
            output.Add(new GiftEvent(++seq, now.User, now.GiftName, now.GiftId, delta, c.Total + delta, c.Combo, true));
        }
        else
        {
            // A combo seen for the first time in this session (it ran before we
            // attached, or its first rows scrolled away) is reported from the
            // count it has reached rather than emitted with a zero baseline,
            // which would credit lifetime diamonds as if they had just been sent. The combo's
            // last seen count is still the row's own count.
            output.Add(New(now with { Count = delta }, nowMs));
            combos[gKey] = combos[gKey] with { Count = now.Count };
        }
    }

    private GiftEvent New(GiftRow r, long nowMs)
    {
        var gKey = r.Identity;
        if (combos.TryGetValue(gKey, out var c) && nowMs - c.At <= ComboMs)
        {
            // If the combo last saw 5 and the row shows 8, the value is 3. If the row shows 2 (a
            // restarted count), the full 2 is credited.
            var value = r.Count > c.Count ? r.Count - c.Count : r.Count;
            combos[gKey] = (nowMs, r.Count, c.Total + value, c.Combo);
            return new GiftEvent(++seq, r.User, r.GiftName, r.GiftId, value, c.Total + value, c.Combo, true);
        }
        var combo = "c" + (++comboSeq);
        combos[gKey] = (nowMs, r.Count, r.Count, combo);
        // Pruning runs only above 200 entries and removes combos idle for more than ComboMs. The
        // one just inserted is never removed.
        if (combos.Count > 200)
            foreach (var k in combos.Where(x => nowMs - x.Value.At > ComboMs).Select(x => x.Key).ToList())
                combos.Remove(k);
        return new GiftEvent(++seq, r.User, r.GiftName, r.GiftId, r.Count, r.Count, combo, false);
    }

    private void Remember(string key)
    {
        // Keys are counted rather than stored in a set, so a key stays known while any of its
        // queued slots remain.
        history[key] = history.TryGetValue(key, out var n) ? n + 1 : 1;
        historyOrder.Enqueue(key);
        while (historyOrder.Count > HistorySize)
        {
            var k = historyOrder.Dequeue();
            if (--history[k] <= 0) history.Remove(k);
        }
    }
}
