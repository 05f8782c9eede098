/*
 * Integration tests against an SSH server that also runs MySQL and PostgreSQL. They cover
 * confirming a host key, the agent's replies and the databases it lists, and partial, cancelled,
 * resumed and scheduled runs. They also test the backup-only key, how the agent treats what
 * arrives on stdin, and sending mail. The engine tests save a trusted server with items, start the
 * Engine and wait for the run. The download test instead calls Runner.Run directly, so RunContext
 * switches can cut or damage a transfer. Shared state set by a test, such as Clock.Override or the
 * allow file, is undone in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lifeboat.Core;

namespace Lifeboat.Tests;

public class ServerTests
{
    [Fact]
    public void Test_connection_confirms_the_identity_then_reports_the_server()
    {
        TestEnv.NewDataDir();
        var s = TestEnv.NewServer();
        // With no host key stored the first connection is refused, and the exception carries the
        // key the server showed so that it can be confirmed and saved.
        var first = Assert.Throws<HostKeyException>(() => Ssh.Connect(s));
        Assert.StartsWith("ssh-", first.Seen);

        s.HostKey = first.Seen;
        using (var ssh = Ssh.Connect(s))
        {
            var hello = ssh.Agent(["hello"]).Out.Split('\n');
            Assert.Contains("LIFEBOAT " + Ssh.AgentVersion, hello);
            Assert.Contains("mode shell", hello);
            Assert.Contains("user " + TestEnv.User, hello);
            Assert.Contains("tool pg_dump", hello);
            Assert.Contains("tool gzip", hello);
            // The system line must have text after "system " (7 characters), and the free line a
            // positive number after "free ".
            Assert.Contains(hello, l => l.StartsWith("system ") && l.Length > 7);
            Assert.Contains(hello, l => l.StartsWith("free ") && long.Parse(l[5..]) > 0);
        }

        // A made-up key in the same form, with a 43-character SHA256 fingerprint, no longer
        // matches the server, and the exception still reports the key actually seen.
        s.HostKey = "ssh-ed25519 SHA256:" + new string('A', 43);
        var changed = Assert.Throws<HostKeyException>(() => Ssh.Connect(s));
        Assert.Contains("identity has changed", changed.Message);
        Assert.Equal(first.Seen, changed.Seen);
    }

    [Fact]
    public void List_databases_for_MySQL_and_PostgreSQL()
    {
        TestEnv.NewDataDir();
        var s = TestEnv.Trusted(TestEnv.NewServer());
        using var ssh = Ssh.Connect(s);
        // Credentials reach the agent as input built by MyCnf and PgConn rather than as arguments;
        // a PostgreSQL item without a password is refused with a reason.
        Assert.Contains("shop", ssh.Agent(["list-dbs", "mysql"], Runner.MyCnf(TestEnv.MySql())).Out.Split('\n'));
        Assert.Contains("shop", ssh.Agent(["list-dbs", "pg"], Runner.PgConn(TestEnv.Pg())).Out.Split('\n'));
        var refused = ssh.Agent(["list-dbs", "pg"], Runner.PgConn(new Item { DbHost = "localhost", DbUser = TestEnv.User }));
        Assert.False(refused.Ok);
        Assert.Contains("could not list", refused.Why);
    }

    [Fact]
    public void An_item_that_cannot_be_made_gives_a_partial_run_and_a_note()
    {
        using var engine = TestEnv.NewEngine(out _);
        var notes = new List<Note>();
        // The list is locked both when adding and when reading, because Notify may be called off
        // the test thread.
        engine.Notify = n => { lock (notes) notes.Add(n); };
        var s = TestEnv.Trusted(TestEnv.NewServer());
        s.Items = [TestEnv.MySql(), TestEnv.MySql("no_such_db")];
        engine.SaveServer(s);
        engine.Start();

        var run = TestEnv.RunAndWait(engine, s.Id);
        Assert.Equal("partial", run.Result);
        Assert.Contains("1 of 2 items failed: MySQL: no_such_db", run.Message);
        // Only the good item's file is stored; the failed item leaves no .lbx behind.
        Assert.Single(Directory.GetFiles(run.Folder, "*.lbx"));
        lock (notes) Assert.Contains(notes, n => n.Kind == "failed" && n.Title == "Backup of web is incomplete");
    }

    [Fact]
    public void Stop_cancels_a_run_and_leaves_no_folder()
    {
        using var engine = TestEnv.NewEngine(out var root);
        var s = TestEnv.Trusted(TestEnv.NewServer());
        // /usr/share is large enough that the run is still packing on the server when Stop is
        // called.
        s.Items = [TestEnv.Folder("/usr/share")];
        engine.SaveServer(s);
        engine.Start();
        // "ok" only says the run was accepted; the loop then waits up to 60 seconds for the
        // packing phase before stopping it.
        Assert.Equal("ok", engine.RunNow(s.Id));
        var until = DateTime.UtcNow.AddSeconds(60);
        while (engine.Progress.Phase != "Making on the server" && DateTime.UtcNow < until) Thread.Sleep(50);
        engine.Stop(s.Id);

        var run = TestEnv.WaitForRun(engine, s.Id, 0);
        // Any tar still running as the test user is ended so that it does not carry on past the
        // test.
        TestEnv.Shell("pkill -u " + TestEnv.User + " tar");
        Assert.Equal("cancelled", run.Result);
        Assert.Equal("", run.Folder);
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, s.Slug)));
    }

    private static RunRecord RunWith(RunContext x, Server s)
        => Runner.Run(s, x, "by hand", new RunProgress(), default);

    [Fact]
    public void A_cut_download_resumes_and_a_damaged_one_is_fetched_again()
    {
        var data = TestEnv.NewDataDir();
        var s = TestEnv.Trusted(TestEnv.NewServer());
        s.Items = [TestEnv.Folder(TestEnv.Home + "/big")];
        // TestCutAfter breaks the first download part way, and the runner sets it back to 0, so
        // only attempt 1 stops and the resumed transfer completes.
        var x = new RunContext { Db = new Db(), Root = TestEnv.NewDir(), Keyring = TestEnv.Keyring, TestCutAfter = 1_000_000 };

        var cut = RunWith(x, s);
        Assert.True(cut.Result == "ok", cut.Message);
        Assert.Equal(0, x.TestCutAfter);
        var log = File.ReadAllText(Path.Combine(data, "lifeboat.log"));
        Assert.Contains("download attempt 1 stopped", log);
        Assert.DoesNotContain("download attempt 2 stopped", log);

        // TestCorruptOnce damages one download, which must be noticed and fetched again while the
        // run still ends ok.
        x.TestCorruptOnce = true;
        var damaged = RunWith(x, s);
        Assert.True(damaged.Result == "ok", damaged.Message);
        Assert.Contains("downloading it again", File.ReadAllText(Path.Combine(data, "lifeboat.log")));
    }

    [Fact]
    public void Backup_only_key_reaches_only_the_agent_and_its_folders()
    {
        using var engine = TestEnv.NewEngine(out _);
        var full = TestEnv.Trusted(TestEnv.NewServer());
        var (priv, pub) = KeyGen.Ed25519("lifeboat@test");
        try
        {
            using (var ssh = Ssh.Connect(full))
            {
                // The full-access login installs the agent with the backup-only public key and the
                // site folder as the only folder it may pack; the script goes to sh -s on stdin
                // with a 120-second limit.
                var installed = ssh.Run("sh -s", Prepare.AgentCommands(pub, [TestEnv.Home + "/site"]), null, null, default, 120);
                Assert.True(installed.Ok, installed.Why);
            }
            var s = TestEnv.NewServer("agent");
            s.HostKey = full.HostKey;
            s.Auth = AuthKind.Key;
            s.Mode = AccessMode.Agent;
            // The new server reuses the confirmed host key and signs in with the new private key,
            // stored through Secrets.Protect.
            s.KeySecret = Secrets.Protect(priv);
            using (var ssh = Ssh.Connect(s))
            {
                Assert.Contains("mode agent", ssh.Agent(["hello"]).Out);
                // This key runs only the agent: a plain command such as id fails, and a fetch name
                // containing .. is refused with no output.
                Assert.False(ssh.Run("id", null, null, null, default, 30).Ok);
                var fetch = ssh.Agent(["fetch", "x", "../../.ssh/authorized_keys", "0"]);
                Assert.Contains("not a plain name", fetch.Why);
                Assert.Equal("", fetch.Out);
            }

            s.Items = [TestEnv.Folder(TestEnv.Home + "/site"), TestEnv.Folder(TestEnv.Home + "/private")];
            engine.SaveServer(s);
            engine.Start();
            var run = TestEnv.RunAndWait(engine, s.Id);
            Assert.Equal("partial", run.Result);
            // The private folder is not in the allowed list, so that item fails and the run ends
            // partial.
            Assert.Contains("Folder: /home/lbtest/private: /home/lbtest/private is not among the folders this key may pack", run.Message);
        }
        finally { TestEnv.Shell("rm -f ~/.lifeboat/allow"); }
    }

    [Fact]
    public void The_agent_takes_what_comes_in_on_stdin_as_data_only()
    {
        TestEnv.Shell("echo kept > ~/victim; rm -f ~/smuggled");
        // As the backup-only key's forced command runs it: no arguments, the request in
        // SSH_ORIGINAL_COMMAND.
        ExecResult Agent(string request, string stdin)
            => TestEnv.Shell($"SSH_ORIGINAL_COMMAND='{request}' sh -c " + Ssh.Quote(Ssh.AgentScript), stdin);
        var login = $"{TestEnv.User}\n{TestEnv.Password}\n";
        // Extra words on the host line and a command after the login must be read as data only:
        // the request fails and no file is created.
        Assert.False(Agent("list-dbs pg", "localhost -c \\!\n\n" + login + "touch ~/smuggled\n").Ok);
        // The option file adds a result-file line aimed at ~/victim, so the file is overwritten if
        // that line is honoured.
        Agent("dump-mysql t1 shop " + Ssh.B64("shop"), $"[mysqldump]\nuser={TestEnv.User}\npassword={TestEnv.Password}\nresult-file={TestEnv.Home}/victim\n");
        Agent("clean t1", "");
        // One shell checks both: victim still holds kept, and "no" shows smuggled was never
        // created.
        Assert.Equal("kept\nno\n", TestEnv.Shell("cat ~/victim; [ -e ~/smuggled ] || echo no").Out);
    }

    [Fact]
    public void The_schedule_starts_a_run_and_retention_prunes_after_a_good_one()
    {
        using var engine = TestEnv.NewEngine(out _);
        // A start delay of zero lets the schedule act right after Start.
        engine.StartDelayMs = 0;
        var s = TestEnv.Trusted(TestEnv.NewServer());
        s.Items = [TestEnv.Folder(TestEnv.Home + "/site")];
        s.Schedule = new Schedule { Start = 2 * 60, End = 6 * 60 };
        s.Keep = new Retention { Daily = 1, Weekly = 0, Monthly = 0 };
        engine.SaveServer(s);
        // 02:30 today lies inside the 02:00 to 06:00 window, so the overridden clock makes a
        // scheduled run due.
        var night = DateTime.Today.AddHours(2.5);
        try
        {
            Clock.Override = () => Clock.FromLocal(night);
            engine.Start();
            var first = TestEnv.WaitForRun(engine, s.Id, 0, 90);
            Assert.Equal("scheduled", first.Trigger);
            Assert.Equal("ok", first.Result);

            // A day later a second good run is made by hand, and with Daily = 1 retention then
            // removes the first; the removal can come after the run returns, so the record is
            // polled for up to 30 seconds.
            Clock.Override = () => Clock.FromLocal(night.AddDays(1));
            var second = TestEnv.RunAndWait(engine, s.Id);
            Assert.Equal("ok", second.Result);
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!engine.Db.Runs(s.Id).Single(r => r.Id == first.Id).Removed && DateTime.UtcNow < until) Thread.Sleep(100);
            Assert.False(Directory.Exists(first.Folder));
            Assert.True(Directory.Exists(second.Folder));
        }
        finally { Clock.Override = null; }
    }

    [Fact]
    public async Task Mailer_delivers_to_an_SMTP_server()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A minimal SMTP server that answers each command with the code a client expects and
        // collects every line, body included, until QUIT.
        var received = Task.Run(async () =>
        {
            using var c = await listener.AcceptTcpClientAsync();
            using var stream = c.GetStream();
            var r = new StreamReader(stream);
            var w = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            var all = new StringBuilder();
            await w.WriteLineAsync("220 localhost ready");
            while (await r.ReadLineAsync() is { } line)
            {
                all.AppendLine(line);
                var verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "EHLO") await w.WriteLineAsync("250 localhost");
                else if (verb == "DATA")
                {
                    await w.WriteLineAsync("354 go on");
                    while (await r.ReadLineAsync() is { } body && body != ".") all.AppendLine(body);
                    await w.WriteLineAsync("250 queued");
                }
                else if (verb == "QUIT") { await w.WriteLineAsync("221 bye"); break; }
                else await w.WriteLineAsync("250 ok");
            }
            return all.ToString();
        });

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Two addresses in To, split by a semicolon, must each get their own RCPT TO.
        Mailer.Send(new AppSettings.Smtp { Host = "localhost", Port = port, Security = "none", From = "lifeboat@example.test", To = "owner@example.test; ops@example.test" },
            "Lifeboat: test email", "It works.");
        var text = await received;
        listener.Stop();
        Assert.Contains("RCPT TO:<owner@example.test>", text);
        Assert.Contains("RCPT TO:<ops@example.test>", text);
        Assert.Contains("Subject: Lifeboat: test email", text);
        Assert.Contains("It works.", text);
    }
}
