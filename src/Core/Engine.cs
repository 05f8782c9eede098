using System.Collections.Concurrent;
using System.Text.Json;

namespace Lifeboat.Core;

/// <summary>
/// The backup engine: the server list, one background worker for the runs, and a schedule clock.
/// <para>
/// A server is only run once its host key has been confirmed. When the tool may not run (trial or licence),
/// no new run starts and no old backup is removed; runs already in progress finish.
/// </para>
/// </summary>
public sealed class Engine : IDisposable
{
    private readonly object _gate = new();
    private readonly BlockingCollection<(string Server, string Trigger)> _queue = new();
    private readonly HashSet<string> _queued = new();
    private readonly CancellationTokenSource _stop = new();

    private readonly Dictionary<string, long> _said = new();
    private List<Server> _servers;
    private CancellationTokenSource? _current;
    private Thread? _worker;
    private Timer? _timer;
    private long _startedAt;

    public Engine(Db db)
    {
        Db = db;
        // Runs left as "running" by a previous process are closed before anything reads the
        // history, so Status and the planner never treat them as still in progress.
        Db.CloseAbandonedRuns();
        Settings = Load();
        _servers = Db.Servers();
        Keyring = LoadKeyring();
    }

    public Db Db { get; }
    public AppSettings Settings { get; private set; }
    public Keyring? Keyring { get; private set; }
    public RunProgress Progress { get; } = new();

    /// <summary>Raised (on a background thread) when something needs to be said out loud.</summary>
    public Action<Note>? Notify { get; set; }

    /// <summary>True while the tool may run (trial or licence); otherwise the engine is locked.</summary>
    public Func<bool> Allowed { get; set; } = () => true;

    /// <summary>The version on disk, so a backup can tell which build made it.</summary>
    public string AppVersion { get; set; } = "";

    /// <summary>How long after starting nothing is run.</summary>
    public int StartDelayMs { get; set; } = 60000;

    // ---------- settings ----------

