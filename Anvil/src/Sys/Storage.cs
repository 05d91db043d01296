namespace Anvil.Sys;

using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Data.Sqlite;

/// <summary>Small settings in a local SQLite file. No cloud, no account.</summary>
public sealed class Settings
{
    public string Theme = "system";
    public double FontSize = 13;
    public bool Wrap;
    public bool LineNumbers = true;
    public string Hotkey = "Ctrl+Alt+A";
    public bool Tray = true;
    public bool Autostart;
}

/// <summary>One saved value with its decrypted text.</summary>
public sealed record HistoryItem(long Id, long At, string Text);

/// <summary>
/// Local store for settings, favourite and recent tools, and history. Each history row is encrypted for the current Windows user; history is off by default for every tool.
/// </summary>
public sealed class Db : IDisposable
{
    // "anvil-history-v1" as ASCII: reading this out does not give a key to anything, it is only personal to this build's format.
    static readonly byte[] Entropy = "anvil-history-v1"u8.ToArray();

    public const int HistoryPerTool = 30;
    public const int HistoryMaxChars = 64 * 1024;

    readonly SqliteConnection _c;
    readonly object _gate = new();

    public Db()
    {
        // The folder must exist before Open, which creates the file but not its directory.
        Paths.EnsureDataDir();
        // Pooling off: the connection stays open for the whole run, and we want the file locks released the moment we close it at the end, not held by the pool.
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile, Pooling = false }.ToString());
        _c.Open();
        // One journal file, rewritten in place; and deleted values really go.
        Run("PRAGMA journal_mode=DELETE; PRAGMA secure_delete=ON; PRAGMA synchronous=NORMAL;");
        Run("""
            CREATE TABLE IF NOT EXISTS kv (key TEXT PRIMARY KEY, value TEXT NOT NULL) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS favourite (tool TEXT PRIMARY KEY, pos INTEGER NOT NULL) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS recent (tool TEXT PRIMARY KEY, at INTEGER NOT NULL) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, tool TEXT NOT NULL, at INTEGER NOT NULL, data BLOB NOT NULL);
            CREATE INDEX IF NOT EXISTS history_tool ON history (tool, id);
            """);
    }

    void Run(string sql, params (string, object?)[] args)
    {
        // One connection is shared by every caller, so each command runs under the lock.
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            c.CommandText = sql;
            foreach (var (k, v) in args) c.Parameters.AddWithValue(k, v);
            c.ExecuteNonQuery();
        }
    }

    List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = _c.CreateCommand();
            c.CommandText = sql;
            foreach (var (k, v) in args) c.Parameters.AddWithValue(k, v);
            using var r = c.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    public string? Get(string key) => Query("SELECT value FROM kv WHERE key=$k", r => r.GetString(0), ("$k", key)).FirstOrDefault();

    public void Set(string key, string? value)
    {
        // A null value removes the key rather than storing an empty string.
        if (value is null) { Run("DELETE FROM kv WHERE key=$k", ("$k", key)); return; }
        Run("INSERT INTO kv (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value=$v", ("$k", key), ("$v", value));
    }

    public Settings LoadSettings()
    {
        var s = new Settings();
        // Every setting is read in one query; keys without the "set." prefix are ignored.
        var all = Query("SELECT key, value FROM kv WHERE key LIKE 'set.%'", r => (r.GetString(0), r.GetString(1))).ToDictionary(x => x.Item1, x => x.Item2);
        string? V(string k, string d) => all.TryGetValue("set." + k, out var v) ? v : d;
        s.Theme = V("theme", s.Theme)!;
        // The invariant culture matches SaveSettings. A stored "40" becomes 28, "5" becomes 9, and
        // unparsable text keeps 13.
        s.FontSize = double.TryParse(V("font", ""), CultureInfo.InvariantCulture, out var f) ? Math.Clamp(f, 9, 28) : s.FontSize;
        // Only the exact text "1" counts as true; any other stored value gives false.
        s.Wrap = V("wrap", "0") == "1";
        s.LineNumbers = V("lines", "1") == "1";
        s.Hotkey = V("hotkey", s.Hotkey)!;
        s.Tray = V("tray", "1") == "1";
        s.Autostart = V("autostart", "0") == "1";
        return s;
    }

    public void SaveSettings(Settings s)
    {
        Set("set.theme", s.Theme);
        Set("set.font", s.FontSize.ToString(CultureInfo.InvariantCulture));
        Set("set.wrap", s.Wrap ? "1" : "0");
        Set("set.lines", s.LineNumbers ? "1" : "0");
        Set("set.hotkey", s.Hotkey);
        Set("set.tray", s.Tray ? "1" : "0");
        Set("set.autostart", s.Autostart ? "1" : "0");
    }

    public List<string> Favourites() => Query("SELECT tool FROM favourite ORDER BY pos", r => r.GetString(0));

    public void SetFavourite(string tool, bool on)
    {
        // A new favourite goes after the last one, and into position 1 when the table is empty.
        // Adding one that is already there is ignored, so it keeps its place.
        if (on) Run("INSERT OR IGNORE INTO favourite (tool, pos) VALUES ($t, (SELECT COALESCE(MAX(pos), 0) + 1 FROM favourite))", ("$t", tool));
        else Run("DELETE FROM favourite WHERE tool=$t", ("$t", tool));
    }

    /// <summary>
    /// Only the newest count tools are returned, most recent first.
    /// </summary>
    public List<string> Recent(int count) => Query("SELECT tool FROM recent ORDER BY at DESC LIMIT $n", r => r.GetString(0), ("$n", count));
    /// <summary>
    /// Recent uses milliseconds; history rows use seconds.
    /// </summary>
    public void Touch(string tool) => Run("INSERT INTO recent (tool, at) VALUES ($t, $a) ON CONFLICT(tool) DO UPDATE SET at=$a", ("$t", tool), ("$a", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    public void ClearRecent() => Run("DELETE FROM recent");

    // ---------------------------------------------------------------- history (local, encrypted, off by default)

    /// <summary>Only the tools the user has chosen to remember; everything else leaves no trace.</summary>
    public bool HistoryOn(string tool) => Get("history." + tool) == "1";
    public void SetHistory(string tool, bool on)
    {
        // Switching off deletes the key rather than storing "0", and it also drops that tool's
        // saved rows.
        Set("history." + tool, on ? "1" : null);
        if (!on) ClearHistory(tool);
    }
    /// <summary>Tools with remembering switched on. A read-only query rather than a second source of truth.</summary>
    public List<string> HistoryTools() => Query("SELECT key FROM kv WHERE key LIKE 'history.%' AND value='1'", r => r.GetString(0)[8..]);

    public void AddHistory(string tool, string text)
    {
        // Nothing is stored for empty text, text over 65,536 characters, or a tool with history
        // off.
        if (text.Length == 0 || text.Length > HistoryMaxChars || !HistoryOn(tool)) return;
        // Same as the one before it: a result left on screen while other things happen should not fill the list.
        if (History(tool, 1).FirstOrDefault() is { } last && last.Text == text) return;
        var plain = Encoding.UTF8.GetBytes(text);
        var sealed_ = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // The encrypted copy still exists; do not leave an unprotected one in the freed page.
        CryptographicOperations.ZeroMemory(plain);
        // Timestamps here are Unix seconds.
        Run("INSERT INTO history (tool, at, data) VALUES ($t, $a, $d)", ("$t", tool), ("$a", DateTimeOffset.UtcNow.ToUnixTimeSeconds()), ("$d", sealed_));
        // Only the 30 newest rows for this tool are kept. AUTOINCREMENT ids only grow, so the id
        // order is the insertion order.
        Run("""
            DELETE FROM history WHERE tool=$t AND id NOT IN (SELECT id FROM history WHERE tool=$t ORDER BY id DESC LIMIT $n)
            """, ("$t", tool), ("$n", HistoryPerTool));
    }

    /// <summary>Newest first. Decryption happens here, never when a row is listed.</summary>
    public List<HistoryItem> History(string tool, int count = HistoryPerTool)
    {
        // The BLOB column comes back as a byte array, which is what Unprotect takes.
        var rows = Query("SELECT id, at, data FROM history WHERE tool=$t ORDER BY id DESC LIMIT $n", r => (r.GetInt64(0), r.GetInt64(1), (byte[])r[2]), ("$t", tool), ("$n", count));
        var list = new List<HistoryItem>();
        foreach (var (id, at, blob) in rows)
        {
            try { list.Add(new HistoryItem(id, at, Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser)))); }
            // A row from another Windows account, or one whose key has gone: show what there is rather than refuse to open.
            catch (CryptographicException) { }
        }
        // Rows that fail to decrypt are skipped, so the list can be shorter than count.
        return list;
    }

    /// <summary>Rows in the current file, and the number of different tools among them.</summary>
    public (int Rows, int Tools) HistoryCounts() => Query("SELECT COUNT(*), COUNT(DISTINCT tool) FROM history", x => (x.GetInt32(0), x.GetInt32(1))).First();
    public void ClearHistory(string tool) => Run("DELETE FROM history WHERE tool=$t", ("$t", tool));
    /// <summary>Everything, and the file rewritten so the old rows leave the disk rather than the free list.</summary>
    public void ClearAllHistory()
    {
        Run("DELETE FROM history");
        // With the rows gone, resetting the sequence makes new ids start again from 1.
        Run("DELETE FROM sqlite_sequence WHERE name='history'");
        // VACUUM rewrites the whole file and cannot run inside a transaction, so it runs as its
        // own command.
        Run("VACUUM");
    }

    public static bool FileContains(byte[] needle)
    {
        // ReadWrite and Delete sharing let the file be read while the open connection holds it.
        // The whole file is read into memory at once.
        using var f = new FileStream(Paths.DbFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = new byte[f.Length];
        f.ReadExactly(bytes);
        return bytes.AsSpan().IndexOf(needle) >= 0;
    }

    /// <summary>
    /// Disposing under the lock means no command is part-way through when the connection closes.
    /// </summary>
    public void Dispose() { lock (_gate) _c.Dispose(); }
}
