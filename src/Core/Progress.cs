namespace Lifeboat.Core;

/// <summary>Progress of a backup while it is running, for interfaces to show. It is shared between
/// threads, and the readers only ever look - the worst a torn read can show is a wrong number for a
/// moment.</summary>
public sealed class RunProgress
{
    /// <summary>
    /// The strings are volatile so readers on other threads see a new reference without locking.
    /// </summary>
    public volatile string ServerId = "";
    public volatile string Phase = "";
    public volatile string Item = "";
    /// <summary>
    /// The numeric fields are not volatile and can briefly show stale or torn values.
    /// </summary>
    public long Done;    // inside the item being handled now
    public long Total;
    public int Index;    // how many items are finished in this server
    public int Count;
    /// <summary>
    /// Holds ticks; elapsed time is the current ticks minus this value.
    /// </summary>
    public long Started; // ticks, for the elapsed time

}

/// <summary>What one backup run needs to know, including hooks that let tests cut a run off halfway
/// or make one file bad.</summary>
public sealed class RunContext
{
    public required Db Db { get; init; }
    public required string Root { get; init; }
    public required Keyring Keyring { get; init; }
    public Action<Note>? Notify { get; init; }
    public string AppVersion { get; init; } = "";

    /// <summary>Tries to give a changing file before it is given up on as a mixed copy.</summary>
    public int Attempts { get; init; } = 4;

    /// <summary>More than zero: after that many backup bytes, one transfer is cut off and fails with a
    /// network error.</summary>
    public long TestCutAfter { get; set; }

    /// <summary>True: the first file is backed up corrupted (its manifest hash no longer matches what
    /// it decrypts to) so the proof has something to catch.</summary>
    public bool TestCorruptOnce { get; set; }
}
