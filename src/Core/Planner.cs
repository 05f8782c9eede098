using System.Globalization;

namespace Lifeboat.Core;

/// <summary>
/// Everything about WHEN a server should be backed up, as one calculation over timestamps.
///
/// Until now this logic existed twice — the scheduler asked "is the last run older than the
/// interval?" while the UI derived traffic lights and a "next backup" label from a one-minute
/// latch — and they disagreed. An owner at 22:59 read "Next backup 23:00" on a nightly job that
/// had not run since Monday, with a red banner under it, while the scheduler judged the job
/// healthy because Monday was "recent."
///
/// One function now answers all three questions:
///   <see cref="Due"/>      — should a run start now, and why?
///   <see cref="LastSlot"/> — the banner's definition of "this run has been missed"
///   <see cref="NextSlot"/> — the label's definition of "next backup"
///
/// And two definitions, chosen per owner: <see cref="Schedule.CatchUp"/>.
///
/// Pure: no data, no timers, no I/O. The app's scheduler is the only thing that may call it;
/// dev mode's daemon thread was a second caller and doubled every alert.
/// </summary>
public static class Planner
{
    /// <summary>
    /// How long a failed run waits before Lifeboat tries again.
    ///
    /// The alternative — retry on the next tick — would re-hit a server that just refused a
    /// connection or ran out of disk every minute, which is how a monitoring tool becomes the
    /// cause of the alert it is reporting. Thirty minutes also keeps three tries inside any
    /// sensible window.
    /// </summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(30);

    /// <summary>How many runs Lifeboat will make in one window before it gives up until the next.</summary>
    public const int TriesPerSlot = 3;

    /// <summary>How long a schedule's window is open for after its start time.</summary>
    public static TimeSpan Length(Schedule s)
    {
        // Times are minutes since midnight, and an End before Start wraps past midnight. Start
        // 1380 (23:00) with End 120 (02:00) gives 180 minutes. When Start equals End, the window
        // is a full day.
        var mins = ((s.End - s.Start) % 1440 + 1440) % 1440;
        return TimeSpan.FromMinutes(mins == 0 ? 1440 : mins);
    }

    /// <summary>
    /// Days is a bitmask indexed by DayOfWeek, with Sunday as bit 0. For example, 0b0111110 means
    /// Monday to Friday.
    /// </summary>
    private static bool DayOn(Schedule s, DateTime day) =>
        (s.Days & (1 << (int)day.DayOfWeek)) != 0;

    /// <summary>The most recent scheduled start at or before now, or null if nothing is configured.</summary>
    public static DateTime? LastSlot(Schedule s, DateTime now)
    {
        if (s.Days == 0) return null;
        // Going back nine days covers today plus a full week, so any nonzero mask finds a slot.
        // This does not check s.On.
        for (int back = 0; back <= 8; back++)
        {
            var day  = now.Date.AddDays(-back);
            var slot = day.AddMinutes(s.Start);
            if (slot <= now && DayOn(s, day)) return slot;
        }
        return null;
    }

    /// <summary>The next scheduled start after now, or null.</summary>
    public static DateTime? NextSlot(Schedule s, DateTime now)
    {
        if (!s.On || s.Days == 0) return null;
        for (int d = 0; d <= 8; d++)
        {
            var day  = now.Date.AddDays(d);
            var slot = day.AddMinutes(s.Start);
            if (slot > now && DayOn(s, day)) return slot;
        }
        return null;
    }

    /// <summary>Which run the scheduler should start now, if any.</summary>
    public static Why Due(Schedule s, DateTime now, IReadOnlyList<(DateTime Started, bool Ok)> runs)
    {
        if (!s.On || LastSlot(s, now) is not { } slot) return Why.None;

        // Only runs started at or after this window's slot count, so failures from earlier windows
        // don't use up this window's tries.
        var mine = runs.Where(r => r.Started >= slot).ToList();
        // One success per window and Lifeboat is done. Even a catch-up — the server stays done.
        if (mine.Any(r => r.Ok)) return Why.None;

        // A slot at 23:00 with a 3-hour window stays in-window until just before 02:00.
        var inWindow = now < slot + Length(s);

        if (mine.Count == 0)
            return inWindow ? Why.Scheduled : s.CatchUp ? Why.CatchUp : Why.None;

        // Bounded: a server that is down all night gets TriesPerSlot attempts and then goes
        // quiet until the next window — not one per minute until someone intervenes.
        if (mine.Count >= TriesPerSlot) return Why.None;

        var last = mine.Max(r => r.Started);
        // Spacing is measured from the latest attempt. A failure at 23:05 allows the next try from
        // 23:35.
        if (now - last < RetryAfter) return Why.None;

        // After the window closes, only a catch-up still wants anything.
        return (inWindow || s.CatchUp) ? Why.Retry : Why.None;
    }

    public enum Why { None, Scheduled, CatchUp, Retry }

    // ── What is worth keeping ──────────────────────────────────────────────

    /// <summary>
    /// The run ids to KEEP.
    ///
    /// Retention has always counted SUCCESSES, so five nightly jobs that all aborted this
    /// weekend left a ten-day-old run as the server's only success — and the next backup,
    /// which failed as well, deleted it. This owner's data went off a server's guest VM at
    /// 2026-05-07T09:09; every nightly after failed; the May 7 backup was removed 2026-05-27.
    ///
    /// Two rules: the newest SUCCESS is never pruned, and any run NEWER than it is kept — a
    /// failure overtakes nothing, because the failure is what shows it didn't run.
    /// </summary>
    public static HashSet<long> Keep(Retention keep,
        IReadOnlyList<(long Id, DateTime Started, bool Ok)> runs)
    {
        var result = new HashSet<long>();
        var good = runs.Where(r => r.Ok).OrderByDescending(r => r.Started).ToList();
        // With no success at all, every run is kept and nothing is pruned.
        if (good.Count == 0) { foreach (var r in runs) result.Add(r.Id); return result; }

        var newest = good[0];
        result.Add(newest.Id);
        foreach (var r in runs.Where(r => r.Started > newest.Started)) result.Add(r.Id);

        // This walks successes newest first and keeps the first run for each new key until n
        // distinct keys are seen. One run can count toward the daily, weekly and monthly buckets
        // at once.
        void Bucket(int n, Func<DateTime, string> key)
        {
            var seen = new HashSet<string>();
            foreach (var r in good)
            {
                // An n of zero keeps nothing from that bucket.
                if (seen.Count >= n) return;
                if (seen.Add(key(r.Started))) result.Add(r.Id);
            }
        }
        Bucket(Math.Max(0, keep.Daily),   d => d.ToString("yyyy-MM-dd"));
        // This uses the ISO week-year, so late December can fall in week 1 of the following year.
        Bucket(Math.Max(0, keep.Weekly),  d => $"{ISOWeek.GetYear(d)}-W{ISOWeek.GetWeekOfYear(d)}");
        Bucket(Math.Max(0, keep.Monthly), d => d.ToString("yyyy-MM"));
        return result;
    }
}
