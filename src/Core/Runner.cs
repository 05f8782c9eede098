/*
 * Runs one backup of one server: it connects over SSH, checks that the agent answers, and for each
 * enabled item has the server make a file. It downloads that file with resumption, compares its
 * SHA-256 with the server's, checks its content and encrypts it into a hidden partial folder. Go
 * drives the run and owns the single connection in _ssh, which DoItem and Download reopen whenever
 * it is missing or dropped. Every agent command carries the per-run token. Only after every item
 * has been tried is the result chosen, a manifest written and the partial folder renamed to its
 * stamp.
 */
namespace Lifeboat.Core;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Runs one backup of one server, end to end.
///
/// Nothing is kept on this PC until the item has been downloaded, checked against the
/// server's checksum, checked for what it claims to be, and written out in its encrypted
/// form. A half-finished folder is never given a finished one's name, and a failed run
/// is never presented as a good one.
/// </summary>
public sealed class Runner
{
    public const string ManifestName = "manifest.json";
    public const string KeyringName = "lifeboat-keyring.json";
    /// <summary>
    /// Suffix of each stored file: DoItem appends it to the server's file name, and adds ".tmp"
    /// beyond it while the file is being written.
    /// </summary>
    public const string Encrypted = ".lbx";

    private readonly Server _s;
    private readonly RunContext _ctx;
    private readonly RunProgress _p;
    private readonly CancellationToken _ct;
    /// <summary>
    /// The shared connection. Connect replaces it, Download drops it after a failed attempt, and
    /// callers reconnect whenever it is null or not connected.
    /// </summary>
    private Ssh? _ssh;
    /// <summary>
    /// Set once in Go and passed in every agent command for this run, including the closing
    /// "clean".
    /// </summary>
    private string _token = "";

    private Runner(Server s, RunContext ctx, RunProgress p, CancellationToken ct)
    { _s = s; _ctx = ctx; _p = p; _ct = ct; }

    /// <summary>
    /// A new Runner is made for each call and then dropped, so no field carries state from one run
    /// to the next.
    /// </summary>
    public static RunRecord Run(Server s, RunContext ctx, string trigger, RunProgress p, CancellationToken ct)
        => new Runner(s, ctx, p, ct).Go(trigger);

