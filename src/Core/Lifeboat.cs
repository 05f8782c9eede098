namespace Lifeboat.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MimeKit;
using Renci.SshNet;
using Renci.SshNet.Common;

/// <summary>An SSH connection to a server: runs agent commands, feeds their standard input,
/// copies or captures their output and collects their error output.</summary>
public sealed class Ssh : IDisposable
{
    private readonly SshClient _client;
    private readonly Server _server;

    public string SeenHostKey { get; private set; } = "";

    public const int AgentVersion = 1;
    public static string AgentScript { get; } = LoadAgent();

    private static string LoadAgent()
    {
        // Embedding the agent as a resource means the installed app needs no file beside it.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("lifeboat-agent.sh")!;
        using var r = new StreamReader(s);
        // The script runs through sh, which would read a carriage return as part of each word.
        return r.ReadToEnd().Replace("\r\n", "\n");
    }

    private Ssh(Server server, SshClient client)
    {
        _server = server;
        _client = client;
    }

    /// <summary>
    /// acceptAny only matters on first contact. Once a host key is stored, it is always enforced.
    /// </summary>
    public static Ssh Connect(Server s, bool acceptAny = false, int timeoutSeconds = 20)
    {
        var methods = new List<AuthenticationMethod>();
        if (s.Auth == AuthKind.Key)
        {
            var key = Secrets.Reveal(s.KeySecret);
            // An empty secret means no key was stored.
            if (key == "") throw new InvalidOperationException("No private key is stored for this server.");
            var pass = Secrets.Reveal(s.KeyPassSecret);
            PrivateKeyFile keyFile;
            try
            {
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(key));
                // An empty passphrase selects the constructor without one.
                keyFile = pass == "" ? new PrivateKeyFile(ms) : new PrivateKeyFile(ms, pass);
            }
            catch (Exception ex) when (ex is SshPassPhraseNullOrEmptyException
                                     or SshException
                                     or InvalidOperationException or ArgumentException)
            {
                // The hint depends on whether a passphrase was stored.
                throw new InvalidOperationException("The private key could not be read"
                    + (pass == "" ? " (if it has a passphrase, enter it)" : " (is its passphrase right?)")
                    + ": " + ex.Message);
            }
            methods.Add(new PrivateKeyAuthenticationMethod(s.User, keyFile));
        }
        else
        {
            var password = Secrets.Reveal(s.PasswordSecret);
            methods.Add(new PasswordAuthenticationMethod(s.User, password));
            // Some servers refuse plain password but accept keyboard-interactive.
            var kbd = new KeyboardInteractiveAuthenticationMethod(s.User);
            kbd.AuthenticationPrompt += (_, e) =>
            {
                // Every prompt is answered with the password, whatever it asks.
                foreach (var prompt in e.Prompts) prompt.Response = password;
            };
            methods.Add(kbd);
        }

        var client = new SshClient(new ConnectionInfo(s.Host, s.Port, s.User, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
        });
        // Drop dead connections early rather than during the next command.
        client.KeepAliveInterval = TimeSpan.FromSeconds(30);

        var ssh = new Ssh(s, client);
        string? mismatch = null;
        client.HostKeyReceived += (_, e) =>
        {
            // The stored HostKey must use this same "name SHA256:fingerprint" form, because the
            // comparison below is ordinal.
            ssh.SeenHostKey = $"{e.HostKeyName} SHA256:{e.FingerPrintSHA256}";
            if (string.IsNullOrEmpty(s.HostKey))
            {
                // Without a stored key and without acceptAny the handshake is refused. The catch
                // below turns that into a HostKeyException carrying the fingerprint seen, so it
                // can be shown for confirmation.
                e.CanTrust = acceptAny; // First contact: the user confirmed this fingerprint.
                return;
            }
            e.CanTrust = string.Equals(s.HostKey, ssh.SeenHostKey, StringComparison.Ordinal);
            // The mismatch is recorded so the catch filter can tell a rejected host key apart from
            // other connection failures.
            if (!e.CanTrust) mismatch = ssh.SeenHostKey;
        };