    private AppSettings Load()
    {
        try
        {
            // A missing settings row reads as "{}", which gives default settings; unreadable JSON
            // also falls back to defaults rather than stopping startup.
            return JsonSerializer.Deserialize<AppSettings>(Db.Get("settings", "{}")) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>Update and save the shared settings.</summary>
    public void UpdateSettings(Action<AppSettings> change)
    {
        lock (_gate)
        {
            change(Settings);
            Db.Set("settings", JsonSerializer.Serialize(Settings));
        }
    }

    // ---------- keyring ----------

    private static string KeyringFile => Path.Combine(Paths.DataDir, "keyring.json");

    private static Keyring? LoadKeyring()
    {
        try
        {
            // A missing or unreadable keyring leaves Keyring null, which keeps Ready false, so
            // nothing is run or pruned until setup saves one.
            return File.Exists(KeyringFile) ? Keyring.FromJson(File.ReadAllText(KeyringFile)) : null;
        }
        catch (Exception ex)
        {
            Log.Write("Keyring: " + ex.Message);
            return null;
        }
    }

    /// <summary>True once setup has produced a keyring and a backup folder: backups can be stored and safely deleted.</summary>
    public bool Ready => Keyring != null && Settings.BackupRoot != "";

    /// <summary>Save a new keyring (created at setup) and mirror it onto a drive if one is chosen.</summary>
    public void SetKeyring(Keyring k)
    {
        Paths.EnsureDataDir();
        File.WriteAllText(KeyringFile, k.ToJson());
        Keyring = k;
        if (Settings.BackupRoot != "") CopyKeyringTo(Settings.BackupRoot);
    }

    /// <summary>Keep a copy of the keyring wherever the backups are kept, so restoring never needs the settings file.</summary>
    public void CopyKeyringTo(string root)
    {
        if (Keyring == null) return;
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, Runner.KeyringName), Keyring.ToJson());
        }
        catch (Exception ex)
        {
            Log.Write("Keyring copy: " + ex.Message);
        }
    }

    // ---------- servers ----------

    public List<Server> Servers()
    {
        lock (_gate)
        {
            // A copy is returned so callers can iterate while SaveServer or DeleteServer replaces
            // the list under the lock.
            return _servers.ToList();
        }
    }

    public Server? Find(string id)
    {
        lock (_gate)
        {
            return _servers.FirstOrDefault(s => s.Id == id);
        }
    }

    /// <summary>Add or update a server. Returns null on success, otherwise the problem to show.</summary>
    public string? SaveServer(Server s)
    {
        if (s.Name.Trim() == "") return "Give the server a name.";
        if (s.Host.Trim() == "") return "Enter the server's address.";
        if (s.User.Trim() == "") return "Enter the user name to sign in with.";
        if (s.Port is < 1 or > 65535) return "The port must be between 1 and 65535.";

        lock (_gate)
        {
            // Names are compared after trimming and ignoring case, and a server is never compared
            // with itself, so re-saving an unchanged server passes.
            if (_servers.Any(o => o.Id != s.Id && o.Name.Equals(s.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                return "Another server already has that name.";
            s.Name = s.Name.Trim();
            s.Host = s.Host.Trim();
            s.User = s.User.Trim();
            Db.Save(s);
            _servers = Db.Servers();
        }
        return null;
    }

    /// <summary>Remove a server and stop anything running against it.</summary>
    public void DeleteServer(string id)
    {
        // The run is cancelled before the row is deleted; Stop takes only the queue lock, not
        // _gate.
        Stop(id);
        lock (_gate)
        {
            Db.Delete(id);
            _servers = Db.Servers();
        }
    }

    // ---------- running ----------

    /// <summary>The server currently being backed up, or null.</summary>
    public string? CurrentServer => string.IsNullOrEmpty(Progress.ServerId) ? null : Progress.ServerId;

    /// <summary>True if this server is waiting in the queue for the worker.</summary>
    public bool IsQueued(string id)
    {
        lock (_queued)
        {
            return _queued.Contains(id);
        }
    }

    /// <summary>Queue a run. Returns "ok", "queued", "busy", or an explanation of why it cannot run.</summary>
    public string RunNow(string id, string trigger = "by hand")
    {
        if (!Allowed()) return "locked: the trial has ended and there is no licence";
        if (!Ready) return "Set up encryption and the backup folder first (Settings).";
        var s = Find(id);
        if (s == null) return "There is no such server.";
        if (s.HostKey == "") return s.Name + ": confirm the server's identity first with Test connection.";
        if (CurrentServer == id) return "busy";

        lock (_queued)
        {
            // A server already waiting is not added twice; the set is what makes duplicates
            // visible, because the collection itself allows them.
            if (!_queued.Add(id)) return "queued";
        }
        // The set is updated before the item is added to the collection, so the worker always
        // finds the id in the set when it takes the entry.
        _queue.Add((id, trigger));
        return "ok";
    }

    /// <summary>Stop a server's run, whether it is waiting or in progress.</summary>
    public void Stop(string id)
    {
        lock (_queued)
        {
            // Stop only removes the id from the set; its entry stays in the collection and the
            // worker skips it because the removal fails.
            _queued.Remove(id);
            // Under the lock, so the worker cannot dispose the run's token source in between.
            if (CurrentServer == id) _current?.Cancel();
        }
    }

    /// <summary>Start the worker and the clock that notices due schedules.</summary>
    public void Start()
    {
        _startedAt = Environment.TickCount64;
        _worker = new Thread(Work) { IsBackground = true, Name = "Lifeboat runs" };
        _worker.Start();
        // First tick after 5 s, then every 30 s; StartDelayMs still holds back runs for the first
        // minute.
        _timer = new Timer(_ => Tick(), null, 5000, 30000);
    }

    private void Work()
    {
        try
        {
            foreach (var (id, trigger) in _queue.GetConsumingEnumerable(_stop.Token))
            {
                lock (_queued)
                {
                    // A failed removal means Stop cleared this entry while it waited, so it is
                    // dropped.
                    if (!_queued.Remove(id)) continue;
                }
                // The check is repeated here because the licence may have lapsed while the entry
                // was queued.
                if (!Allowed()) continue;
                var s = Find(id);
                if (s == null || Keyring == null) continue;
                var ctx = new RunContext { Db = Db, Root = Settings.BackupRoot, Keyring = Keyring, AppVersion = AppVersion, Notify = OnRunNote };

                // Linked to _stop so Dispose cancels the current run as well as a per-server Stop.
                _current = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                try
                {
                    var r = Runner.Run(s, ctx, trigger, Progress, _current.Token);
                    if (r.Good)
                    {
                        if (Settings.NotifySuccess)
                            Notify?.Invoke(new Note("done", s.Name + " backed up", r.Message, s.Id));
                        // Pruning happens only after a good run, so old backups are never removed
                        // while the newest one failed.
                        ApplyRetention(s);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"Run {s.Name}: {ex}");
                }
                finally
                {
                    lock (_queued)
                    {
                        _current.Dispose();
                        _current = null;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
    }

    private void OnRunNote(Note n)
    {
        if (Settings.NotifyFailure) Notify?.Invoke(n);
        Email(n.Title, n.Message + "\n\nOpen Lifeboat's History page for the details.");
    }

    // ---------- the schedule clock ----------

    private void Tick()
    {
        try
        {
            if (_stop.IsCancellationRequested || !Allowed() || !Ready) return;
            // With the default 60000 ms and a 5 s first tick, the first due check happens about 65
            // s after Start.
            if (Environment.TickCount64 - _startedAt < StartDelayMs) return;

            var now = Clock.LocalNow;
            foreach (var s in Servers())
            {
                if (!s.Enabled || s.HostKey == "") continue;
                if (s.Items.All(i => !i.Enabled)) continue;
                // Skipping running or queued servers keeps the planner from queuing the same run
                // again every 30 s.
                if (CurrentServer == s.Id || IsQueued(s.Id)) continue;

                var why = Planner.Due(s.Schedule, now, Db.Runs(s.Id, 20).Select(r => (Clock.Local(r.Started), r.Good)).ToList());
                // CheckOverdue is called whether or not a run was just queued; it returns early
                // itself when the server is queued.
                if (why != Planner.Why.None) RunNow(s.Id, why == Planner.Why.CatchUp ? "catch-up" : why == Planner.Why.Retry ? "retry" : "scheduled");
                CheckOverdue(s);
            }
            CheckDisk();
        }
        catch (Exception ex)
        {
            Log.Write("Tick: " + ex.Message);
        }
    }

    private bool Once(string key, long everyMs)
    {
        lock (_said)
        {
            // Returns true at most once per key per interval; the first call for a key always
            // passes.
            if (_said.TryGetValue(key, out var at) && Clock.Now - at < everyMs) return false;
            _said[key] = Clock.Now;
            return true;
        }
    }

    private void CheckOverdue(Server s)
    {
        var st = Status(s);
        if (!st.Overdue || st.Running || st.Queued) return;
        // One overdue warning per server per 12 hours.
        if (!Once("overdue " + s.Id, 12 * Fmt.Hour)) return;
        var body = st.LastGood == null
            ? s.Name + " has no good backup yet."
            : $"The last good backup of {s.Name} was {Fmt.Ago(st.LastGood.Started)}.";
        if (Settings.NotifyFailure) Notify?.Invoke(new Note("overdue", s.Name + " is overdue", body, s.Id));
        if (Settings.Email.OnOverdue) Email(s.Name + " is overdue", body);
    }

    /// <summary>Something to say if the backup drive is running low or has gone away, otherwise empty.</summary>
    public string DiskWarning()
    {
        if (Settings.BackupRoot == "") return "";
        var free = Disk.Free(Settings.BackupRoot);
        if (free < 0) return "The backup folder cannot be reached (is the drive connected?).";
        var last = Servers().Sum(s => Db.LastGood(s.Id)?.Bytes ?? 0);
        // The threshold is the larger of the configured GB and three times the latest good
        // backups. Example: 10 GB configured and 5 GB per round gives 15 GB.
        var need = Math.Max(Settings.DiskWarnGb * 1024L * 1024 * 1024, last * 3);
        if (free >= need) return "";
        return $"Only {Fmt.Size(free)} is free where the backups are kept{(last > 0 ? "; one round of backups takes about " + Fmt.Size(last) : "")}.";
    }

    private void CheckDisk()
    {
        var msg = DiskWarning();
        if (msg == "" || !Once("disk", Fmt.Day)) return;
        Notify?.Invoke(new Note("disk", "Backup drive is running low", msg, ""));
        if (Settings.Email.OnDisk) Email("Backup drive is running low", msg);
    }

    private void Email(string subject, string body)
    {
        var m = Settings.Email;
        // Mail goes out on a pool thread so a slow SMTP server never holds up the worker or the
        // clock.
        if (!m.On || m.Host == "" || m.To == "") return;
        Task.Run(() =>
        {
            try
            {
                Mailer.Send(m, "Lifeboat: " + subject, body + "\n\n-- Lifeboat on " + Environment.MachineName);
            }
            catch (Exception ex)
            {
                Log.Write("Email: " + ex.Message);
            }
        });
    }

    /// <summary>What a server looks like right now: how fresh its last good backup is and when the next run is due.</summary>
    public ServerStatus Status(Server s)
    {
        var last = Db.LastGood(s.Id);
        var recent = Db.LastRun(s.Id);
        var overdue = s.Enabled && s.Items.Any(i => i.Enabled)
                      && (last == null ? recent is { Result: not "running" } : Clock.Now - last.Started > Settings.OverdueHours * Fmt.Hour);
        return new ServerStatus(last, recent, overdue, Planner.NextSlot(s.Schedule, Clock.LocalNow), CurrentServer == s.Id, IsQueued(s.Id));
    }

    // ---------- retention ----------

    /// <summary>
    /// Apply the server's retention rule: backups the rule does not keep are removed.
    /// Only folders inside the backup folder that really contain a backup manifest are ever deleted.
    /// </summary>
    public List<string> ApplyRetention(Server s)
    {
        var removed = new List<string>();
        if (!Allowed()) return removed;

        // Only runs that produced a folder and ended ok, warning or partial are considered; the
        // 5000 limit bounds how far back pruning looks.
        var candidates = Db.Runs(s.Id, 5000)
            .Where(r => r.Folder != "" && !r.Removed && r.Result is "ok" or "warning" or "partial")
            .ToList();
        var keep = Planner.Keep(s.Keep, candidates.Select(r => (r.Id, Clock.Local(r.Started), Good: r.Good)).ToList());

        // A trailing separator is added so that a sibling folder sharing the root's name as a
        // prefix does not pass the StartsWith check.
        var root = Path.GetFullPath(Settings.BackupRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var r in candidates.Where(r => !keep.Contains(r.Id)))
        {
            try
            {
                var folder = Path.GetFullPath(r.Folder);
                if (!folder.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("Retention: " + folder + " is outside the backup folder; left alone.");
                    continue;
                }
                // A folder already gone is still marked removed, so its row is not retried on
                // every pass.
                if (Directory.Exists(folder))
                {
                    if (!File.Exists(Path.Combine(folder, Runner.ManifestName)))
                    {
                        Log.Write("Retention: " + folder + " has no manifest; left alone.");
                        continue;
                    }
                    Directory.Delete(folder, true);
                }
                Db.MarkRemoved(r.Id);
                removed.Add(r.Stamp);
            }
            catch (Exception ex)
            {
                Log.Write("Retention " + r.Folder + ": " + ex.Message);
            }
        }
        if (removed.Count > 0) Log.Write("Retention " + s.Name + ": removed " + string.Join(", ", removed));
        return removed;
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_queued) _current?.Cancel();
        _timer?.Dispose();
        // Waits up to 15 s for the current run to honour cancellation before the process exits.
        _worker?.Join(15000);
    }
}
