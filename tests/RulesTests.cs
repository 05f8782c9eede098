/*
 * Unit tests of the rules that need no remote server: when a schedule makes a run due, which runs
 * retention keeps, how a dump or archive is checked, which servers and restore targets are
 * accepted, and what read-only mode holds back. Times are built from one fixed day, so the
 * scheduling cases do not depend on the clock. IpcTests checks that a later launch reaches the
 * running copy and gets no answer once it stops.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Lifeboat.Core;

namespace Lifeboat.Tests;

public class RulesTests
{
    private static readonly DateTime Day = new(2026, 12, 10);
    /// <summary>
    /// At(hour, min, day) counts from midnight of the fixed day, and a negative day reaches back,
    /// so At(2, 10, -1) is 02:10 the day before.
    /// </summary>
    private static DateTime At(int hour, int min = 0, int day = 0) => Day.AddDays(day).AddHours(hour).AddMinutes(min);
    /// <summary>
    /// Start and End are minutes after midnight: 120 to 360 is a window from 02:00 to 06:00.
    /// </summary>
    private static readonly Schedule Night = new() { Start = 2 * 60, End = 6 * 60 };

    [Fact]
    public void Due_runs_in_the_window_catches_up_retries_spaced_and_stops()
    {
        var none = new List<(DateTime, bool)>();
        // At 01:59 the window has not opened and the last success was yesterday, so nothing is due
        // yet.
        Assert.Equal(Planner.Why.None, Planner.Due(Night, At(1, 59), [(At(2, 10, -1), true)]));
        Assert.Equal(Planner.Why.Scheduled, Planner.Due(Night, At(2, 30), none));
        // Yesterday's failures do not use up tonight's tries.
        Assert.Equal(Planner.Why.Scheduled, Planner.Due(Night, At(2, 30), [(At(2, 0, -1), false), (At(2, 40, -1), false), (At(3, 20, -1), false)]));
        // At 09:00, past the window with no run today, the missed night is caught up unless
        // CatchUp is off; a schedule with On off is never due.
        Assert.Equal(Planner.Why.CatchUp, Planner.Due(Night, At(9), none));
        Assert.Equal(Planner.Why.None, Planner.Due(new Schedule { Start = 120, End = 360, CatchUp = false }, At(9), none));
        Assert.Equal(Planner.Why.None, Planner.Due(new Schedule { Start = 120, End = 360, On = false }, At(2, 30), none));

        // A failure at 02:10 is not retried at 02:35, 25 minutes on, but is at 02:40, 30 minutes
        // on.
        Assert.Equal(Planner.Why.None, Planner.Due(Night, At(2, 35), [(At(2, 10), false)]));
        Assert.Equal(Planner.Why.Retry, Planner.Due(Night, At(2, 40), [(At(2, 10), false)]));
        // Three failures in tonight's window end the retries, and a success after a failure ends
        // them too.
        Assert.Equal(Planner.Why.None, Planner.Due(Night, At(4), [(At(2), false), (At(2, 31), false), (At(3, 2), false)]));
        Assert.Equal(Planner.Why.None, Planner.Due(Night, At(3), [(At(2), false), (At(2, 31), true)]));
    }

    [Fact]
    public void Keep_holds_the_newest_success_what_came_after_and_the_buckets()
    {
        // Ten successes, ids 0 to 9, one a day starting 20 days back, plus failure 100 five days
        // back; Daily = 3 keeps the three newest successes, 7 to 9, and the failure that came
        // after them.
        var runs = Enumerable.Range(0, 10).Select(d => ((long)d, At(2, 0, d - 20), true)).ToList();
        runs.Add((100, At(2, 0, -5), false));
        var keep = Planner.Keep(new Retention { Daily = 3, Weekly = 0, Monthly = 0 }, runs);
        Assert.Equal(new long[] { 7, 8, 9, 100 }, keep.Order());

        // Failures after the last success never push it out.
        var failing = new List<(long, DateTime, bool)> { (1, At(2, 0, -9), true), (2, At(2, 0, -8), false), (3, At(2, 0, -7), false) };
        // With every bucket at zero the newest success, 1, still stays, and so do failures 2 and 3
        // after it; with only failures, default retention keeps both.
        Assert.Equal(new long[] { 1, 2, 3 }, Planner.Keep(new Retention { Daily = 0, Weekly = 0, Monthly = 0 }, failing).Order());
        Assert.Equal(new long[] { 2, 3 }, Planner.Keep(new Retention(), failing.Skip(1).ToList()).Order());
    }

    private static string Gz(string text)
    {
        var f = Path.Combine(TestEnv.NewDir(), "dump.sql.gz");
        using (var gz = new GZipStream(File.Create(f), CompressionLevel.Fastest))
            gz.Write(Encoding.UTF8.GetBytes(text));
        return f;
    }

    [Fact]
    public void Check_accepts_complete_dumps_and_archives_and_refuses_the_rest()
    {
        Assert.True(Verify.Check(Gz("-- MariaDB dump\nCREATE TABLE t (id int);\n-- Dump completed on 2026-12-10  2:00:01\n"), ItemKind.MySql).Ok);
        Assert.True(Verify.Check(Gz("--\n-- PostgreSQL database dump\n--\nCREATE TABLE t ();\n-- PostgreSQL database dump complete\n--\n\\unrestrict abc\n"), ItemKind.Postgres).Ok);
        Assert.Contains("does not end with", Verify.Check(Gz("-- MariaDB dump\nCREATE TABLE t (id int);\nINSERT INTO t VALUES (1"), ItemKind.MySql).Problem);
        Assert.Equal("The dump is empty.", Verify.Check(Gz(""), ItemKind.MySql).Problem);

        var tar = Path.Combine(TestEnv.NewDir(), "files.tar.gz");
        using (var gz = new GZipStream(File.Create(tar), CompressionLevel.Fastest))
        using (var w = new TarWriter(gz))
        {
            w.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "site/"));
            w.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "site/a.txt") { DataStream = new MemoryStream(new byte[5000]) });
        }
        var ok = Verify.Check(tar, ItemKind.Folder);
        Assert.True(ok.Ok, ok.Problem);
        Assert.Equal(2, ok.Entries);

        var bytes = File.ReadAllBytes(tar);
        // One byte in the middle and the byte at Length - 5, which falls in the gzip trailer's
        // CRC-32, are inverted, so the archive must be reported as damaged.
        bytes[bytes.Length / 2] ^= 0xff;
        bytes[bytes.Length - 5] ^= 0xff;
        File.WriteAllBytes(tar, bytes);
        Assert.StartsWith("The file is damaged", Verify.Check(tar, ItemKind.Folder).Problem);
    }

    [Fact]
    public void SaveServer_refuses_incomplete_or_clashing_servers()
    {
        using var engine = TestEnv.NewEngine(out _);
        var s = TestEnv.NewServer("Web");
        Assert.Null(engine.SaveServer(s));
        // Saving the same server twice is an update and passes, while a new server named " web "
        // clashes with "Web", so names are compared trimmed and without regard to case.
        Assert.Null(engine.SaveServer(s));
        Assert.Equal("Another server already has that name.", engine.SaveServer(TestEnv.NewServer(" web ")));
        Assert.Equal("Give the server a name.", engine.SaveServer(TestEnv.NewServer(" ")));
        Assert.Equal("Enter the server's address.", engine.SaveServer(new Server { Name = "b", User = "u" }));
        Assert.Equal("Enter the user name to sign in with.", engine.SaveServer(new Server { Name = "b", Host = "h" }));
        Assert.Equal("The port must be between 1 and 65535.", engine.SaveServer(new Server { Name = "b", Host = "h", User = "u", Port = 0 }));
        Assert.Single(engine.Servers());
    }

    [Fact]
    public void CheckTarget_lets_only_safe_names_through()
    {
        // Null means accepted and any other value is the reason for refusing. A folder must be an
        // absolute path with no .. and no quote, and cannot be replaced. A database name like
        // shop_restored passes, but a hyphen, backtick or semicolon is refused.
        Assert.Null(Restore.CheckTarget(ItemKind.Folder, new RestoreTarget { Name = "/tmp/restore-shop" }));
        Assert.NotNull(Restore.CheckTarget(ItemKind.Folder, new RestoreTarget { Name = "tmp/restore" }));
        Assert.NotNull(Restore.CheckTarget(ItemKind.Folder, new RestoreTarget { Name = "//" }));
        Assert.NotNull(Restore.CheckTarget(ItemKind.Folder, new RestoreTarget { Name = "/tmp/../etc" }));
        Assert.NotNull(Restore.CheckTarget(ItemKind.Folder, new RestoreTarget { Name = "/tmp/it's" }));
        Assert.NotNull(Restore.CheckTarget(ItemKind.Folder, new RestoreTarget { Name = "/tmp/x", Replace = true }));
        Assert.Null(Restore.CheckTarget(ItemKind.MySql, new RestoreTarget { Name = "shop_restored", Replace = true }));
        Assert.NotNull(Restore.CheckTarget(ItemKind.Postgres, new RestoreTarget { Name = "shop-restored" }));
        Assert.NotNull(Restore.CheckTarget(ItemKind.MySql, new RestoreTarget { Name = "a`; DROP" }));
    }

    [Fact]
    public void Read_only_starts_nothing_and_prunes_nothing_and_pruning_stays_inside_the_backup_folder()
    {
        using var engine = TestEnv.NewEngine(out var root);
        var s = TestEnv.NewServer();
        s.Keep = new Retention { Daily = 1, Weekly = 0, Monthly = 0 };
        engine.SaveServer(s);
        var outside = TestEnv.NewDir();
        // Records an ok run with no items, started at 02:00 on the given day and stamped "d" plus
        // the day, in the given folder; the manifest is written as an empty JSON object unless
        // manifest is false.
        string Run(int day, string folder, bool manifest = true)
        {
            Directory.CreateDirectory(folder);
            if (manifest) File.WriteAllText(Path.Combine(folder, Runner.ManifestName), "{}");
            var r = new RunRecord { ServerId = s.Id, ServerName = s.Name, Stamp = "d" + day, Started = Clock.FromLocal(At(2, 0, day)), Folder = folder };
            engine.Db.StartRun(r);
            r.Result = "ok";
            engine.Db.EndRun(r, []);
            return folder;
        }
        // With Daily = 1 only newest is kept by the rules, yet of the older three only old may go:
        // bare has no manifest and away lies outside the backup root.
        var old = Run(-3, Path.Combine(root, s.Slug, "old"));
        var bare = Run(-2, Path.Combine(root, s.Slug, "bare"), manifest: false);
        var away = Run(-1, Path.Combine(outside, "away"));
        var newest = Run(0, Path.Combine(root, s.Slug, "newest"));

        var trial = engine.Allowed;
        engine.Allowed = () => false;
        Assert.StartsWith("locked", engine.RunNow(s.Id));
        Assert.Empty(engine.ApplyRetention(s));
        Assert.True(Directory.Exists(old));

        engine.Allowed = trial;
        // ApplyRetention returns the stamps of the runs it deleted, and the deleted run's record
        // stays in the database, flagged Removed.
        Assert.Equal(["d-3"], engine.ApplyRetention(s));
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(bare) && Directory.Exists(away) && Directory.Exists(newest));
        Assert.True(engine.Db.Runs(s.Id).Single(r => r.Stamp == "d-3").Removed);
    }
}

public class IpcTests
{
    [Fact]
    public void A_later_launch_is_answered_by_the_running_copy_and_by_nobody_after_it_quits()
    {
        TestEnv.NewDataDir();
        using var running = new CancellationTokenSource();
        // The handler echoes the command and its arguments, then a second line, so the reply shows
        // that both were carried across.
        Ipc.Serve(c => c.Cmd + " " + string.Join(",", c.Args) + "\nshown", running.Token);
        // The expected reply joins its lines with Environment.NewLine where the handler wrote a
        // bare line feed.
        Assert.Equal("show --tray" + Environment.NewLine + "shown", Ipc.Ask(new Command { Cmd = "show", Args = ["--tray"] }));
        running.Cancel();
        // The pause gives the cancelled server time to stop before the 500 ms ask has to find
        // nobody answering.
        Thread.Sleep(300);
        Assert.Null(Ipc.Ask(new Command { Cmd = "show" }, 500));
    }
}
