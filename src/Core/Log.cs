using System.IO;

namespace Lifeboat.Core;

/// <summary>
/// Append-only plain-text log, readable from Settings → Logs. Capped at ~2MB by
/// starting it over, because a log nobody shrinks eventually becomes the
/// thing that fills the disk it's meant to warn about.
/// </summary>
public static class Log
{
    /// <summary>
    /// There is one lock per process, so the size check, the delete and the append happen as a
    /// single step across threads.
    /// </summary>
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        // Logging must never be the thing that breaks a backup.
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var f = new FileInfo(Paths.LogFile);
                // Past 2,000,000 bytes the whole file is deleted and the next line starts a new
                // one. No older lines survive.
                if (f.Exists && f.Length > 2_000_000) f.Delete();
                // The stamp uses local wall time rather than Clock.Now, so log times stay real
                // even when the clock is overridden.
                File.AppendAllText(Paths.LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
