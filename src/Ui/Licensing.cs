using Lifeboat.Core;
using Mint.Client;

namespace Lifeboat.Ui;

/// <summary>The licence as the app sees it: the client, the status it last gave, and an update
/// found but not installed yet.</summary>
public static class Licensing
{
    /// <summary>This build's version, shown in About and written into every backup.</summary>
    public static string Version { get; } = typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public static string StoreUrl => "https://bratavioapps.com/lifeboat/buy";
    public static string ManageUrl => "https://bratavioapps.com/lifeboat/licence";

    /// <summary>The client has no storage of its own, so its licence file is kept in Lifeboat's data
    /// folder.</summary>
    public static MintClient Client { get; } = new(Paths.LicenceDir);

    private static LicenceStatus _status = Client.Load();

    public static event Action? Changed;

    public static UpdateInfo? PendingUpdate { get; set; }

    public static LicenceStatus Status
    {
        get
        {
            // A trial that ran out while Lifeboat was open is read again, so it shows as ended.
            if (_status.State == LicenceState.Trial && !_status.CanRun) Reload();
            // LIFEBOAT_DEV_EXPIRED=1 shows read-only mode on demand.
            return Paths.DevExpired ? _status with { State = LicenceState.Expired, Licence = null } : _status;
        }
    }

    public static void Set(LicenceStatus status)
    {
        _status = status;
        Changed?.Invoke();
    }

    /// <summary>Read the stored licence again.</summary>
    public static void Reload() => _status = Client.Load();

    /// <summary>The state in a few words, shown large on the Licence page.</summary>
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Trial when s.CanRun => "Trial: " + Fmt.Count((long)Math.Ceiling((s.TrialEnds - DateTimeOffset.UtcNow).TotalDays), "day") + " left",
        LicenceState.Trial or LicenceState.Expired => "Trial ended",
        LicenceState.Licensed => "Licensed",
        _ => "Licence restricted",
    };
}
