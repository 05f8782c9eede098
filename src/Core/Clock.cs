namespace Lifeboat.Core;

/// <summary>
/// Sole clock for schedule logic. Day-of-week, time-of-day and DST all belong to this one
/// definition of "now", because a Schedule carries no date or offset — it recurs. Two clocks in
/// one app is how "local at run vs DST transition" produced two different answers.
///
/// `Speed > 1` makes time pass faster than real, so a schedule, the retry window, catch-up,
/// retention and the sparkline are all observable in minutes rather than worked out by reasoning.
/// </summary>
public static class Clock
{
    private static readonly long RealStart;
    private static readonly double Scale;

    /// <summary>When set, replaces the clock entirely.</summary>
    public static Func<long>? Override;

    /// <summary>Wall time in unix milliseconds now.</summary>
    public static long Real => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The override if one is set, otherwise wall time, sped up by the scale.</summary>
    public static long Now
    {
        get
        {
            var o = Override;
            if (o != null) return o();
            // With Scale 2, ten real seconds after startup read as twenty seconds past RealStart.
            // Time before startup is not scaled.
            return Scale == 1 ? Real : RealStart + (long)((Real - RealStart) * Scale);
        }
    }

    /// <summary>
    /// This reports 1 while an override is set, because the override alone decides what "now" is.
    /// </summary>
    public static double Speed => Override == null ? Scale : 1;

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static DateTime LocalNow => Local(Now);

    public static long FromLocal(DateTime local) =>
        new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeMilliseconds();

    static Clock()
    {
        RealStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Values that are unparsable or below 1 fall back to 1, so the clock never runs slower
        // than real time or backwards.
        Scale = double.TryParse(Paths.Dev("TIMESCALE"), out var s) && s >= 1 ? s : 1;
    }
}
