using System.Data;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Lifeboat.Core;

/// <summary>
/// Integrity checks for a downloaded backup. These confirm the file itself
/// is complete on this computer (a bad download need not be a damaged
/// backup). Row-level checksums are the backup tool’s job.
/// </summary>
public static class Verify
{
    /// <summary>What mysqldump writes as its final line when it finishes.</summary>
    public const string MySqlMarker = "-- Dump completed";

    /// <summary>What pg_dump --clean writes as its final line when it finishes.</summary>
    public const string PostgresMarker = "-- PostgreSQL database dump complete";

    /// <summary>SHA256 of a local file, lowercase hex. Streams; never whole in memory.</summary>
    public static string Sha256(string file, CancellationToken ct = default)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                                          FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked once per 1 MB chunk, not mid-read.
            ct.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }
        // Hex is lowercased so fingerprints compare equal as plain strings.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    public static Outcome Check(string file, ItemKind kind, CancellationToken ct = default)
    {
        try
        {
            // Anything not a Folder is treated as a dump; Postgres is assumed for every non-MySql
            // kind.
            return kind == ItemKind.Folder ? CheckTar(file, ct) : CheckDump(file, kind, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as damage.
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or FormatException or ArgumentException)
        {
            return new Outcome(false, "", "The file is damaged: " + ex.Message, 0, 0);
        }
    }

    /// <summary>
    /// Stream the gzip, count the bytes, keep only the last 64 KB so memory
    /// stays flat, and look for the final completion line. A complete dump
    /// always ends with it, so its presence means the dump finished cleanly.
    /// Decompression errors (truncation) surface as exceptions thrown here.
    /// </summary>
    private static Outcome CheckDump(string file, ItemKind kind, CancellationToken ct)
    {
        var want = kind == ItemKind.MySql ? MySqlMarker : PostgresMarker;
        const int tailKeep = 64 * 1024;

        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                                      FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        var buffer = new byte[1024 * 1024];
        var tail = new byte[tailKeep];
        int tailHeld = 0;
        long total = 0;
        bool headerSeen = false;
        int read;
        while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Only the first chunk is examined for the header, and at most its first 4096 bytes.
            if (total == 0 && read > 0)
            {
                // A generated header comment near the top is a good sign it
                // is a real dump rather than something that merely gunzips.
                var head = Encoding.UTF8.GetString(buffer, 0, Math.Min(read, 4096));
                headerSeen = head.Contains("-- ", StringComparison.Ordinal);
            }
            total += read;

            // A read at least as large as the window replaces it outright with the last 64 KB of
            // that read.
            if (read >= tail.Length)
            {
                Buffer.BlockCopy(buffer, read - tail.Length, tail, 0, tail.Length);
                tailHeld = tail.Length;
            }
            else
            {
                // Keeps the newest bytes already held so the window stays the last 64 KB; e.g.
                // holding 65,536 and reading 1,000 keeps 64,536 old bytes, shifted to the front,
                // then appends the 1,000.
                var keep = Math.Min(tailHeld, tail.Length - read);
                Buffer.BlockCopy(tail, tailHeld - keep, tail, 0, keep);
                Buffer.BlockCopy(buffer, 0, tail, keep, read);
                tailHeld = keep + read;
            }
        }

        // An empty stream passes gzip but holds no dump, so it fails before the marker search.
        if (total == 0)
            return new Outcome(false, "gzip ok", "The dump is empty.", 0, 0);

        // The window can start mid-character; a broken leading sequence only garbles text far
        // above the marker.
        var text = Encoding.UTF8.GetString(tail, 0, tailHeld);
        var at = text.LastIndexOf(want, StringComparison.Ordinal);
        bool completionAtEnd = at >= 0 && text[at..].Split('\n').Skip(1)
            .All(l => l.Trim() == "" || l.StartsWith("--", StringComparison.Ordinal)
                                     || l.StartsWith("\\unrestrict", StringComparison.Ordinal));

        if (!completionAtEnd)
            return new Outcome(false, "gzip ok",
                $"The dump does not end with \"{want}\", so it stopped before finishing.", total, 0);

        return new Outcome(true,
            $"gzip ok, {Fmt.Size(total)} of SQL{(headerSeen ? "" : " (no header comment)")}, ends with the completion line", "", total, 0);
    }

    /// <summary>
    /// Stream gzip, stream tar, skip every entry’s data. This proves the
    /// archive and compression are intact without holding it in memory.
    /// </summary>
    private static Outcome CheckTar(string file, CancellationToken ct)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                                      FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var reader = new TarReader(gz, leaveOpen: false);

        long entries = 0, bytes = 0, files = 0;
        var buffer = new byte[1024 * 1024];
        TarEntry? entry;
        // With copyData false, each entry's data is read straight from the stream and must be
        // consumed before the next entry.
        while ((entry = reader.GetNextEntry(copyData: false)) is not null)
        {
            ct.ThrowIfCancellationRequested();
            entries++;
            var data = entry.DataStream;
            // Entries without data, such as directories, count as entries but not as files.
            if (data is null) continue;
            files++;
            int read;
            while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
                bytes += read;
        }

        // Drain trailing padding so a fully-read archive reports cleanly.
        int pad;
        // Reads the gzip stream to its end after the last tar entry, so damage past the entries
        // still throws.
        do { pad = gz.Read(buffer, 0, buffer.Length); } while (pad > 0);

        if (entries == 0)
            return new Outcome(false, "gzip ok", "The archive has nothing in it.", 0, 0);

        return new Outcome(true,
            $"gzip ok, tar read to the end: {Fmt.Count(files, "file")}, {Fmt.Count(entries, "entry", "entries")}, {Fmt.Size(bytes)}",
            "", bytes, entries);
    }

    /// <param name="Checks">What was confirmed, joined for one log line.</param>
    /// <param name="Problem">Non-empty when any check failed; says what broke.</param>
    /// <param name="Uncompressed">Bytes after decompression (for folders, the bytes held in the entries).</param>
    /// <param name="Entries">tar entries (0 for dumps).</param>
    public sealed record Outcome(bool Ok, string Checks, string Problem,
                                 long Uncompressed, long Entries);
}
