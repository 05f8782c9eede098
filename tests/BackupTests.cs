/*
 * Checks the whole backup path against live database servers. One shared fixture makes a single
 * backup of a MySQL database, a PostgreSQL database and a folder, and each test reads that one
 * result. The first test checks what the run stored and recorded. The restore tests scan the
 * backup root, unlock the keyring with the test passphrase and decrypt each item. The
 * guided-restore tests then load those files into new databases and folders. Because every test
 * shares the fixture, a test that alters a stored file must put it back.
 */
using Lifeboat.Core;

namespace Lifeboat.Tests;

/// <summary>One backup of a MySQL database, a PostgreSQL database and a folder, made as the app makes it.</summary>
public sealed class BackedUp : IDisposable
{
    public Engine Engine { get; }
    public string Root { get; }
    public Server Server { get; }
    public RunRecord Run { get; }

    /// <summary>
    /// xUnit builds this once for the class through IClassFixture, so every test sees the same run.
    /// SaveServer returns null when it accepts the server, and the excluded cache.tmp is what the
    /// folder restore test later expects to be missing.
    /// </summary>
    public BackedUp()
    {
        Engine = TestEnv.NewEngine(out var root);
        Root = root;
        Server = TestEnv.Trusted(TestEnv.NewServer("shop", key: true));
        Server.Items = [TestEnv.MySql(), TestEnv.Pg(), TestEnv.Folder(TestEnv.Home + "/site")];
        Server.Items[2].Excludes = ["cache.tmp"];
        Assert.Null(Engine.SaveServer(Server));
        Engine.Start();
        Run = TestEnv.RunAndWait(Engine, Server.Id);
    }

    public void Dispose() => Engine.Dispose();
}

public class BackupTests(BackedUp b) : IClassFixture<BackedUp>
{
    [Fact]
    public void Back_up_now_stores_each_item_checked_and_encrypted_and_records_it()
    {
        Assert.True(b.Run.Result == "ok", b.Run.Message);
        Assert.Equal(3, b.Run.ItemsOk);
        Assert.True(File.Exists(Path.Combine(b.Run.Folder, Runner.ManifestName)));
        Assert.Equal(3, Directory.GetFiles(b.Run.Folder, "*" + Runner.Encrypted).Length);
        // Only the finished run folder may remain; any folder left under the server's slug whose
        // name starts with a dot fails this.
        Assert.Empty(Directory.GetDirectories(Path.Combine(b.Root, b.Server.Slug), ".*"));

        var items = b.Engine.Db.RunItems(b.Run.Id);
        Assert.Equal(["ok", "ok", "ok"], items.Select(i => i.Result));
        Assert.Contains("ends with the completion line", items[0].Checks);
        Assert.Equal(b.Run.Id, b.Engine.Db.LastGood(b.Server.Id)!.Id);
    }

    [Fact]
    public void Restore_finds_checks_and_decrypts_what_the_server_made()
    {
        // Scan is given only the backup root and must find exactly the one run the fixture made.
        var run = Assert.Single(Restore.Scan([b.Root]));
        Assert.Equal("shop", run.ServerName);
        Assert.Empty(Restore.CheckFiles(run));
        // No keyring is passed here, while Decrypted below passes the test keyring; either way the
        // result must open with the test passphrase.
        var k = Restore.KeyringFor(run, null)!;
        var key = Vault.Unlock(k, TestEnv.Passphrase);
        var outDir = TestEnv.NewDir();
        foreach (var i in run.Manifest.Items)
        {
            var (path, _) = Restore.Decrypt(run, i, k, key, outDir);
            Assert.Equal(i.Sha256, Verify.Sha256(path));
        }

        // A stored file that changed afterwards is reported before anything is restored from it.
        var f = Path.Combine(run.Folder, run.Manifest.Items[0].File);
        var bytes = File.ReadAllBytes(f);
        // XOR with 1 flips the lowest bit of the last byte, and flipping it again restores the
        // exact original, which the other tests need because they decrypt this same shared file.
        bytes[^1] ^= 1;
        File.WriteAllBytes(f, bytes);
        Assert.Contains("has changed", Assert.Single(Restore.CheckFiles(run)));
        bytes[^1] ^= 1;
        File.WriteAllBytes(f, bytes);
    }

    private (string File, ItemResult Item) Decrypted(ItemKind kind)
    {
        var run = Restore.Scan([b.Root])[0];
        var i = run.Manifest.Items.Single(x => x.Kind == kind);
        var k = Restore.KeyringFor(run, TestEnv.Keyring)!;
        return (Restore.Decrypt(run, i, k, Vault.Unlock(k, TestEnv.Passphrase), TestEnv.NewDir()).Path, i);
    }

    [Theory]
    [InlineData(ItemKind.MySql)]
    [InlineData(ItemKind.Postgres)]
    public void Guided_restore_makes_a_new_database_refuses_an_existing_one_and_replaces_on_request(ItemKind kind)
    {
        var (file, i) = Decrypted(kind);
        var creds = kind == ItemKind.MySql ? TestEnv.MySql() : TestEnv.Pg();
        // A random suffix from 100000 to 999999 keeps each run of this test from meeting a
        // database left by an earlier one.
        var name = "shop_r" + Random.Shared.Next(100000, 999999);

        var made = Restore.Guided(b.Server, creds, i, file, new RestoreTarget { Name = name });
        Assert.True(made.Ok, made.Why);
        // Only the MySQL message carries a table count, so for PostgreSQL just the database name
        // is checked.
        Assert.Contains("OK restored into the database " + name + (kind == ItemKind.MySql ? " (2 tables)" : ""), made.Out);
        var again = Restore.Guided(b.Server, creds, i, file, new RestoreTarget { Name = name });
        Assert.False(again.Ok);
        Assert.Contains("already exists", again.Why);
        var replaced = Restore.Guided(b.Server, creds, i, file, new RestoreTarget { Name = name, Replace = true });
        Assert.True(replaced.Ok, replaced.Why);

        // The row count is read back with each server's own command-line client; both restored
        // databases must hold two orders.
        var count = kind == ItemKind.MySql
            ? TestEnv.Shell($"mariadb -u{TestEnv.User} -p{TestEnv.Password} -N -B -e 'SELECT COUNT(*) FROM {name}.orders'")
            : TestEnv.Shell($"PGPASSWORD={TestEnv.Password} psql -h localhost -U {TestEnv.User} -d {name} -At -c 'SELECT COUNT(*) FROM orders'");
        Assert.Equal("2", count.Out.Trim());
    }

    [Fact]
    public void Guided_restore_unpacks_a_folder_into_a_new_folder_only()
    {
        var (file, i) = Decrypted(ItemKind.Folder);
        var target = new RestoreTarget { Name = TestEnv.Home + "/restore-" + Guid.NewGuid().ToString("N")[..8] };
        var res = Restore.Guided(b.Server, null, i, file, target);
        Assert.True(res.Ok, res.Why);
        Assert.Equal("<h1>shop</h1>", TestEnv.Shell($"cat {target.Name}/site/index.html").Out.Trim());
        // cache.tmp was excluded in the fixture, so it must be absent after unpacking.
        Assert.False(TestEnv.Shell($"test -e {target.Name}/site/cache.tmp").Ok);
        // A second unpack into the same, now filled, folder is refused, since folder targets
        // cannot be replaced.
        Assert.Contains("is not empty", Restore.Guided(b.Server, null, i, file, target).Why);
        TestEnv.Shell("rm -rf " + target.Name);
    }
}
