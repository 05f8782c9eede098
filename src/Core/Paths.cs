using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lifeboat.Core;

/// <summary>
/// Where Lifeboat keeps its own file. Everything it creates on a machine lives under
/// %LOCALAPPDATA%\Lifeboat — the database, its log, its master key, the Minty licence —
/// and nothing else. The backups it writes are a different thing (those live where the
/// owner points them), but its own working state is one folder he can read, move, or
/// delete, and know exactly what it was.
/// </summary>
public static class Paths
{
    /// <summary>
    /// An empty variable counts as unset, so setting LIFEBOAT_DATA_DIR to nothing falls back to the
    /// default folder.
    /// </summary>
    private static string? Env(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(v) ? null : v;
    }

    public static string DataDir
    {
        get
        {
            // A scratch data folder, for running a build outside its own directory and
            // having it just work — CI does it, and a dev does it to keep the real
            // %LOCALAPPDATA%\Lifeboat out of his way. Never set on a real machine.
            var scratch = Env("LIFEBOAT_DATA_DIR");

            // This only names the folder and never creates it. Anything that writes must call
            // EnsureDataDir first.
            return scratch ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lifeboat");
        }
    }

    /// <summary>True when the data folder has been redirected off %LOCALAPPDATA%.</summary>
    public static bool Scratch => Env("LIFEBOAT_DATA_DIR") is not null;

    /// <summary>
    /// A short tag derived from WHERE the data folder is, appended to every per-instance
    /// OS artefact Lifeboat registers — the startup Run value, the scheduled task, and
    /// the instance mutex.
    ///
    /// Those are machine-wide, and before this they were flat across every instance on
    /// the machine, so the most capable one — a demo given a Live licence — sat on a
    /// 4-minute loop and answered every startup prompt ever registered, sweeping the
    /// whole machine while everything else slept on an 8-hour timer.
    ///
    /// Keying on the data folder rather than the install directory is what lets a build
    /// outside the live tree share the live data instead of forking its own.
    /// </summary>
    public static string InstanceKey
    {
        get
        {
            // The default folder gets an empty tag, so the OS entries of a normal install keep
            // their plain names.
            if (!Scratch) return "";
            using var h = SHA256.Create();
            // Trailing slash and case both stripped — they're the same physical folder
            // and must not mint two names.
            var canon = Path.GetFullPath(DataDir).TrimEnd('\\').ToLowerInvariant();
            // This keeps the first ten hex characters of the hash, which is 40 bits, behind a dot.
            // That makes an eleven-character suffix of the form ".XXXXXXXXXX".
            return "." + Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(canon)))[..10];
        }
    }

    public static string DbFile => Path.Combine(DataDir, "lifeboat.db");
    public static string LogFile => Path.Combine(DataDir, "lifeboat.log");

    /// <summary>The offline licence kept after activation. Minty has no storage of its
    /// own, so this is how Lifeboat can keep checking the licence without re-asking.</summary>
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>Scratch copies of databases for a dry run. Inside DataDir, so tidying it
    /// up can't miss one and a backup can never fall into backing up its own restore.</summary>
    public static string ShadowDir => Path.Combine(DataDir, "Shadow");

    /// <summary>
    /// Test seams.
    ///
    /// They exist because the licence states have to be reachable ON DEMAND: a restricted
    /// licence means Mint declined to revalidate it for longer than its grace period, which
    /// takes a cancelled subscription and up to a week to produce.
    /// </summary>
    public static bool DevExpired => Env("LIFEBOAT_DEV_EXPIRED") == "1";
    public static string? Dev(string name) => Env("LIFEBOAT_DEV_" + name);

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so this can run before every
    /// write.
    /// </summary>
    public static void EnsureDataDir()
    {
        Directory.CreateDirectory(DataDir);
    }

    /// <summary>Where new backups are suggested to go (the owner chooses per server).</summary>
    public static string DefaultBackupRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lifeboat backups");

    /// <summary>
    /// Folder-safe name. Used to be 40 characters, which is a problem now the timestamp
    /// is down to the second: "..._2025-05-06T103522" is 23 characters, and the GUID the
    /// caller appends for a guaranteed-unique folder takes the rest, leaving only 17 for
    /// the name itself. Sixty keeps every distinct stamp distinct; MAX_PATH is 260 and a
    /// deep backup root is what actually spends it. Takes effect from the next run —
    /// names are written into a run's manifest, so this never renames anything on disk.
    /// </summary>
    public static string Slug(string name)
    {
        var sb = new StringBuilder();
        // Anything other than an ASCII letter, a digit, '-', '.' or '_' becomes '-'. For example
        // "Web 01 (prod)" turns into "Web-01--prod-", is trimmed to "Web-01--prod", then collapses
        // to "Web-01-prod".
        foreach (var c in name.Trim())
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-');
        // A server named "..-" or "---" must not land on disk as a hidden folder.
        var s = sb.ToString().Trim('.', '-');
        while (s.Contains("--")) s = s.Replace("--", "-");
        // A name made only of symbols, such as "***", trims to empty and becomes "server". Any
        // other name is cut to at most 60 characters.
        return s == "" ? "server" : s[..Math.Min(60, s.Length)];
    }
}
