using System.IO;
using System.Text.Json;

namespace Lifeboat.Core;

public static class Restore
{
    /// <summary>
    /// Case-insensitive, so a manifest written with any capitalisation of its property names still
    /// reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One to 64 letters, digits or underscores; the name is put into SQL and shell text unquoted,
    /// so nothing else is allowed through.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DbName = new("^[A-Za-z0-9_]{1,64}$");

    /// <summary>Read the manifest of every run in the given folders.</summary>
    public static List<RunOnDisk> Scan(IEnumerable<string> roots)
    {
        var found = new List<RunOnDisk>();
        // Empty roots are dropped and the same folder given twice in different case is scanned
        // once.
        foreach (var root in roots.Where(r => r != "").Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            // Runs sit two levels down, a server folder and then one folder per run.
            foreach (var serverDir in SafeDirs(root))
                foreach (var dir in SafeDirs(serverDir))
                {
                    // Folders starting with a dot are skipped, so hidden ones are never read as
                    // runs.
                    if (Path.GetFileName(dir).StartsWith('.')) continue;
                    var manifest = Path.Combine(dir, Runner.ManifestName);
                    try
                    {
                        if (!File.Exists(manifest)) continue;
                        var m = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifest), Json);
                        // Only manifests of this exact format are listed; a null or other format
                        // is passed over without a log line.
                        if (m?.Format == "lifeboat-run-1")
                            found.Add(new RunOnDisk(root, dir, m));
                    }
                    catch (Exception ex) { Log.Write($"Restore scan {manifest}: {ex.Message}"); }
                }
        }
        // newest first
        return found.OrderByDescending(r => r.When).ToList();
    }

    /// <summary>
    /// An unreadable folder yields no children instead of stopping the whole scan.
    /// </summary>
    private static IEnumerable<string> SafeDirs(string dir)
    {
        try { return Directory.GetDirectories(dir); } catch { return Array.Empty<string>(); }
    }

    /// <summary>The keyring that encrypted a run - the current one if it matches, otherwise the copy
    /// kept next to the run.</summary>
    public static Keyring? KeyringFor(RunOnDisk r, Keyring? current)
    {
        // The current keyring is used only when its Id matches the one the run was made with.
        if (current != null && current.Id == r.Manifest.KeyringId) return current;
        try
        {
            // The saved keyring copy is looked for in the root folder, not the run folder, and
            // must match the run's keyring Id too.
            var path = Path.Combine(r.Root, Runner.KeyringName);
            if (File.Exists(path))
            {
                var k = Keyring.FromJson(File.ReadAllText(path));
                if (k != null && k.Id == r.Manifest.KeyringId) return k;
            }
        }
        catch { }
        // Null when no keyring matches, or when the saved copy is missing or cannot be read.
        return null;
    }

    /// <summary>Check the backed-up copies against the manifest before restoring from them - a missing
    /// file, or one that has changed since it was made, is better reported than half-restored.</summary>
    public static List<string> CheckFiles(RunOnDisk r, CancellationToken ct = default)
    {
        var problems = new List<string>();
        // Items that failed when the run was made have no file to check and are left out.
        foreach (var i in r.Manifest.Items.Where(i => i.Ok))
        {
            var path = Path.Combine(r.Folder, i.File);
            if (!File.Exists(path)) { problems.Add($"{i.Label}: the file {i.File} is missing."); continue; }
            // The size is checked first because it is cheap; the SHA-256 is only worked out when
            // the size matches.
            if (new FileInfo(path).Length != i.EncryptedSize)
                problems.Add($"{i.Label}: the file is not the size it was made at.");
            else if (Verify.Sha256(path, ct) != i.EncryptedSha256)
                problems.Add($"{i.Label}: the file has changed since it was made (its SHA-256 differs).");
        }
        // An empty list means every item marked Ok is present and unchanged.
        return problems;
    }

    /// <summary>Decrypt one stored result into a folder, so it can be checked and copied out. The
    /// private key is used to unwrap the key and cleared by the caller.</summary>
    public static (string Path, string Checked) Decrypt(RunOnDisk r, ItemResult i, Keyring k,
        byte[] privateKey, string outDir, Action<long>? progress = null, CancellationToken ct = default)
    {
        var src = Path.Combine(r.Folder, i.File);
        Directory.CreateDirectory(outDir);
        var outPath = Path.Combine(outDir, i.Original);
        // Decryption writes to a ".part" file, so a failed or cancelled run never leaves a file
        // under the final name.
        var partial = outPath + ".part";
        try
        {
            using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                Vault.Decrypt(input, output, k, privateKey, progress, ct);
            // This compares the plaintext against the hash the server reported, which catches a
            // wrong key or a bad file even when decryption itself succeeds.
            if (Verify.Sha256(partial, ct) != i.Sha256)
                throw new InvalidDataException("The decrypted file is not what the server made (its SHA-256 differs).");
            var check = Verify.Check(partial, i.Kind, ct);
            if (!check.Ok) throw new InvalidDataException(check.Problem);
            // The file is only moved to its final name after both checks pass, replacing any
            // earlier copy.
            File.Move(partial, outPath, overwrite: true);
            return (outPath, $"SHA-256 matches what the server made; {check.Checks}");
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file before the error is
            // rethrown.
            try { File.Delete(partial); } catch { }
            throw;
        }
    }

    /// <summary>Commands for someone who would rather run them themselves: get the file across, then
    /// restore it, or restore it into a database with a new name so the database already there is left
    /// alone. File backups unpack into a new folder for the same reason.</summary>
    public static string Commands(ItemResult i, string file, Server? s)
    {
        var name = Path.GetFileName(file);
        var target = s == null ? "user@your-server" : $"{s.User}@{s.Host}";
        // scp takes the port as a capital -P and needs none for 22.
        var from = s == null || s.Port == 22 ? "" : $"-P {s.Port} ";
        var head =
$@"# 1. Copy the file to the server (from this PC; Windows 10 and 11 have scp built in):
scp {from}""{file}"" {target}:/tmp/

# 2. On the server:
";
        return i.Kind switch
        {
            ItemKind.MySql => head +
$@"# Into the same database ({i.Database}); tables in the backup replace tables of the same name:
gunzip < /tmp/{name} | mysql -u root -p

# Or into a new, empty database, leaving {i.Database} alone:
mysql -u root -p -e 'CREATE DATABASE {i.Database}_restored'
gunzip < /tmp/{name} | sed -e '/^CREATE DATABASE/d' -e '/^USE `/d' | mysql -u root -p {i.Database}_restored

rm /tmp/{name}
",
            ItemKind.Postgres => head +
$@"# Into a new, empty database (PostgreSQL restores into an empty one):
createdb {i.Database}_restored
gunzip < /tmp/{name} | psql -v ON_ERROR_STOP=1 --single-transaction -d {i.Database}_restored

rm /tmp/{name}
",
            _ => head +
$@"# Unpack into a new folder, then compare or move what you need:
mkdir -p /tmp/restore-{DateTime.Now:yyyyMMdd}
tar -xzf /tmp/{name} -C /tmp/restore-{DateTime.Now:yyyyMMdd}
# The files are in /tmp/restore-{DateTime.Now:yyyyMMdd}/{Leaf(i.Path)} (it was {i.Path}).

rm /tmp/{name}
"
        };
    }

    /// <summary>
    /// Last part of a path with '/' separators; a trailing slash is ignored, so "/var/www/" gives
    /// "www".
    /// </summary>
    private static string Leaf(string p)
    {
        p = p.TrimEnd('/');
        var last = p.LastIndexOf('/');
        return last < 0 ? p : p[(last + 1)..];
    }

    /// <summary>Say why a restore target cannot be used, or null when it can. A folder target gets a
    /// full path and must be new or empty, and a database target gets a MySQL-safe name - so nothing
    /// unsafe reaches a shell or a statement.</summary>
    public static string? CheckTarget(ItemKind kind, RestoreTarget t)
    {
        if (kind == ItemKind.Folder)
        {
            // A path that is only slashes trims to "" and is refused along with relative paths.
            if (!t.Name.StartsWith('/') || t.Name.TrimEnd('/') == "") return "Give the folder to unpack into as a full path, e.g. /tmp/restore-shop.";
            // Quotes, line breaks and ".." are refused so the name cannot leave its quoting or
            // climb out of the path it names.
            if (t.Name.Contains('\n') || t.Name.Contains('\'') || t.Name.Contains("..")) return "That folder name cannot be used (no quotes, line breaks or ..).";
            // Replace is refused for folders; the folder script itself also refuses a target that
            // is not empty.
            if (t.Replace) return "Folders are only restored into a new or empty folder.";
            return null;
        }
        if (!DbName.IsMatch(t.Name)) return "A database name for restoring may use letters, digits and _ only.";
        return null;
    }

    /// <summary>Restore one stored result into the server, by Lifeboat itself: the SHA-256 is checked
    /// after the file arrives, and only then does the database process run - it reads the file from
    /// disk and the passwords from stdin, so no password ever reaches a shell's arguments or its
    /// history. With replace, the database of that name is dropped and made anew; otherwise an existing
    /// database stops the restore. Needs a full server; a backup-only one is refused.</summary>
    public static ExecResult Guided(Server s, Item? creds, ItemResult i, string file,
        RestoreTarget t, Action<string>? say = null, Action<long>? progress = null, CancellationToken ct = default)
    {
        // An Agent-mode server has a backup-only key, so it is refused before any connection is
        // made.
        if (s.Mode == AccessMode.Agent)
            throw new InvalidOperationException("This server uses a backup-only key, which cannot change the server. Use the commands to restore by hand, or give Lifeboat a full account for the server first.");
        if (CheckTarget(i.Kind, t) is { } bad) throw new InvalidOperationException(bad);
        // The "~/" is kept outside the quotes so the remote shell expands it; the rest is quoted.
        var dest = "~/" + Ssh.Quote(".lifeboat/restore/" + Path.GetFileName(file));
        using var ssh = Ssh.Connect(s, timeoutSeconds: 20);
        say?.Invoke("Sending the file to the server…");
        using (var f = File.OpenRead(file))
        {
            // umask 077 makes the uploaded file readable by its owner only.
            var up = ssh.Upload("umask 077; mkdir -p ~/.lifeboat/restore && cat > " + dest, f, progress, ct);
            if (!up.Ok) return up;
        }
        // Falls back to shasum where sha256sum is missing; both print the hash first, which the
        // prefix test relies on.
        var check = ssh.Run($"sha256sum {dest} 2>/dev/null || shasum -a 256 {dest}", null, null, null, ct, 600);
        if (!check.Out.StartsWith(i.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The cleanup ignores the caller's token, so it still runs after a cancellation.
            ssh.Run("rm -f " + dest, null, null, null, default, 30);
            return new ExecResult { Code = 9, Out = "ERR The file did not arrive whole on the server (its SHA-256 differs). Nothing was changed." };
        }
        say?.Invoke("Restoring…");
        var script = i.Kind switch { ItemKind.MySql => MySqlScript, ItemKind.Postgres => PostgresScript, _ => FolderScript };
        var stdin = i.Kind switch
        {
            ItemKind.MySql => creds != null ? Runner.MyCnf(creds) : "",
            ItemKind.Postgres => creds != null ? Runner.PgConn(creds) : "\n\n\n\n",
            _ => ""
        };
        // The script gets dest, the target name and the mode as $1, $2 and $3; "lifeboat-restore"
        // fills $0.
        var cmd = "sh -c " + Ssh.Quote(Common + script) + $" lifeboat-restore {dest} {Ssh.Quote(t.Name)} {(t.Replace ? "replace" : "new")}";
        // Timeout 0 is passed because a restore has no fixed upper bound on how long it runs.
        var res = ssh.Run(cmd, stdin, null, null, ct, 0);
        // The sent file is removed whatever the result.
        ssh.Run("rm -f " + dest, null, null, null, default, 30);
        Log.Write($"Guided restore of {i.Label} from {s.Name} into {t.Name} ({(t.Replace ? "replace" : "new")}): {(res.Ok ? "ok" : res.Why)}");
        return res;
    }

    /// <summary>
    /// Shared shell preamble: it turns a leading "~/" in $1 into $HOME itself, because a quoted
    /// tilde is not expanded.
    /// </summary>
    private const string Common = "umask 077\ndie() { echo \"ERR $*\"; exit 3; }\nhas_text() { grep -q '[^[:space:]]' \"$1\" 2>/dev/null; }\nf=\"$1\"; target=\"$2\"; mode=\"$3\"\ncase \"$f\" in \"~/\"*) f=\"$HOME/${f#\\~/}\" ;; esac\n[ -f \"$f\" ] || die \"the sent file is not there\"\n";

    /// <summary>
    /// The options file receives the stdin credentials through mktemp and is removed on every exit
    /// path; the pipe's exit code is saved to a .rc file because plain sh has no pipefail.
    /// </summary>
    private const string MySqlScript = "M=$(command -v mysql 2>/dev/null || command -v mariadb 2>/dev/null) || die \"the mysql client is not installed on the server\"\ncnf=$(mktemp); cat > \"$cnf\"\nrun() { if has_text \"$cnf\"; then \"$M\" --defaults-extra-file=\"$cnf\" \"$@\"; else \"$M\" \"$@\"; fi; }\nn=$(run -N -B -e \"SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME='$target'\") || { rm -f \"$cnf\"; die \"could not sign in to MySQL\"; }\nif [ \"$n\" != \"0\" ] && [ \"$mode\" != \"replace\" ]; then rm -f \"$cnf\"; die \"the database $target already exists; choose a new name, or choose to replace it\"; fi\nif [ \"$mode\" = \"replace\" ]; then run -e \"DROP DATABASE IF EXISTS \\`$target\\`\" || { rm -f \"$cnf\"; die \"could not drop $target\"; }; fi\nrun -e \"CREATE DATABASE \\`$target\\`\" || { rm -f \"$cnf\"; die \"could not make the database $target\"; }\n{ gunzip < \"$f\" | sed -e '/^CREATE DATABASE/d' -e '/^USE `/d' | run \"$target\" 2>\"$f.err\"; echo $? > \"$f.rc\"; }\nrc=$(cat \"$f.rc\"); rm -f \"$f.rc\"\n[ \"$rc\" = \"0\" ] || { e=$(tail -c 1500 \"$f.err\"); rm -f \"$cnf\" \"$f.err\"; die \"mysql stopped with code $rc: $e\"; }\nrm -f \"$f.err\"\necho \"OK restored into the database $target ($(run -N -B -e \"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA='$target'\") tables)\"\nrm -f \"$cnf\"";

    /// <summary>
    /// The password goes into a PGPASSFILE rather than an argument, and --no-password makes psql
    /// fail instead of prompting.
    /// </summary>
    private const string PostgresScript = "command -v psql >/dev/null 2>&1 || die \"psql is not installed on the server\"\nIFS= read -r host; IFS= read -r port; IFS= read -r user; IFS= read -r pass\nA=\"\"\n[ -n \"$host\" ] && A=\"$A -h $host\"\n[ -n \"$port\" ] && A=\"$A -p $port\"\n[ -n \"$user\" ] && A=\"$A -U $user\"\nPGPASSFILE=$(mktemp); export PGPASSFILE\n[ -n \"$pass\" ] && printf '*:*:*:*:%s\\n' \"$pass\" > \"$PGPASSFILE\"\nn=$(psql $A --no-password -d postgres -At -c \"SELECT COUNT(*) FROM pg_database WHERE datname='$target'\") || { rm -f \"$PGPASSFILE\"; die \"could not sign in to PostgreSQL\"; }\nif [ \"$n\" != \"0\" ] && [ \"$mode\" != \"replace\" ]; then rm -f \"$PGPASSFILE\"; die \"the database $target already exists; choose a new name, or choose to replace it\"; fi\nif [ \"$mode\" = \"replace\" ]; then psql $A --no-password -d postgres -q -c \"DROP DATABASE IF EXISTS \\\"$target\\\"\" || { rm -f \"$PGPASSFILE\"; die \"could not drop $target (is something still connected to it?)\"; }; fi\npsql $A --no-password -d postgres -q -c \"CREATE DATABASE \\\"$target\\\"\" || { rm -f \"$PGPASSFILE\"; die \"could not make the database $target\"; }\n{ gunzip < \"$f\" | psql $A --no-password -q -v ON_ERROR_STOP=1 --single-transaction -d \"$target\" >/dev/null 2>\"$f.err\"; echo $? > \"$f.rc\"; }\nrc=$(cat \"$f.rc\"); rm -f \"$PGPASSFILE\" \"$f.rc\"\n[ \"$rc\" = \"0\" ] || { e=$(tail -c 1500 \"$f.err\"); rm -f \"$f.err\"; die \"psql stopped with code $rc: $e\"; }\nrm -f \"$f.err\"\necho \"OK restored into the database $target\"";

    // The folder script has no use for stdin, so it is drained to /dev/null first.
    private const string FolderScript = "cat > /dev/null\nif [ -e \"$target\" ]; then\n    [ -d \"$target\" ] || die \"$target exists and is not a folder\"\n    [ -z \"$(ls -A \"$target\" 2>/dev/null)\" ] || die \"$target is not empty; Lifeboat only unpacks into a new or empty folder\"\nfi\nmkdir -p \"$target\" || die \"could not make $target\"\ntar -xzf \"$f\" -C \"$target\" 2>\"$f.err\" || { e=$(tail -c 1500 \"$f.err\"); rm -f \"$f.err\"; die \"tar stopped: $e\"; }\nrm -f \"$f.err\"\necho \"OK unpacked into $target ($(find \"$target\" -type f | wc -l | tr -d ' ') files)\"";
}
