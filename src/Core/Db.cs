/*
 * Persists servers, backup runs, per-item run outcomes and key/value settings in one SQLite file
 * through a single connection that the constructor opens and sets up. Every statement goes through
 * Exec or Query, and both take the same lock, so calls from any thread run one at a time. Servers
 * and run items are stored as compact JSON blobs, while runs are spread over columns that MapRun
 * reads back in RunCols order. StartRun inserts a run marked 'running' and sets its id, and EndRun
 * later updates that row by the id. CloseAbandonedRuns fails any run still left 'running'.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace Lifeboat.Core;
/// <summary>
/// The whole product's memory: servers, runs, item outcomes, settings. One SQLite file,
/// readable by anything that can read a file. One connection, every access behind a
/// lock — it is small, it is local, and concurrency belongs nowhere near it.
/// </summary>
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    /// <summary>
    /// A C# lock can be re-entered by the thread that holds it, so StartRun can hold the gate while
    /// Exec and Query take it again.
    /// </summary>
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    public Db(string? file = null)
    {
        Paths.EnsureDataDir();
        // With pooling off, disposing the connection closes the file instead of returning it to a
        // pool.
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file ?? Paths.DbFile, Pooling = false }.ToString());
        _c.Open();
        // busy_timeout makes a statement wait up to 5000 ms for a lock held by another connection
        // to the same file before it fails.
        Exec("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;");
        // Every statement uses IF NOT EXISTS, so this runs safely on each open, but it never
        // changes tables that already exist.
        Exec(@"
CREATE TABLE IF NOT EXISTS servers (id TEXT PRIMARY KEY, sort INTEGER NOT NULL DEFAULT 0, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS runs (
    id INTEGER PRIMARY KEY AUTOINCREMENT, server_id TEXT NOT NULL, server_name TEXT NOT NULL, stamp TEXT NOT NULL,
    started INTEGER NOT NULL, ended INTEGER NOT NULL DEFAULT 0, trig TEXT NOT NULL DEFAULT '', result TEXT NOT NULL,
    message TEXT NOT NULL DEFAULT '', bytes INTEGER NOT NULL DEFAULT 0, folder TEXT NOT NULL DEFAULT '',
    items INTEGER NOT NULL DEFAULT 0, items_ok INTEGER NOT NULL DEFAULT 0, removed INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS runs_server ON runs(server_id, started);
CREATE TABLE IF NOT EXISTS run_items (run_id INTEGER NOT NULL, json TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS run_items_run ON run_items(run_id);
CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
");
    }
    /// <summary>
    /// A null argument is bound as SQL NULL through DBNull.Value.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            c.CommandText = sql;
            foreach (var (n, v) in args)
                c.Parameters.AddWithValue(n, v ?? DBNull.Value);
            c.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// All rows are read into the list before the lock is released, so the reader never outlives
    /// the lock.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            c.CommandText = sql;
            foreach (var (n, v) in args)
                c.Parameters.AddWithValue(n, v ?? DBNull.Value);
            using var r = c.ExecuteReader();
            var list = new List<T>();
            while (r.Read())
                list.Add(map(r));
            return list;
        }
    }
    // --- servers -------------------------------------------------------------------------
    public List<Server> Servers() => Query("SELECT json FROM servers ORDER BY sort, rowid", r => JsonSerializer.Deserialize<Server>(r.GetString(0), Json)!);
    /// <summary>
    /// New servers go after the current highest sort value: with sorts 1, 2 and 5 the next is 6,
    /// and an empty table gives 1. On a conflicting id only json is replaced, so an existing server
    /// keeps its place.
    /// </summary>
    public void Save(Server s)
    {
        var next = Query("SELECT COALESCE(MAX(sort), 0) + 1 FROM servers", r => r.GetInt32(0))[0];
        Exec("INSERT INTO servers (id, sort, json) VALUES ($id, $sort, $json) ON CONFLICT(id) DO UPDATE SET json = excluded.json",
            ("$id", s.Id), ("$sort", next), ("$json", JsonSerializer.Serialize(s, Json)));
    }
    /// <summary>
    /// Only the servers row is deleted, and runs and run_items rows carrying this id are kept.
    /// </summary>
    public void Delete(string serverId) => Exec("DELETE FROM servers WHERE id = $id", ("$id", serverId));
    // --- runs & items --------------------------------------------------------------------
    public long StartRun(RunRecord r)
    {
        lock (_gate)
        {
            Exec(@"INSERT INTO runs (server_id, server_name, stamp, started, trig, result, folder, items)
VALUES ($s, $n, $st, $t, $tr, 'running', $f, $i)",
                ("$s", r.ServerId), ("$n", r.ServerName), ("$st", r.Stamp), ("$t", r.Started), ("$tr", r.Trigger), ("$f", r.Folder), ("$i", r.Items));
            // Still inside the same lock: last_insert_rowid() belongs to THIS connection, so no
            // other access can run between the two queries.
            return r.Id = Query("SELECT last_insert_rowid()", x => x.GetInt64(0))[0];
        }
    }
    /// <summary>
    /// The items are appended as new rows, so calling this twice for one run stores its items
    /// twice.
    /// </summary>
    public void EndRun(RunRecord r, IEnumerable<ItemResult> items)
    {
        Exec(@"UPDATE runs SET ended = $e, result = $r, message = $m, bytes = $b, folder = $f, items = $i, items_ok = $ok WHERE id = $id",
            ("$e", r.Ended), ("$r", r.Result), ("$m", r.Message), ("$b", r.Bytes), ("$f", r.Folder), ("$i", r.Items), ("$ok", r.ItemsOk), ("$id", r.Id));
        foreach (var i in items)
            Exec("INSERT INTO run_items (run_id, json) VALUES ($r, $j)", ("$r", r.Id), ("$j", JsonSerializer.Serialize(i, Json)));
    }

    /// <summary>
    /// A run still marked 'running' when this is called was cut off before it could finish.
    /// Every row in that state is closed as failed.
    /// </summary>
    public void CloseAbandonedRuns()
        => Exec("UPDATE runs SET result = 'failed', ended = started, message = " +
                "'Cut off: Lifeboat or the PC stopped while this run was under way.' WHERE result = 'running'");
    /// <summary>
    /// A removed run still appears in Runs and LastRun, but LastGood skips it.
    /// </summary>
    public void MarkRemoved(long runId) => Exec("UPDATE runs SET removed = 1 WHERE id = $id", ("$id", runId));
    /// <summary>
    /// Reads by ordinal position, so the columns must stay in RunCols order. The removed flag is
    /// stored as 0 or 1.
    /// </summary>
    private static RunRecord MapRun(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), ServerId = r.GetString(1), ServerName = r.GetString(2), Stamp = r.GetString(3),
        Started = r.GetInt64(4), Ended = r.GetInt64(5), Trigger = r.GetString(6), Result = r.GetString(7),
        Message = r.GetString(8), Bytes = r.GetInt64(9), Folder = r.GetString(10), Items = r.GetInt32(11),
        ItemsOk = r.GetInt32(12), Removed = r.GetInt32(13) != 0
    };
    /// <summary>
    /// A null serverId lists runs of all servers. Either way the newest runs come first, at most
    /// limit of them.
    /// </summary>
    public List<RunRecord> Runs(string? serverId, int limit = 200) => serverId == null
        ? Query("SELECT " + RunCols + " FROM runs ORDER BY started DESC LIMIT $l", MapRun, ("$l", limit))
        : Query("SELECT " + RunCols + " FROM runs WHERE server_id = $s ORDER BY started DESC LIMIT $l", MapRun, ("$s", serverId), ("$l", limit));
    /// <summary>The most recent run that actually saved files and was not removed.</summary>
    public RunRecord? LastGood(string serverId)
        => Query("SELECT " + RunCols + " FROM runs WHERE server_id = $s AND result IN ('ok','warning') AND removed = 0 ORDER BY started DESC LIMIT 1",
            MapRun, ("$s", serverId)).FirstOrDefault();
    /// <summary>The most recent run <i>of any kind</i>.</summary>
    public RunRecord? LastRun(string serverId)
        => Query("SELECT " + RunCols + " FROM runs WHERE server_id = $s ORDER BY started DESC LIMIT 1",
            MapRun, ("$s", serverId)).FirstOrDefault();
    /// <summary>
    /// The query has no ORDER BY, so SQL does not fix the order of the items.
    /// </summary>
    public List<ItemResult> RunItems(long runId)
        => Query("SELECT json FROM run_items WHERE run_id = $r", r => JsonSerializer.Deserialize<ItemResult>(r.GetString(0), Json)!, ("$r", runId));
    // --- settings ------------------------------------------------------------------------
    /// <summary>Columns a run is read by, in MapRun's order.</summary>
    private const string RunCols = "id, server_id, server_name, stamp, started, ended, trig, result, message, bytes, folder, items, items_ok, removed";

    /// <summary>
    /// The value column is NOT NULL, so the fallback is returned only when no row has this key.
    /// </summary>
    public string Get(string key, string fallback = "") => Query("SELECT value FROM settings WHERE key = $k", r => r.GetString(0), ("$k", key)).FirstOrDefault() ?? fallback;
    /// <summary>
    /// Inserts a new key or overwrites the value of an existing one.
    /// </summary>
    public void Set(string key, string value) => Exec("INSERT INTO settings (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$k", key), ("$v", value));
    /// <summary>
    /// Taking the gate first means the connection is not closed while another thread is in the
    /// middle of a statement.
    /// </summary>
    public void Dispose() { lock (_gate) _c.Dispose(); }
}
