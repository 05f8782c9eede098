using Lifeboat.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lifeboat.Tests;

/// <summary>The test servers that tests/setup.sh starts on this machine, and a scratch app.</summary>
public static class TestEnv
{
    public const string Host = "localhost";
    public const int Port = 2222;
    public const string User = "lbtest";
    public const string Password = "lbtest-Pass-1";
    public const string Passphrase = "correct horse battery";
    public const string Home = "/home/lbtest";

    private static readonly Lazy<Keyring> Shared = new(() => Vault.Create(Passphrase, out _));
    public static Keyring Keyring => Shared.Value;

    public static string NewDir() => Directory.CreateTempSubdirectory("lifeboat-test-").FullName;

    /// <summary>A fresh data folder for the app, as LIFEBOAT_DATA_DIR points it.</summary>
    public static string NewDataDir()
    {
        var d = NewDir();
        Environment.SetEnvironmentVariable("LIFEBOAT_DATA_DIR", d);
        return d;
    }

    public static Server NewServer(string name = "web", bool key = false) => new()
    {
        Name = name, Host = Host, Port = Port, User = User,
        Auth = key ? AuthKind.Key : AuthKind.Password,
        PasswordSecret = key ? "" : Secrets.Protect(Password),
        KeySecret = key ? Secrets.Protect(File.ReadAllText(Home + "/.ssh/test_key")) : "",
        Schedule = new Schedule { On = false },
    };

    /// <summary>Accepts the host key the server shows, as Test connection does once confirmed.</summary>
    public static Server Trusted(Server s)
    {
        try { using (Ssh.Connect(s)) { } }
        catch (HostKeyException h) { s.HostKey = h.Seen; }
        return s;
    }

    public static Item MySql(string db = "shop") => new()
    { Kind = ItemKind.MySql, Database = db, DbHost = "localhost", DbUser = User, DbPassSecret = Secrets.Protect(Password) };

    public static Item Pg(string db = "shop") => new()
    { Kind = ItemKind.Postgres, Database = db, DbHost = "localhost", DbUser = User, DbPassSecret = Secrets.Protect(Password) };

    public static Item Folder(string path) => new() { Kind = ItemKind.Folder, Path = path };

    /// <summary>An engine on a fresh data folder and backup folder, set up as SetupWindow leaves it,
    /// allowed to run as the app allows it: while the licence client says so (a new trial).</summary>
    public static Engine NewEngine(out string root)
    {
        NewDataDir();
        root = NewDir();
        var licence = new Mint.Client.MintClient(Paths.LicenceDir);
        var engine = new Engine(new Db()) { Allowed = () => licence.Load().CanRun };
        engine.SetKeyring(Keyring);
        var r = root;
        engine.UpdateSettings(s => s.BackupRoot = r);
        return engine;
    }

    /// <summary>Queues a run by hand and waits for it to be recorded as ended.</summary>
    public static RunRecord RunAndWait(Engine engine, string id, int seconds = 120)
    {
        var before = engine.Db.Runs(id).Count;
        Assert.Equal("ok", engine.RunNow(id));
        return WaitForRun(engine, id, before, seconds);
    }

    public static RunRecord WaitForRun(Engine engine, string id, int before, int seconds = 120)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            var runs = engine.Db.Runs(id);
            if (runs.Count > before && runs[0].Result != "running" && engine.CurrentServer != id) return runs[0];
            Thread.Sleep(200);
        }
        throw new TimeoutException("The run did not end in time.");
    }

    /// <summary>A command on the test server with the full account.</summary>
    public static ExecResult Shell(string command, string? stdin = null)
    {
        using var ssh = Ssh.Connect(Trusted(NewServer()));
        return ssh.Run(command, stdin, null, null, default, 60);
    }
}