    private RunRecord Go(string trigger)
    {
        var started = DateTimeOffset.Now;
        // The stamp names both the hidden partial folder and the final one. The token adds four
        // hex digits from two random bytes, so two runs stamped in the same second still send
        // different tokens.
        var stamp = Clock.LocalNow.ToString("yyyy-MM-dd_HHmmss");
        _token = stamp + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant();

        var serverDir = Path.Combine(_ctx.Root, _s.Slug);
        var partial = Path.Combine(serverDir, "." + stamp + ".partial");
        var incoming = Path.Combine(serverDir, ".incoming", _token);
        var final = Path.Combine(serverDir, stamp);

        // Only enabled items are counted. That count is used for the record, the progress display
        // and every "x of y" message below.
        var items = _s.Items.Where(i => i.Enabled).ToList();
        var rec = new RunRecord
        {
            ServerId = _s.Id, ServerName = _s.Name, Stamp = stamp,
            Started = Clock.Now, Trigger = trigger, Items = items.Count, Folder = final
        };
        // The run is recorded as started before any work, and EndRun closes the same record at the
        // end.
        _ctx.Db.StartRun(rec);

        var results = new List<ItemResult>();
        _p.ServerId = _s.Id; _p.Count = items.Count; _p.Index = 0;
        _p.Started = Clock.Now;
        string fatal = "";
        var cancelled = false;
        try
        {
            // An empty selection is thrown as a fatal error, so the run is recorded as failed and
            // the partial folder is removed.
            if (items.Count == 0) throw new InvalidOperationException("Nothing is chosen to back up on this server.");
            Directory.CreateDirectory(partial);
            Directory.CreateDirectory(incoming);
            var keyringFile = Path.Combine(_ctx.Root, KeyringName);
            // The keyring file is rewritten when it is missing or when its text does not contain
            // the current keyring id. This is a plain substring test.
            if (!File.Exists(keyringFile) || !File.ReadAllText(keyringFile).Contains(_ctx.Keyring.Id, StringComparison.Ordinal))
                File.WriteAllText(keyringFile, _ctx.Keyring.ToJson());

            Phase("Connecting");
            Connect();
            // The reply must contain "LIFEBOAT "; otherwise the message depends on whether the
            // server is in agent mode.
            var hello = _ssh!.Agent(["hello"], null, _ct, 60);
            if (!hello.Out.Contains("LIFEBOAT ", StringComparison.Ordinal))
                throw new InvalidOperationException(_s.Mode == AccessMode.Agent
                    ? "The server did not answer as the Lifeboat agent. Check the backup-only key's line in ~/.ssh/authorized_keys (see Prepare server): " + hello.Why
                    : "The server did not run Lifeboat's request: " + hello.Why);
            // AgentVersionOf gives 0 when no number follows, so an agent that states no version is
            // refused here too.
            if (_s.Mode == AccessMode.Agent && AgentVersionOf(hello.Out) < 1)
                throw new InvalidOperationException(
                    "The Lifeboat agent on the server is older than this version of Lifeboat needs. " +
                    "Open Prepare server and install the new one.");
            // The result of clean-old is not checked; a failure here does not stop the run.
            _ssh.Agent(["clean-old"], null, _ct, 120);

            foreach (var item in items)
            {
                _ct.ThrowIfCancellationRequested();
                _p.Index++;
                // DoItem turns expected errors into a failed ItemResult instead of throwing. One
                // bad item therefore leaves the rest to run, while cancellation and other
                // exceptions still end the loop.
                results.Add(DoItem(item, incoming, partial));
            }
            Phase("Tidying up");
            try
            {
                // Download may have dropped the connection on the last item, so it is reopened
                // before the closing clean. A failure here is only logged.
                if (_ssh is null || !_ssh.Connected) Connect();
                _ssh!.Agent(["clean", _token], null, _ct, 120);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log.Write(_s.Name + ": clean: " + ex.Message); }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            // whatever was taken on the server is removed either way
            try
            {
                // A fresh short-lived connection is used with CancellationToken.None. The run's
                // token is already cancelled, and _ssh may be stuck in the command that was
                // stopped.
                using var tidy = Ssh.Connect(_s, acceptAny: false, timeoutSeconds: 10);
                tidy.Agent(["clean", _token], null, CancellationToken.None, 30);
            }
            catch (Exception ex) { Log.Write(_s.Name + ": clean after stop: " + ex.Message); }
        }
        catch (Exception ex)
        {
            // Messages of these three types are shown as they are; any other exception is prefixed
            // with its type name.
            fatal = ex is HostKeyException or InvalidOperationException or TimeoutException
                ? ex.Message : ex.GetType().Name + ": " + ex.Message;
            Log.Write($"{_s.Name}: run failed: {ex}");
        }
        finally
        {
            try { _ssh?.Dispose(); } catch { }
            // The incoming folder is removed on every path. Its parent is removed only when empty,
            // since it may still hold another token's folder.
            TryDelete(incoming, recursive: true);
            TryDeleteIfEmpty(Path.GetDirectoryName(incoming));
        }

        // --- decide the outcome, and only then put anything in place
        var ok = results.Count(r => r.Ok);
        rec.ItemsOk = ok;
        rec.Bytes = results.Where(r => r.Ok).Sum(r => r.EncryptedSize);
        rec.Ended = Clock.Now;

        // Cancel takes precedence over a fatal error, which takes precedence over item counts. For
        // example, with 3 items and 2 succeeded the result is "partial" and the message is "1 of 3
        // items failed: " followed by the failed item's label and reason.
        if (cancelled)
        {
            rec.Result = "cancelled";
            rec.Message = "Stopped before it finished." + (ok > 0 ? $" {ok} of {items.Count} items were finished and kept." : "");
        }
        else if (fatal != "")
        { rec.Result = "failed"; rec.Message = fatal; }
        else if (ok == 0)
        { rec.Result = "failed"; rec.Message = string.Join(" | ", results.Select(r => r.Label + ": " + r.Message)); }
        else if (ok < items.Count)
        { rec.Result = "partial"; rec.Message = $"{items.Count - ok} of {items.Count} items failed: " + string.Join(" | ", results.Where(r => !r.Ok).Select(r => r.Label + ": " + r.Message)); }
        else if (results.Any(r => r.Result == "warning"))
        { rec.Result = "warning"; rec.Message = string.Join(" | ", results.Where(r => r.Result == "warning").Select(r => r.Label + ": " + r.Message)); }
        else
        { rec.Result = "ok"; rec.Message = Fmt.Count(ok, "item") + " backed up, checked and encrypted."; }

        // put the finished folder in its place only if something genuine is in it
        if (ok > 0 && Directory.Exists(partial))
        {
            // The manifest lists every item's result, failed ones included, next to the files that
            // were kept.
            var manifest = new Manifest
            {
                App = "Lifeboat " + _ctx.AppVersion, Server = _s.Name, Host = _s.Host, Stamp = stamp,
                Started = started, Ended = DateTimeOffset.Now, Result = rec.Result,
                KeyringId = _ctx.Keyring.Id, Items = results
            };
            try
            {
                File.WriteAllText(Path.Combine(partial, ManifestName),
                    JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
                // The manifest is written before the rename, so a folder under the real stamp
                // never lacks its manifest.
                Directory.Move(partial, final);
            }
            catch (Exception ex)
            {
                // If the write or rename fails, the run is reported as failed even though files
                // exist, and the record points at the partial folder.
                rec.Result = "failed";
                rec.Message = "The backups were made but could not be put in place: " + ex.Message;
                rec.Folder = partial;          // leave it where it is, and say so
            }
        }
        else
        {
            // Reached when no item succeeded, including a stop before any item finished.
            TryDelete(partial, recursive: true);   // never leave a half-made folder under a real name
            rec.Folder = "";
        }

        // EndRun comes after the folder decision, so the recorded Folder matches what is on disk.
        _ctx.Db.EndRun(rec, results);
        Phase("");
        _p.ServerId = "";
        // Only "failed" and "partial" raise a note; "cancelled", "warning" and "ok" do not.
        if (rec.Result is "failed" or "partial")
            _ctx.Notify?.Invoke(new Note("failed", rec.Result == "failed" ? "Backup of " + _s.Name + " failed" : "Backup of " + _s.Name + " is incomplete", rec.Message, _s.Id));
        return rec;
    }

    // ------------------------------------------------------------------ an item

    /// <summary>The number an agent announces itself with, or 0 if it gives none.</summary>
    private static int AgentVersionOf(string hello)
    {
        // Takes the first "LIFEBOAT " line whose remainder parses as an integer. "LIFEBOAT 3"
        // gives 3, and a non-numeric line is skipped so the search goes on.
        foreach (var line in hello.Split('\n'))
            if (line.StartsWith("LIFEBOAT ", StringComparison.Ordinal))
                if (int.TryParse(line["LIFEBOAT ".Length..].Trim(), out var v)) return v;
        return 0;
    }

    /// <summary>
    /// Done and Total are reset with Interlocked because the transfer callbacks write them through
    /// Interlocked as well.
    /// </summary>
    private void Phase(string phase, string item = "")
    { _p.Phase = phase; _p.Item = item; Interlocked.Exchange(ref _p.Done, 0); Interlocked.Exchange(ref _p.Total, 0); }

    private void Connect()
    {
        try { _ssh?.Dispose(); } catch { }
        // _ssh is cleared before connecting, so a failed connect leaves it null and the next
        // caller's check reconnects.
        _ssh = null;
        _ssh = Ssh.Connect(_s, acceptAny: false, timeoutSeconds: 20);
    }

    private ItemResult DoItem(Item item, string incoming, string partial)
    {
        // The result is filled with the item's identity first, so every Fail return still says
        // which item it was.
        var r = new ItemResult { ItemId = item.Id, Kind = item.Kind, Label = item.Label, Database = item.Database, Path = item.Path };
        var t0 = Environment.TickCount64;
        string downloaded = "", staging = "";
        try
        {
            Phase("Making on the server", item.Label);
            // The database name or path is sent base64-encoded through Ssh.B64. For files, the
            // exclude patterns go by standard input, one per line.
            var args = item.Kind switch
            {
                ItemKind.MySql => new[] { "dump-mysql", _token, item.FileStem, Ssh.B64(item.Database) },
                ItemKind.Postgres => new[] { "dump-pg", _token, item.FileStem, Ssh.B64(item.Database) },
                _ => new[] { "tar", _token, item.FileStem, Ssh.B64(item.Path) }
            };
            // database settings and options go by standard input, never on a command line
            var stdin = item.Kind switch
            {
                ItemKind.MySql => MyCnf(item),
                ItemKind.Postgres => PgConn(item),
                _ => string.Join("\n", item.Excludes.Where(x => x.Trim() != "")) + "\n"
            };
            if (_ssh is null || !_ssh.Connected) Connect();
            var made = _ssh!.Agent(args, stdin, _ct, 0);
            // WARN lines are joined by spaces. If any exist, they become the item's message and
            // turn an otherwise good result into "warning".
            var warn = string.Join(" ", made.Out.Split('\n').Where(l => l.StartsWith("WARN ", StringComparison.Ordinal))
                .Select(l => l[5..].Trim()));
            // The expected answer is "OK <name> <size> <sha256>": exactly four fields, an integer
            // size and a 64-character hash.
            var okLine = made.Out.Split('\n').FirstOrDefault(l => l.StartsWith("OK ", StringComparison.Ordinal));
            if (!made.Ok || okLine is null)
                return Fail(r, made.Why, t0);

            var parts = okLine.Trim().Split(' ');
            if (parts.Length != 4 || !long.TryParse(parts[2], out var size) || parts[3].Length != 64)
                return Fail(r, "The server's answer was not understood: " + okLine, t0);
            var original = parts[1];
            // The name is joined to local paths, so it must be a bare file name: not "." or "..",
            // with no directory part and no invalid characters.
            if (original == "." || original == ".." || Path.GetFileName(original) != original
                || original.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return Fail(r, "The server's answer was not understood: " + okLine, t0);
            var sha = parts[3].ToLowerInvariant();
            r.Original = original; r.Size = size; r.Sha256 = sha;

            var free = Disk.Free(_ctx.Root);
            // For example, a 1 GiB file needs 2 GiB plus 256 MiB free. When Disk.Free returns -1
            // the check is skipped.
            var needed = size * 2 + 256L * 1048576;   // the encrypted copy is about the same size, plus room to work
            if (free >= 0 && free < needed)
                return Fail(r, $"Not enough space in the backup folder: {Fmt.Size(size)} to download and keep needs about {Fmt.Size(needed)}, and {Fmt.Size(free)} is free.", t0);

            downloaded = Path.Combine(incoming, original);
            // The check has to be repeatable. Something can damage one copy of a file in
            // transit. Downloading it a second time settles it: if the file is right now,
            // it is right; if it is damaged again, it is not stored.
            var actual = "";
            // At most two downloads are made. After a mismatch the file is deleted, so the second
            // Download starts from zero instead of resuming the damaged copy.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                Download(original, downloaded, size, item.Label);
                Phase("Checking", item.Label);
                // The flag is cleared before the change, so only the first attempt is damaged and
                // the second download must pass.
                if (_ctx.TestCorruptOnce)            // a test, between the two steps: stands in for damage on the way across
                {
                    _ctx.TestCorruptOnce = false;
                    using var f = new FileStream(downloaded, FileMode.Open, FileAccess.ReadWrite);
                    f.Position = f.Length / 2;
                    var b = f.ReadByte(); f.Position--;
                    // Flipping bit 0x40 of the middle byte is enough to change the SHA-256.
                    f.WriteByte((byte)(b ^ 0x40));
                }
                actual = Verify.Sha256(downloaded, _ct);
                if (actual == sha) break;
                Log.Write($"{_s.Name}: {original}: SHA-256 {actual} does not match the server's {sha}; downloading it again.");
                File.Delete(downloaded);
            }
            if (actual != sha)
                return Fail(r, "The downloaded file's SHA-256 does not match the server's, twice. Something between the server and this PC is changing the data (a login script that prints text can do this).", t0);
            var checks = new List<string> { "size " + Fmt.Size(size) + " and SHA-256 match the server" };

            // After the hash matches, the content is checked according to the item's kind. The
            // Problem text becomes the item's failure message.
            var v = Verify.Check(downloaded, item.Kind, _ct);
            if (!v.Ok) return Fail(r, v.Problem, t0);
            checks.Add(v.Checks);

            // --- only now that the check has passed is the file turned into lifeboat's encrypted form
            Phase("Encrypting", item.Label);
            Interlocked.Exchange(ref _p.Total, size);
            var stored = Path.Combine(partial, original + Encrypted);
            staging = stored + ".tmp";
            // The HashingStream between the encryptor and the file records the hash and length of
            // the encrypted bytes as they are written, with no second read.
            using (var inp = new FileStream(downloaded, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            using (var dst = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            using (var hs = new HashingStream(dst))
            {
                Vault.Encrypt(inp, hs, _ctx.Keyring, done => Interlocked.Exchange(ref _p.Done, done), _ct);
                // Flush(true) pushes the bytes to disk before the rename gives the file its stored
                // name.
                hs.Flush(); dst.Flush(true);
                r.EncryptedSha256 = hs.Hex();
                r.EncryptedSize = hs.Length;
            }
            // The .lbx name appears only once the file is complete; a file still being written
            // only ever has the .tmp name.
            File.Move(staging, stored, overwrite: true);
            File.Delete(downloaded);            // a download is never stored; only the encrypted copy is

            r.File = Path.GetFileName(stored);
            checks.Add("encrypted with AES-256-GCM");
            r.Checks = string.Join("; ", checks);
            r.Result = warn == "" ? "ok" : "warning";
            r.Message = warn == "" ? "Backed up and checked." : warn;
            r.Ms = Environment.TickCount64 - t0;
            return r;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or TimeoutException
            or Renci.SshNet.Common.SshException or System.Net.Sockets.SocketException)
        {
            Log.Write($"{_s.Name}: {item.Label}: {ex}");
            return Fail(r, ex.Message, t0);
        }
        finally
        {
            // This runs on success, failure and cancel alike, so no plain copy, and no half-written
            // encrypted one, stays behind.
            if (downloaded != "") TryDeleteFile(downloaded);   // whatever is kept is the .lbx, and our working copy is removed
            if (staging != "") TryDeleteFile(staging);
        }
    }

    /// <summary>Downloads from where it stopped, so a dropped network does not start a 14 GB download again.</summary>
    private void Download(string name, string local, long size, string label)
    {
        Phase("Downloading", label);
        Interlocked.Exchange(ref _p.Total, size);
        Exception? last = null;
        // Each attempt starts from what is already on disk. For a 100 MB file with 60 MB saved,
        // fetch is asked for offset 60 MB and the data is appended.
        for (var attempt = 1; attempt <= _ctx.Attempts; attempt++)
        {
            _ct.ThrowIfCancellationRequested();
            var have = File.Exists(local) ? new FileInfo(local).Length : 0L;
            // A local file longer than the server's size cannot be a prefix of it, so it is
            // discarded and fetched again from zero.
            if (have > size) { File.Delete(local); have = 0; }
            if (have == size) return;
            try
            {
                if (_ssh is null || !_ssh.Connected) Connect();
                using var sink = new FileStream(local, FileMode.Append, FileAccess.Write, FileShare.Read, 1024 * 1024);
                var start = have;
                var conn = _ssh!;
                var res = conn.Run(conn.AgentCommand("fetch", _token, name, have.ToString()), null, sink,
                    n => { Interlocked.Exchange(ref _p.Done, start + n);
                        // A test hook: past the cut point it disposes the connection once on
                        // another task, like a network drop in the middle of a transfer.
                        if (_ctx.TestCutAfter > 0 && start + n > _ctx.TestCutAfter) { _ctx.TestCutAfter = 0; Task.Run(conn.Dispose); } }, _ct, 0);
                sink.Flush(true);
                if (!res.Ok) throw new IOException("The server could not send the file: " + res.Why);
                // A short transfer with no error counts as a failed attempt and is resumed on the
                // next pass.
                if (sink.Length == size) return;
                last = new IOException($"The download stopped at {Fmt.Size(sink.Length)} of {Fmt.Size(size)}.");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or Renci.SshNet.Common.SshException or
                System.Net.Sockets.SocketException or InvalidOperationException or TimeoutException) { last = ex; }
            Log.Write($"{_s.Name}: {name}: download attempt {attempt} stopped ({last?.Message}); picking it up again.");
            // After any failed attempt the connection is dropped, so the next attempt opens a new
            // one.
            try { _ssh?.Dispose(); } catch { }
            _ssh = null;
            // The wait before retrying grows by 2 s per attempt, capped at 30 s: 2 s after the
            // first, 4 s after the second, and 30 s from the fifteenth on. There is no wait after
            // the last attempt.
            if (attempt < _ctx.Attempts) Thread.Sleep(Math.Min(30_000, 2000 * attempt));
        }
        // DoItem catches this IOException and records it as this item's failure.
        throw new IOException($"The download kept breaking off ({_ctx.Attempts} tries): {last?.Message}");
    }

    private static ItemResult Fail(ItemResult r, string why, long t0)
    { r.Result = "failed"; r.Message = why; r.Ms = Environment.TickCount64 - t0; return r; }

    // ------------------------------------------------------------------ database access

    /// <summary>A client configuration for the dump tool, sent by standard input and never as part of a command.</summary>
    public static string MyCnf(Item i)
    {
        // The backslash first, then the quote.
        static string Q(string v) => "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        // With no user, password, host or port set, the text is empty.
        var pass = Secrets.Reveal(i.DbPassSecret);
        if (i.DbUser == "" && pass == "" && i.DbHost == "" && i.DbPort == 0) return "";
        // The text is a [client] option section. Quoted values escape the backslash and the quote,
        // so a password a"b is written as "a\"b"; the port is written bare.
        var b = new StringBuilder("[client]\n");
        if (i.DbUser != "") b.Append("user=").Append(Q(i.DbUser)).Append('\n');
        if (pass != "") b.Append("password=").Append(Q(pass)).Append('\n');
        if (i.DbHost != "") b.Append("host=").Append(Q(i.DbHost)).Append('\n');
        if (i.DbPort > 0) b.Append("port=").Append(i.DbPort).Append('\n');
        return b.ToString();
    }

    /// <summary>Connection details for the dump tool: host, port, user and password, one to a line.</summary>
    public static string PgConn(Item i)
    {
        var pass = Secrets.Reveal(i.DbPassSecret);
        // Line breaks are refused because the four values are separated by line breaks, and one
        // inside the password would shift the fields.
        if (pass.Contains('\n') || pass.Contains('\r'))
            throw new InvalidOperationException("The database password cannot contain a line break.");
        // The lines are host, port, user and password. A port of 0 gives an empty line, and in the
        // password the backslash and colon are escaped, so p:w becomes p\:w.
        return $"{i.DbHost}\n{(i.DbPort > 0 ? i.DbPort.ToString() : "")}\n{i.DbUser}\n{pass.Replace("\\", "\\\\").Replace(":", "\\:")}\n";
    }

    // ------------------------------------------------------------------ local tidying

    private static void TryDelete(string dir, bool recursive)
    { try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive); } catch (Exception ex) { Log.Write("Tidy: " + ex.Message); } }
    private static void TryDeleteIfEmpty(string? dir)
    { try { if (dir is not null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { } }
    private static void TryDeleteFile(string f)
    { try { if (File.Exists(f)) File.Delete(f); } catch { } }

}

/// <summary>Passes bytes on unchanged while keeping a SHA-256 of everything that went through.</summary>
public sealed class HashingStream : Stream
{
    private readonly Stream _inner;
    private readonly IncrementalHash _h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private long _length;

    public HashingStream(Stream inner) => _inner = inner;
    /// <summary>
    /// GetHashAndReset finishes the hash and starts a new one, so Hex must be called once, after
    /// the last write.
    /// </summary>
    public string Hex() => Convert.ToHexString(_h.GetHashAndReset()).ToLowerInvariant();

    public override void Write(byte[] buffer, int offset, int count)
    { _h.AppendData(buffer, offset, count); _inner.Write(buffer, offset, count); _length += count; }
    public override void Write(ReadOnlySpan<byte> buffer)
    { _h.AppendData(buffer); _inner.Write(buffer); _length += buffer.Length; }
    public override void Flush() => _inner.Flush();
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => _length;
    public override long Position { get => _length; set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    protected override void Dispose(bool disposing)
    { if (disposing) _h.Dispose(); base.Dispose(disposing); }
}
