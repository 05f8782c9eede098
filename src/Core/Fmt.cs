namespace Lifeboat.Core;

/// <summary>
/// One formatter for every timestamp the app writes.
///
/// These were private statics five times over — RunsView, HistoryView, ActivityView,
/// Settings and the sidebar status — and three of them invented the same phrases with
/// three different rules for the middle of the day. A file log was being told the time in
/// the sidebar grammar.
/// </summary>
public static class Fmt
{
    public const long Sec = 1000;
    public const long Min = 60 * Sec;
    public const long Hour = 60 * Min;
    public const long Day = 24 * Hour;

    /// <summary>"just now", then minutes, then hours, then days. Never a date.</summary>
    public static string Ago(long ms)
    {
        // Zero or a negative value means no timestamp was recorded.
        if (ms <= 0) return "never";
        var d = Clock.Now - ms;
        // This also catches a stamp in the future, where d is negative.
        if (d < Min) return "just now";
        if (d < Hour) return Count(d / Min, "minute") + " ago";
        if (d < Day) return Count(d / Hour, "hour") + " ago";
        return Count(d / Day, "day") + " ago";
    }

    // Full readings, for the places the sentence grammar is the wrong shape —
    // a table column that sorts, or a confirmation the owner reads once.
    public static string When(long ms) => ms > 0 ? Clock.Local(ms).ToString("ddd d MMM yyyy, HH:mm") : "never";
    public static string Size(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double v = bytes; string[] u = ["KB", "MB", "GB", "TB"];
        int i = -1;
        // The loop divides at least once, so 1024 bytes shows "1.00 KB". It stops at TB, so larger
        // sizes show as thousands of TB. For example, 1,536,000 bytes is 1500 KB, shown as "1.46
        // MB".
        do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
        // Three significant figures, so aligned columns line up.
        return v >= 100 ? $"{v:0} {u[i]}"
             : v >= 10  ? $"{v:0.0} {u[i]}"
             :            $"{v:0.00} {u[i]}";
    }

    /// <summary>
    /// The cast drops fractional bytes, so 0.5 B/s shows "0 B/s".
    /// </summary>
    public static string Speed(double bytesPerSec) =>
        bytesPerSec <= 0 ? "–" : Size((long)bytesPerSec) + "/s";

    //   "4 h 12 min" · "2 min 04 s" · "12 s" · "4.2 s". Hours never roll over into days.
    public static string Span(long ms)
    {
        // Negative spans are clamped and show "0.0 s".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // Hours can exceed 24. For example, 100,000,000 ms shows "27 h 46 min".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min"
             : t.TotalMinutes >= 1 ? $"{t.Minutes} min {t.Seconds:00} s"
             : t.TotalSeconds >= 10 ? $"{t.Seconds} s"
             :                        $"{t.TotalSeconds:0.0} s";
    }

    /// <summary>
    /// N0 groups digits by the current culture. In en-US, 1200 shows "1,200 files".
    /// </summary>
    public static string Count(long n, string one, string? many = null) =>
        n == 1 ? "1 " + one : $"{n:N0} {many ?? one + "s"}";

    //   A file stamp is UTC FILETIME, and `DateTime.FromFileTime` takes LOCAL
    //   filetime — a release-tagged download asset showed its upload an hour out.
    //   Converted in one place, never per view.
    public static string FileTime(long ft)
    {
        // Values outside the FILETIME range throw here, and the catch turns them into an empty
        // string.
        try { return ft > 0 ? DateTime.FromFileTimeUtc(ft).ToLocalTime().ToString("d MMM yyyy, HH:mm") : ""; }
        catch { return ""; }
    }
}