        // Every failure path disposes the client, because no Ssh is returned to own it.
        try
        {
            client.Connect();
        }
        catch (SshConnectionException) when (mismatch != null || (s.HostKey == "" && !acceptAny))
        {
            client.Dispose();
            if (mismatch != null)
                throw new HostKeyException(
                    $"The server's identity has changed. It now presents {mismatch}, but Lifeboat knows it as {s.HostKey}. " +
                    "If you rebuilt or moved the server, open it in Lifeboat and use Test connection to accept the new key. " +
                    "If not, someone may be intercepting the connection.", mismatch);
            throw new HostKeyException(
                "This server's identity has not been confirmed yet. Open it in Lifeboat and use Test connection.",
                ssh.SeenHostKey);
        }
        catch (SshAuthenticationException ex)
        {
            client.Dispose();
            throw new InvalidOperationException($"The server refused the sign-in for {s.User}: {ex.Message}");
        }
        catch (Exception ex) when (ex is global::System.Net.Sockets.SocketException
                                    or SshOperationTimeoutException
                                    or TimeoutException)
        {
            client.Dispose();
            throw new InvalidOperationException($"Could not reach {s.Host}:{s.Port}: {ex.Message}");
        }
        catch
        {
            client.Dispose();
            throw;
        }

        return ssh;
    }

    /// <summary>The agent line for an account: through the key's forced command it must not be
    /// repeated (it would land in the agent's argument list); in shell mode it has to be the line.</summary>
    public string AgentCommand(params string[] args)
        => _server.Mode == AccessMode.Agent
            ? string.Join(' ', args)
            : "sh -c " + Quote(AgentScript) + " lifeboat-agent " + string.Join(' ', args);

    /// <summary>Single-quote for the remote shell.</summary>
    public static string Quote(string s) => "'" + s.Replace("'", "'\"'\"'") + "'";

    /// <summary>A string argument as Base64, so what the user typed never needs quoting on the
    /// command line.</summary>
    public static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>Run an agent command with `lifeboat-agent` prefixed automatically.</summary>
    public ExecResult Agent(string[] args, string? stdin = null, CancellationToken ct = default, int timeoutSeconds = 0)
        => Run(AgentCommand(args), stdin, null, null, ct, timeoutSeconds);

    // Longest stdout may be silent while a stream is copied before the line is taken as lost.
    public static TimeSpan StallLimit { get; set; } = TimeSpan.FromSeconds(120);

    /// <summary>Execute. If <paramref name="sink"/> is provided the command's stdout is copied into
    /// it, with progress ticks via callback; otherwise up to four million bytes of it are kept.</summary>
    public ExecResult Run(string command, string? stdin, Stream? sink, Action<long>? progress,
                          CancellationToken ct, int timeoutSeconds = 0)
        => Run(command, stdin == null ? null : input =>
        {
            // An empty input is sent as a single newline rather than nothing, so that its end is
            // sent too.
            input.Write(Encoding.UTF8.GetBytes(stdin == "" ? "\n" : stdin));
        }, sink, progress, ct, timeoutSeconds);

    /// <summary>Feeds a file to the command's standard input in chunks, reporting the bytes sent.</summary>
    public ExecResult Upload(string command, Stream file, Action<long>? progress, CancellationToken ct)
        => Run(command, input =>
        {
            var buffer = new byte[256 * 1024];
            long sent = 0;
            int n;
            while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked between chunks. A Write that is already blocked is not
                // interrupted.
                ct.ThrowIfCancellationRequested();
                input.Write(buffer, 0, n);
                sent += n;
                // Progress reports the running total, not the chunk size.
                progress?.Invoke(sent);
            }
            // An empty file ends the line instead, so "to EOF" reads an empty input, not none.
            if (sent == 0) input.Write(Encoding.UTF8.GetBytes("\n"));
        }, null, null, ct);

    private ExecResult Run(string command, Action<Stream>? feed, Stream? sink, Action<long>? progress,
                           CancellationToken ct, int timeoutSeconds = 0)
    {
        using var cmd = _client.CreateCommand(command);
        cmd.CommandTimeout = timeoutSeconds > 0
            ? TimeSpan.FromSeconds(timeoutSeconds)
            : Timeout.InfiniteTimeSpan; // Backups legitimately take hours.

        // The command is started before its input is written. The input stream is closed at the
        // end of the block below, so the agent reaches the end of its input before stdout is read.
        var begun = cmd.ExecuteAsync(ct);

        // Without input nothing is sent, not even its end: a quick command that reads none can end,
        // and its channel close, first, and SSH.NET may then send the end after the close, which
        // makes the server drop the whole connection. A command that ends before its input stream
        // is asked for has its channel closed, so SSH.NET refuses the stream and the input is
        // dropped.
        if (feed != null)
        {
            Stream input;
            try { input = cmd.CreateInputStream(); } catch (InvalidOperationException) { input = Stream.Null; }
            using (input) feed(input);
        }

        // Output and error are read by separate threads: stderr typically stays empty, so sharing
        // one handler could stall on a full pipe. EOF on stdout means the command produced its
        // output; exit status arrives with the channel close.
        var errorTask = Task.Run(() =>
        {
            using var r = new StreamReader(cmd.ExtendedOutputStream, Encoding.UTF8);
            var all = r.ReadToEnd();
            // Only the tail of a long error text is kept. For a 50,000-character stderr,
            // characters 30,000 to 50,000 are kept.
            return all.Length <= 20_000 ? all : all[^20_000..];
        });

        long copied = 0;
        string captured = "";
        var buffer = new byte[256 * 1024];
        var @out = cmd.OutputStream;

        // A protocol stall means the connection died without being noticed (NAT resets, suspend):
        // read with a deadline and check liveness, or this could hang forever. While a stream is
        // being copied the deadline is generous, as the work behind the pipe is not always visible
        // on stdout.
        var stall = sink != null ? StallLimit : Timeout.InfiniteTimeSpan;
        if (sink != null)
        {
            while (true)
            {
                int n = Read(@out, buffer, stall, ct);
                if (n <= 0) break;
                sink.Write(buffer, 0, n);
                copied += n;
                progress?.Invoke(copied);
            }
        }
        else
        {
            using var m = new MemoryStream();
            while (true)
            {
                int n = Read(@out, buffer, stall, ct);
                if (n <= 0) break;

                // The cap is checked before each write, so the captured text can pass 4,000,000
                // bytes by up to one buffer, up to 4,262,143 bytes. Bytes always counts the full
                // output.
                if (m.Length < 4_000_000) m.Write(buffer, 0, n);
                copied += n;
            }
            captured = Encoding.UTF8.GetString(m.ToArray());
        }

        try
        {
            // Bounded, like the reads: a client that never hands the exit status over, holding its
            // end of the SSH channel open, would otherwise hang the whole run. Nothing here has
            // failed, the answer simply never arrived, so the account holder is told that.
            if (!begun.Wait(TimeSpan.FromSeconds(60), ct))
                throw new IOException("The server did not finish the command after sending its output.");
        }
        catch (AggregateException ag) when (ag.InnerException is SshOperationTimeoutException)
        {
            throw new TimeoutException("The server took too long to answer.");
        }
        catch (AggregateException ag) when (ag.InnerException is OperationCanceledException)
        {
            throw new OperationCanceledException(ct);
        }
        catch (AggregateException ag) when (ag.InnerException != null)
        {
            throw new IOException("The connection failed: " + ag.InnerException.Message, ag.InnerException);
        }

        // This makes sure a cancelled run never returns a result, even if the command had already
        // finished.
        ct.ThrowIfCancellationRequested();

        // If the connection was lost after the output, the error text on this side may still be
        // empty: wait for it a moment rather than reporting the loss and hiding the real message.
        string errText = errorTask.Wait(TimeSpan.FromSeconds(10)) ? errorTask.Result : "";

        return new ExecResult
        {
            Code = cmd.ExitStatus ?? -1,
            Out = captured,
            Err = errText,
            Bytes = copied,
        };
    }

    // A read that actually notices silence. A connection can die without telling us, and
    // Renci.SshNet's flag may be wrong on a silently dead one; disposing the client ends the read.
    private int Read(Stream s, byte[] buffer, TimeSpan stall, CancellationToken ct)
    {
        // The blocking read runs on its own task so the caller can wake every 2 seconds to check
        // for cancellation, a lost connection or a stall. With a 120 s limit, a stall is noticed
        // after at most about 122 s.
        var t = Task.Run(() => s.Read(buffer, 0, buffer.Length));
        var since = DateTime.UtcNow;
        // WaitAny, unlike Wait, does not throw when the read faults, so the branch below reports it.
        while (Task.WaitAny([t], TimeSpan.FromSeconds(2)) < 0)
        {
            string? why = ct.IsCancellationRequested ? "stopped"
                : !_client.IsConnected ? "The connection to the server was lost."
                : (stall != Timeout.InfiniteTimeSpan && DateTime.UtcNow - since > stall)
                    ? $"The server sent nothing for {stall.TotalSeconds:0} seconds; the connection is taken as lost."
                : null;
            if (why != null)
            {
                // After a give-up the client is disposed, so this Ssh cannot run further commands.
                // The abandoned read task ends when its stream does.
                try { _client.Disconnect(); } catch { }
                try { _client.Dispose(); } catch { }
                // The sentinel only decides which exception to throw. Cancellation surfaces with
                // the caller's token.
                if (why == "stopped") throw new OperationCanceledException(ct);
                throw new IOException(why);
            }
        }
        if (t.IsFaulted)
            throw new IOException("The connection failed: " + t.Exception!.InnerException!.Message,
                                  t.Exception.InnerException);
        return t.Result;
    }

    public bool Connected => _client.IsConnected;

    public void Dispose()
    {
        // Errors from Disconnect are ignored so that Dispose always runs.
        try { if (_client.IsConnected) _client.Disconnect(); } catch { }
        _client.Dispose();
    }
}

