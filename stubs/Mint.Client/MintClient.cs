// Stand-in for the maker's licence client (Mint.Client), which no registry serves. It has only
// what Lifeboat calls. The trial is real: 14 days from the first start recorded in the licence
// folder, then Expired. There is no licence server here, so its server always refuses: it issues
// no licence, and a licence file it did not issue is rejected, never honoured.
namespace Mint.Client;

public enum LicenceState { Trial, Expired, Licensed, Restricted }

public enum CheckOutcome { Confirmed, Unreachable, NoLicence }

public sealed record Licence(DateTimeOffset UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record LicenceStatus
{
    public LicenceState State { get; init; }
    public string Message { get; init; } = "";
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
    public DateTimeOffset TrialEnds { get; init; }

    /// <summary>A trial runs only until it ends, even if this status was read before that.</summary>
    public bool CanRun => State == LicenceState.Licensed || State == LicenceState.Trial && DateTimeOffset.UtcNow < TrialEnds;
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);

/// <summary>The client, keeping its files in the folder it is given.</summary>
public sealed class MintClient(string folder)
{
    private string FirstStart => Path.Combine(folder, "first-start");
    private string LicenceFile => Path.Combine(folder, "licence.json");

    /// <summary>The status as the licence folder has it.</summary>
    public LicenceStatus Load()
    {
        Directory.CreateDirectory(folder);
        var now = DateTimeOffset.UtcNow;
        // The first start is recorded once. A record that cannot be read, or lies in the future,
        // counts as a trial already over.
        if (!File.Exists(FirstStart)) File.WriteAllText(FirstStart, now.ToUnixTimeSeconds().ToString());
        var ends = long.TryParse(File.ReadAllText(FirstStart).Trim(), out var s) && s <= now.ToUnixTimeSeconds()
            ? DateTimeOffset.FromUnixTimeSeconds(s).AddDays(14) : DateTimeOffset.MinValue;
        var trial = now < ends;
        return new LicenceStatus
        {
            State = trial ? LicenceState.Trial : LicenceState.Expired,
            TrialEnds = ends,
            Message = trial ? $"The trial runs until {ends.LocalDateTime:d MMM yyyy, HH:mm}." : "The 14-day trial has ended.",
            // This client issues no licence, so any licence file here is not one of its own.
            LicenceFileRejected = File.Exists(LicenceFile),
        };
    }

    public Task<ActivationResult> ActivateAsync(string key)
        => Task.FromResult(new ActivationResult(false, "The licence server refused this key.", Load()));

    public Task<RefreshResult> RefreshAsync(bool force = false)
        => Task.FromResult(new RefreshResult(CheckOutcome.NoLicence, Load() with { Message = "The licence server has no licence for this PC." }));

    /// <summary>False: the licence server could not be reached.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync()
        => Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null)
        => Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    public void LaunchInstaller(string file, UpdateInfo update, string arguments, bool relaunch)
        => throw new UpdateVerificationException("This update was not issued by the update server, so it is not installed.");
}
