using System.Text.Json.Serialization;

namespace Lifeboat.Core;

/// <summary>One server to back up over SSH/SFTP, with what to take from it and when.</summary>
public sealed class Server
{
    /// <summary>Short random id, kept in file and folder names.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "";
    public AuthKind Auth { get; set; }

    /// <summary>The key to sign in with.</summary>
    public string KeySecret { get; set; } = "";
    public string KeyPassSecret { get; set; } = "";
    public string PasswordSecret { get; set; } = "";

    public AccessMode Mode { get; set; }

    /// <summary>Fingerprint of the server's host key, confirmed before the first run.</summary>
    public string HostKey { get; set; } = "";

    public bool Enabled { get; set; } = true;
    public List<Item> Items { get; set; } = new();
    public Schedule Schedule { get; set; } = new();
    public Retention Keep { get; set; } = new();

    /// <summary>A folder-safe form of the name.</summary>
    [JsonIgnore]
    public string Slug => Paths.Slug(Name) + "-" + Id[..4];

    public override string ToString() => Name;
}

/// <summary>One thing to back up from a server.</summary>
public sealed class Item
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public bool Enabled { get; set; } = true;
    public ItemKind Kind { get; set; }

    /// <summary>Database name (MySQL or PostgreSQL items).</summary>
    public string Database { get; set; } = "";

    /// <summary>Full path on the server (folder items).</summary>
    public string Path { get; set; } = "";

    public string DbHost { get; set; } = "";
    public string DbUser { get; set; } = "";
    public string DbPassSecret { get; set; } = "";
    public int DbPort { get; set; }
    public List<string> Excludes { get; set; } = new();

    [JsonIgnore]
    public string Label => Kind switch
    {
        ItemKind.MySql => "MySQL: " + Database,
        ItemKind.Postgres => "PostgreSQL: " + Database,
        _ => "Folder: " + Path
    };

    [JsonIgnore]
    public string FileStem => (Kind == ItemKind.Folder ? "files-" : "db-")
        + Paths.Slug(Kind == ItemKind.Folder ? Leaf(Path) : Database).ToLowerInvariant().Replace('.', '_') + "-" + Id[..4];

    [JsonIgnore]
    public string Extension => Kind == ItemKind.Folder ? ".tar.gz" : ".sql.gz";

    private static string Leaf(string p)
    {
        // A trailing slash is dropped so "/srv/data/" still gives "data" rather than an empty
        // leaf.
        p = p.TrimEnd('/');
        var slash = p.LastIndexOf('/');
        return slash < 0 ? p : p[(slash + 1)..];
    }
}

/// <summary>When a server is backed up, in this computer's local time.</summary>
public sealed class Schedule
{
    public bool On { get; set; } = true;

    /// <summary>Which days run, as a bit mask. Default is every day.</summary>
    public int Days { get; set; } = 0b1111111;

    /// <summary>Minutes after midnight at which the nightly run may start.</summary>
    public int Start { get; set; } = 2 * 60;

    /// <summary>Minutes after midnight at which the nightly window ends.</summary>
    public int End { get; set; } = 6 * 60;

    /// <summary>If the computer was off at the nightly time, start when it is next switched on.</summary>
    public bool CatchUp { get; set; } = true;
}

/// <summary>How many of a server's past backups to keep.</summary>
public sealed class Retention
{
    /// <summary>
    /// These counts are passed to Planner.Keep, which decides which backups retention keeps.
    /// </summary>
    public int Daily { get; set; } = 7;
    public int Weekly { get; set; } = 4;
    public int Monthly { get; set; } = 6;
}

/// <summary>One row of history: a single run against a single server.</summary>
public sealed class RunRecord
{
    public long Id { get; set; }
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";

    /// <summary>The backup's folder name under the server.</summary>
    public string Stamp { get; set; } = "";

    /// <summary>"by hand", "scheduled", "retry", "catch-up".</summary>
    public string Trigger { get; set; } = "";

    /// <summary>"running" while in progress, then the outcome, such as "ok", "warning" or "partial".</summary>
    public string Result { get; set; } = "running";
    public string Message { get; set; } = "";
    public long Started { get; set; }
    public long Ended { get; set; }
    public long Bytes { get; set; }
    public int Items { get; set; }
    public int ItemsOk { get; set; }

    /// <summary>Where this run's backup folder was.</summary>
    public string Folder { get; set; } = "";
    /// <summary>
    /// Set once retention has deleted the folder or found it gone; removed runs are never pruned
    /// again.
    /// </summary>
    public bool Removed { get; set; }

    /// <summary>True when the run ended "ok" or "warning".</summary>
    public bool Good => Result is "ok" or "warning";
}

/// <summary>The outcome of one item of a backup run.</summary>
public sealed class ItemResult
{
    public string ItemId { get; set; } = "";
    public string Label { get; set; } = "";
    public ItemKind Kind { get; set; }
    public string Database { get; set; } = "";
    public string Path { get; set; } = "";
    public string Original { get; set; } = "";

    /// <summary>Bytes of the dump or archive before encryption.</summary>
    public long Size { get; set; }

    /// <summary>SHA-256 of that.</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>Name of the encrypted file inside the backup folder.</summary>
    public string File { get; set; } = "";
    public long EncryptedSize { get; set; }
    public string EncryptedSha256 { get; set; } = "";
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
    public long Ms { get; set; }
    public string Checks { get; set; } = "";

    [JsonIgnore]
    public bool Ok => Result is "ok" or "warning";
}

/// <summary>
/// The plain-text record kept beside a backup, so a backup can be restored from the drive alone
/// if this machine is gone and the database is lost with it.
/// </summary>
public sealed class Manifest
{
    /// <summary>
    /// Names the manifest layout so the backup can be read from the drive alone later.
    /// </summary>
    public string Format { get; set; } = "lifeboat-run-1";
    public string App { get; set; } = "";
    public string Server { get; set; } = "";
    public string Host { get; set; } = "";
    public string Stamp { get; set; } = "";
    public DateTimeOffset Started { get; set; }
    public DateTimeOffset Ended { get; set; }
    public string Result { get; set; } = "";
    /// <summary>
    /// Ties the backup to the keyring copy stored beside the backups.
    /// </summary>
    public string KeyringId { get; set; } = "";
    public List<ItemResult> Items { get; set; } = new();
}

/// <summary>Something to tell the user about, optionally tied to a server.</summary>
public sealed record Note(string Kind, string Title, string Message, string ServerId);