/// <summary>The application's settings and their defaults.</summary>
public sealed class AppSettings
{
    public bool NotifySuccess { get; set; }

    public string BackupRoot { get; set; } = "";
    public string Theme { get; set; } = "system";
    public int OverdueHours { get; set; } = 24;
    public int DiskWarnGb { get; set; } = 10;
    public bool NotifyFailure { get; set; } = true;

    public Smtp Email { get; set; } = new();

    public sealed class Smtp
    {
        public bool On { get; set; }
        public string Host { get; set; } = "";
        public int Port { get; set; } = 587;
        public string Security { get; set; } = "starttls"; // starttls, ssl, none
        public string User { get; set; } = "";
        public string PassSecret { get; set; } = "";
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public bool OnOverdue { get; set; } = true;
        public bool OnDisk { get; set; } = true;
    }
}

public static class Mailer
{
    /// <summary>Sends a short notification. Failures are thrown to the caller.</summary>
    public static void Send(AppSettings.Smtp m, string subject, string body, CancellationToken ct = default)
    {
        if (m.Host == "" || m.To == "") throw new InvalidOperationException("The email settings are not complete (server and recipient are needed).");
        var msg = new MimeMessage();
        // With no From address, the SMTP user name is used as the sender.
        msg.From.Add(MailboxAddress.Parse(m.From != "" ? m.From : m.User));
        foreach (var to in m.To.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            msg.To.Add(MailboxAddress.Parse(to));
        msg.Subject = subject;
        msg.Body = new TextPart("plain") { Text = body };

        using var c = new SmtpClient { Timeout = 30_000 };
        // Any value other than "ssl" or "none" uses STARTTLS.
        var sec = m.Security switch
        {
            "ssl" => MailKit.Security.SecureSocketOptions.SslOnConnect,
            "none" => MailKit.Security.SecureSocketOptions.None,
            _ => MailKit.Security.SecureSocketOptions.StartTls,
        };
        c.Connect(m.Host, m.Port, sec, ct);
        // Sign-in is attempted only when a user name is set.
        if (m.User != "") c.Authenticate(m.User, Secrets.Reveal(m.PassSecret), ct);
        c.Send(msg, ct);
        c.Disconnect(true, ct);
    }
}
public static class Prepare
{
    /// <summary>The shell lines that install the agent, list the folders it may pack and let the
    /// backup key in, limited to the agent.</summary>
    public static string AgentCommands(string publicKey, IEnumerable<string> allowFolders)
    {
        // Only the key type and the key itself, so an earlier line for the same key is found
        // whatever its comment.
        var shown = string.Join(' ', publicKey.Split(' ').Take(2));
        var b = new StringBuilder();

        b.Append("# 1. Install the Lifeboat agent (it can only make and hand over backups)\n");
        b.Append("mkdir -p ~/.lifeboat && chmod 700 ~/.lifeboat\n");
        // The quoted delimiter stops the remote shell from expanding $ or backticks inside the
        // script, so it is written exactly as embedded.
        b.Append("cat > ~/.lifeboat/lifeboat-agent <<'LIFEBOAT_AGENT_END'\n");
        // The trailing newlines are trimmed and exactly one is added, so the end marker always
        // sits alone on its own line.
        b.Append(Ssh.AgentScript.TrimEnd('\n')).Append('\n');
        b.Append("LIFEBOAT_AGENT_END\n");
        b.Append("chmod 700 ~/.lifeboat/lifeboat-agent\n\n");

        var folders = allowFolders.Where(f => f.Trim() != "").ToList();
        if (folders.Count > 0)
        {
            b.Append("# 2. The only folders this key may pack\n");
            b.Append("cat > ~/.lifeboat/allow <<'LIFEBOAT_ALLOW_END'\n");
            foreach (var f in folders) b.Append(f.Trim()).Append('\n');
            b.Append("LIFEBOAT_ALLOW_END\n\n");
        }

        // When no allow list is written, this step is numbered 2 so the numbering has no gap.
        b.Append($"# {(folders.Count > 0 ? 3 : 2)}. Let the backup-only key in, limited to the agent\n");
        b.Append("mkdir -p ~/.ssh && chmod 700 ~/.ssh && touch ~/.ssh/authorized_keys && chmod 600 ~/.ssh/authorized_keys\n");
        // grep -v exits 1 when it keeps no lines, which happens when the file held only this key,
        // so the copy back accepts 0 or 1 and stops only on 2, an error. Writing back with cat
        // rather than moving the file keeps the original file's mode and owner.
        b.Append($"if grep -qF '{shown}' ~/.ssh/authorized_keys; then grep -vF '{shown}' ~/.ssh/authorized_keys > ~/.ssh/authorized_keys.lifeboat; " +
                 "[ $? -le 1 ] && cat ~/.ssh/authorized_keys.lifeboat > ~/.ssh/authorized_keys; rm -f ~/.ssh/authorized_keys.lifeboat; fi\n");
        // The old line for this key was removed just above, so running these lines twice still
        // leaves one entry. The forced command sends every sign-in with this key to the agent, and
        // restrict turns off forwarding and terminals.
        b.Append($"echo 'command=\"$HOME/.lifeboat/lifeboat-agent\",restrict {publicKey}' >> ~/.ssh/authorized_keys\n");
        return b.ToString();
    }

    /// <summary>Statements creating Lifeboat's own read-only MySQL account.</summary>
    public static string MySqlUser(string password)
        => "CREATE USER IF NOT EXISTS 'lifeboat'@'localhost' IDENTIFIED BY '" + SqlText(password, true) + "';\n" +
           "GRANT SELECT, SHOW VIEW, TRIGGER, LOCK TABLES, EVENT ON *.* TO 'lifeboat'@'localhost';\n";

    public static string PostgresUser(string password)
        => "CREATE ROLE lifeboat LOGIN PASSWORD '" + SqlText(password, false) + "';\n" +
           "GRANT pg_read_all_data TO lifeboat;\n";

    private static string SqlText(string? s, bool backslashes)
    {
        var text = s ?? "";
        // MySQL treats a backslash in a string literal as an escape, so it is doubled there.
        // PostgreSQL with standard strings takes it literally. Given a\b'c, MySQL receives
        // 'a\\b''c' and PostgreSQL receives 'a\b''c'.
        if (backslashes) text = text.Replace("\\", "\\\\");
        return text.Replace("'", "''");
    }

    /// <summary>
    /// The 56-character alphabet leaves out l, o, I, O, 0 and 1. GetInt32 picks without modulo
    /// bias, so 24 characters give about 139 bits.
    /// </summary>
    public static string NewPassword()
        => string.Concat(Enumerable.Range(0, 24).Select(_ =>
            "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789"[
                System.Security.Cryptography.RandomNumberGenerator.GetInt32(
                    "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length)]));
}
/// <summary>What backups are sealed with: an ID, the public key, and the private key sealed
/// twice.</summary>
public sealed class Keyring
{
    public string Format { get; set; } = "lifeboat-keyring-1";
    public string Id { get; set; } = "";
    public DateTimeOffset Created { get; set; }
    public string PublicKey { get; set; } = "";

    /// <summary>Two ways in, both holding the same private key: the passphrase for routine
    /// restores, the recovery code for the worst days.</summary>
    public Sealed Passphrase { get; set; } = new();
    public Sealed Recovery { get; set; } = new();

    /// <summary>
    /// Each seal keeps its own KDF settings, salt and nonce, so the passphrase and the recovery
    /// code can each be opened with the parameters they were made with.
    /// </summary>
    public sealed class Sealed
    {
        public string Kdf { get; set; } = "";
        public int MemoryKiB { get; set; }
        public int Iterations { get; set; }
        public int Parallelism { get; set; }
        public string Salt { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Box { get; set; } = "";
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] IdBytes => Convert.FromHexString(Id);

    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] Public => Convert.FromBase64String(PublicKey);

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);
    /// <summary>
    /// A null result or any other Format fails the pattern and throws.
    /// </summary>
    public static Keyring FromJson(string json)
        => System.Text.Json.JsonSerializer.Deserialize<Keyring>(json)
           is { Format: "lifeboat-keyring-1" } k ? k : throw new InvalidDataException("This is not a Lifeboat keyring.");
}

public sealed class WrongKeyException : Exception
{
    public WrongKeyException(string message) : base(message) { }
}
