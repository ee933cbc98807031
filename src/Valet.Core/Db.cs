using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Valet.Core;

/// <summary>The store. Every round trip locks, so several threads can share one connection.</summary>
public sealed class Db : IDisposable
{
    readonly SqliteConnection _c;
    /// <summary>
    /// C# lock is re-entrant, which Insert, Batch and the cache methods rely on: they hold _gate
    /// and then call Exec, Scalar or Query, which take it again on the same thread.
    /// </summary>
    readonly object _gate = new();

    // The seen and handled tables, read once per open and then kept in step with every write.
    Dictionary<string, (long Arrived, int Review)>? _seen;
    Dictionary<(string Path, long Rule), (long Size, long Mtime)>? _handled;

    /// <summary>
    /// Opens the store, creating the folders and the schema the first time. <paramref name="file"/> picks another
    /// database file than the default one.
    /// </summary>
    public Db(string? file = null)
    {
        // The data folder must exist first: opening creates the database file but not its folder.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file ?? Paths.DbFile }.ToString());
        _c.Open();

        // WAL lets readers on other connections go on during a write. busy_timeout makes a locked
        // database wait up to 5000 ms before a statement fails.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");

        // CREATE IF NOT EXISTS leaves an existing table as it is, so a column added here never
        // reaches a database file made before. AddPending's ON CONFLICT depends on the pending
        // table's UNIQUE (path, rule_id).
        Exec(
@"CREATE TABLE IF NOT EXISTS folders (id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL, subfolders INTEGER NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS rules (id INTEGER PRIMARY KEY AUTOINCREMENT, folder_id INTEGER NOT NULL, position INTEGER NOT NULL DEFAULT 0, body TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS seen (path TEXT PRIMARY KEY COLLATE NOCASE, arrived INTEGER NOT NULL, review INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS handled (path TEXT NOT NULL COLLATE NOCASE, rule_id INTEGER NOT NULL, size INTEGER NOT NULL, mtime INTEGER NOT NULL, PRIMARY KEY (path, rule_id));
CREATE TABLE IF NOT EXISTS pending (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, kind TEXT NOT NULL, folder_id INTEGER NOT NULL, rule_id INTEGER NOT NULL,
    rule_name TEXT NOT NULL DEFAULT '', path TEXT NOT NULL COLLATE NOCASE, size INTEGER NOT NULL, mtime INTEGER NOT NULL, summary TEXT NOT NULL DEFAULT '', UNIQUE (path, rule_id));
CREATE TABLE IF NOT EXISTS log (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, run INTEGER NOT NULL, folder_id INTEGER NOT NULL, rule_id INTEGER NOT NULL,
    rule_name TEXT NOT NULL, kind TEXT NOT NULL, src TEXT NOT NULL, dst TEXT NOT NULL DEFAULT '', size INTEGER NOT NULL DEFAULT 0, mtime INTEGER NOT NULL DEFAULT 0,
    bin_item TEXT NOT NULL DEFAULT '', state INTEGER NOT NULL DEFAULT 0, note TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS log_ts ON log (ts);
CREATE INDEX IF NOT EXISTS log_run ON log (run);
CREATE TABLE IF NOT EXISTS textcache (path TEXT PRIMARY KEY COLLATE NOCASE, size INTEGER NOT NULL, mtime INTEGER NOT NULL, body TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);");
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// ReadPending reads columns by position, so this list must stay in the order it reads them.
    /// </summary>
    const string PendingCols = "id, ts, kind, folder_id, rule_id, rule_name, path, size, mtime, summary";
    /// <summary>
    /// ReadLog reads columns by position, so this list must stay in the order it reads them.
    /// </summary>
    const string LogCols = "id, ts, run, folder_id, rule_id, rule_name, kind, src, dst, size, mtime, bin_item, state, note";

    // The connection is shared read/write, so everything goes out one statement at a time, under the lock.
    SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        // A null value is bound as DBNull, so it becomes SQL NULL.
        foreach (var (k, v) in args)
            c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }

    void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate)
        using (var c = Cmd(sql, args))
            c.ExecuteNonQuery();
    }

    long Insert(string sql, params (string, object?)[] args)
    {
        // Both statements run under one hold of the lock, so last_insert_rowid() belongs to this
        // insert and not to one another thread made in between.
        lock (_gate)
        {
            Exec(sql, args);
            return Scalar("SELECT last_insert_rowid()");
        }
    }

    long Scalar(string sql, params (string, object?)[] args)
    {
        // A result that is not an integer, including the NULL of an aggregate over no rows, comes
        // back as 0.
        lock (_gate)
        using (var c = Cmd(sql, args))
            return c.ExecuteScalar() is long n ? n : 0;
    }

    List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        lock (_gate)
        using (var c = Cmd(sql, args))
        using (var r = c.ExecuteReader())
        {
            // The reader is drained into a list before the lock is released, so no caller iterates
            // a live reader.
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/> as one transaction, under the same lock every statement takes.
    /// </summary>
    public void Batch(Action work)
    {
        // The lock is held for the whole of work, so no other thread's statement lands inside this
        // transaction. Batch must not be nested, because SQLite refuses a BEGIN while a
        // transaction is open.
        lock (_gate)
        {
            Exec("BEGIN");
            try
            {
                work();
                Exec("COMMIT");
            }
            catch
            {
                Exec("ROLLBACK");
                // The caches may hold what never committed, so they are read again.
                _seen = null;
                _handled = null;
                throw;
            }
        }
    }

    // ------------------------------------------------------------------------
    //  State: small values kept as JSON under a key.
    // ------------------------------------------------------------------------

    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    public T? GetState<T>(string key) where T : class
    {
        var raw = Query(
            "SELECT value FROM state WHERE key = @k",
            r => r.GetString(0),
            ("@k", key));

        try
        {
            // A value that no longer deserializes into T reads as absent, the same as a missing
            // key.
            return raw.Count > 0 ? JsonSerializer.Deserialize<T>(raw[0]) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// SetNumber stores the number as a JSON string, so 7 is kept as "7" with its quotes and read
    /// back through GetState&lt;string&gt;. A missing or unparseable value reads as 0.
    /// </summary>
    public long GetNumber(string key) =>
        long.TryParse(GetState<string>(key), out var n) ? n : 0;

    public void SetNumber(string key, long value) => SetState(key, value.ToString());

    /// <summary>
    /// A missing or unreadable settings value gives the defaults.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();

    public void SaveSettings(Settings s) => SetState("settings", s);

    // ------------------------------------------------------------------------
    //  Folders and rules.
    // ------------------------------------------------------------------------

    /// <summary>The watched folders, each with its rules in the order the engine runs them in.</summary>
    public List<Watched> Folders()
    {
        var folders = Query("SELECT id, path, subfolders, enabled FROM folders ORDER BY id", r => new Watched
        {
            Id = r.GetInt64(0),
            Path = r.GetString(1),
            Subfolders = r.GetInt64(2) != 0,
            Enabled = r.GetInt64(3) != 0,
        });
        var byId = folders.ToDictionary(f => f.Id);

        foreach (var (id, folderId, body) in Query(
            "SELECT id, folder_id, body FROM rules ORDER BY position, id",
            r => (Id: r.GetInt64(0), FolderId: r.GetInt64(1), Body: r.GetString(2))))
        {
            // A rule whose folder row is gone is left out.
            if (!byId.TryGetValue(folderId, out var f)) continue;

            Rule? rule;
            try { rule = JsonSerializer.Deserialize<Rule>(body); }
            catch (JsonException) { rule = null; }
            if (rule is null) continue; // a body that cannot be read is dropped, not the whole load

            rule.Id = id;
            rule.FolderId = folderId;
            f.Rules.Add(rule);
        }

        return folders;
    }

    public long AddFolder(string path, bool subfolders) =>
        Insert("INSERT INTO folders (path, subfolders, enabled) VALUES (@p, @s, 1)", ("@p", path), ("@s", subfolders ? 1 : 0));

    public void UpdateFolder(Watched f) =>
        Exec("UPDATE folders SET path = @p, subfolders = @s, enabled = @e WHERE id = @i",
            ("@p", f.Path), ("@s", f.Subfolders ? 1 : 0), ("@e", f.Enabled ? 1 : 0), ("@i", f.Id));

    public void RemoveFolder(long id)
    {
        Exec("DELETE FROM pending WHERE folder_id = @i", ("@i", id));
        Exec("DELETE FROM rules WHERE folder_id = @i", ("@i", id));
        Exec("DELETE FROM folders WHERE id = @i", ("@i", id));
    }

    public void SaveRule(Rule rule)
    {
        var body = JsonSerializer.Serialize(rule);

        // An Id of 0 marks a rule not stored yet, and Insert writes the new id back into it. Its
        // position is one past the folder's highest, so positions 1, 2 and 5 give 6, and an empty
        // folder gives 1.
        if (rule.Id == 0)
        {
            // Appended, so every rule already there decides a file before this one gets the chance.
            var position = Scalar("SELECT COALESCE(MAX(position), 0) + 1 FROM rules WHERE folder_id = @f", ("@f", rule.FolderId));
            rule.Id = Insert("INSERT INTO rules (folder_id, position, body) VALUES (@f, @p, @b)",
                ("@f", rule.FolderId), ("@p", position), ("@b", body));
        }
        else
        {
            // Only the body changes; the rule keeps its folder and its position.
            Exec("UPDATE rules SET body = @b WHERE id = @i", ("@b", body), ("@i", rule.Id));
        }
    }

    public void RemoveRule(long id)
    {
        // Under one lock, so no done-record can be written for the rule between its rows going and the cache
        // being dropped.
        lock (_gate)
        {
            Exec("DELETE FROM pending WHERE rule_id = @i", ("@i", id));
            Exec("DELETE FROM handled WHERE rule_id = @i", ("@i", id));
            Exec("DELETE FROM rules WHERE id = @i", ("@i", id));
            _handled = null;
        }
    }

    public void OrderRules(IEnumerable<long> ids) =>
        Batch(() =>
        {
            // Positions are rewritten as 1..n in the order given, all or none because this runs in
            // a Batch. Ids left out keep their old position and may now tie with one given;
            // Folders breaks ties by id.
            int n = 0;
            foreach (var id in ids)
                Exec("UPDATE rules SET position = @p WHERE id = @i", ("@p", ++n), ("@i", id));
        });

    public void ForgetHandled(long ruleId)
    {
        // Handled and Pending are cleared under the lock together, so the rule runs the folder again from scratch.
        lock (_gate)
        {
            Exec("DELETE FROM handled WHERE rule_id = @i", ("@i", ruleId));
            // What still needs an answer is found again on the next pass.
            Exec("DELETE FROM pending WHERE rule_id = @i", ("@i", ruleId));
            _handled = null;
        }
    }

    // ------------------------------------------------------------------------
    //  What has arrived, and what has been done about it.
    // ------------------------------------------------------------------------

    Dictionary<string, (long Arrived, int Review)> SeenAll()
    {
        // The same dictionary instance is handed out and then changed in place by the write
        // methods, so it must only be touched while _gate is held.
        lock (_gate)
            return _seen ??= Query(
                "SELECT path, arrived, review FROM seen", r => (r.GetString(0), r.GetInt64(1), r.GetInt32(2)))
                .ToDictionary(x => x.Item1, x => (x.Item2, x.Item3), StringComparer.OrdinalIgnoreCase);
    }

    Dictionary<(string Path, long Rule), (long Size, long Mtime)> HandledAll()
    {
        lock (_gate)
        {
            if (_handled != null) return _handled;

            // The comparer ignores case in the path, in line with the table's COLLATE NOCASE, so
            // one file seen under two casings is one key.
            _handled = new Dictionary<(string Path, long Rule), (long Size, long Mtime)>(new PathRule());
            foreach (var (path, rule, size, mtime) in Query(
                "SELECT path, rule_id, size, mtime FROM handled",
                r => (r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3))))
                _handled[(path, rule)] = (size, mtime);

            return _handled;
        }
    }

    /// <summary>One folder's slice of what has arrived: every recorded path under it.</summary>
    public Dictionary<string, (long Arrived, int Review)> Seen(string folder)
    {
        // The trailing backslash keeps out a sibling with a longer name: "C:\Downloads\a.txt" does
        // not start with "C:\Down\". The result is a copy, so the caller can go through it while
        // other writes change the cache.
        var prefix = folder.TrimEnd('\\') + "\\";
        lock (_gate)
            return SeenAll().Where(x => x.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
    }

    // The fragment is escaped with "~" rather than the backslash Windows paths are written with, because SQLite's
    // LIKE has no escape character unless one is named.
    static string Like(string text) => text.Replace("~", "~~").Replace("%", "~%").Replace("_", "~_");

    /// <summary>What has been recorded about this exact file, or null if it never arrived.</summary>
    public (long Arrived, int Review)? SeenOne(string path)
    {
        lock (_gate)
            return SeenAll().TryGetValue(path, out var v) ? v : null;
    }

    public void SetSeen(string path, long arrived, int review = 0)
    {
        lock (_gate)
        {
            // The upsert overwrites both columns, so calling this again for a known path also puts
            // its review state back to the default 0.
            Exec("INSERT INTO seen (path, arrived, review) VALUES (@p, @a, @r) ON CONFLICT(path) DO UPDATE SET arrived = excluded.arrived, review = excluded.review",
                ("@p", path), ("@a", arrived), ("@r", review));
            SeenAll()[path] = (arrived, review);
        }
    }

    public void SetReview(string path, int review)
    {
        lock (_gate)
        {
            Exec("UPDATE seen SET review = @r WHERE path = @p", ("@r", review), ("@p", path));
            // A path with no seen row changes nothing, in the table or in the cache. Once SeenAll
            // has returned, _seen is set, hence the "!".
            if (SeenAll().TryGetValue(path, out var v)) _seen![path] = (v.Arrived, review);
        }
    }

    public void ForgetSeen(string path)
    {
        lock (_gate)
        {
            Exec("DELETE FROM seen WHERE path = @p", ("@p", path));
            SeenAll().Remove(path);
        }
    }

    public long ReviewCount()
    {
        lock (_gate)
            return SeenAll().Values.Count(v => v.Review == 1);
    }

    public List<string> ReviewPaths()
    {
        lock (_gate)
            return SeenAll().Where(x => x.Value.Review == 1).Select(x => x.Key).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Done already by this rule, and still with the size and time it had then.</summary>
    public bool Handled(string path, long ruleId, long size, long mtime)
    {
        // Both size and time must match, so a file changed since it was done counts as not done
        // and the rule runs on it again.
        lock (_gate)
            return HandledAll().TryGetValue((path, ruleId), out var v) && v.Size == size && v.Mtime == mtime;
    }

    public void MarkHandled(string path, long ruleId, long size, long mtime)
    {
        // The cache is updated in place rather than read again after every write.
        lock (_gate)
        {
            Exec("INSERT INTO handled (path, rule_id, size, mtime) VALUES (@p, @r, @s, @m) " +
                 "ON CONFLICT(path, rule_id) DO UPDATE SET size = excluded.size, mtime = excluded.mtime",
                ("@p", path), ("@r", ruleId), ("@s", size), ("@m", mtime));
            HandledAll()[(path, ruleId)] = (size, mtime);
        }
    }

    /// <summary>
    /// Forgets every rule's done-record for a path, for a file that was moved or recycled away from it.
    /// </summary>
    public void ForgetHandledPath(string path)
    {
        lock (_gate)
        {
            Exec("DELETE FROM handled WHERE path = @p", ("@p", path));
            // The keys are copied to a list first, because a Dictionary cannot be changed while it
            // is being enumerated.
            foreach (var k in HandledAll().Keys.Where(k => k.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ToList())
                _handled!.Remove(k);
        }
    }

    // ------------------------------------------------------------------------
    //  Pending: the actions the admin has to answer.
    // ------------------------------------------------------------------------

    static Pending ReadPending(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Ts = r.GetInt64(1),
        Kind = r.GetString(2),
        FolderId = r.GetInt64(3),
        RuleId = r.GetInt64(4),
        RuleName = r.GetString(5),
        Path = r.GetString(6),
        Size = r.GetInt64(7),
        Mtime = r.GetInt64(8),
        Summary = r.GetString(9),
    };

    public List<Pending> PendingAll() => Query($"SELECT {PendingCols} FROM pending ORDER BY id", ReadPending);

    /// <summary>Waits for the admin once. A sweep that finds the file still there, with the same result, is silent.</summary>
    public bool AddPending(Pending p)
    {
        // The check and the upsert run under one hold of the lock, so two threads cannot both find
        // no row and both report a new one.
        lock (_gate)
        {
            // The same file with the same outcome already waits, and a sweep that finds it again is silent.
            if (Scalar(
                "SELECT COUNT(*) FROM pending WHERE path = @p AND rule_id = @r AND size = @s AND mtime = @m AND kind = @k",
                ("@p", p.Path), ("@r", p.RuleId), ("@s", p.Size), ("@m", p.Mtime), ("@k", p.Kind)) > 0)
                return false;

            // ON CONFLICT updates in place rather than replacing the row, so the row keeps its id and its place
            // in the list. The id goes back to the Pending, so that what the engine hands on can be answered.
            p.Id = Scalar(@"INSERT INTO pending (ts, kind, folder_id, rule_id, rule_name, path, size, mtime, summary) VALUES (@t, @k, @f, @r, @n, @p, @s, @m, @y)
ON CONFLICT(path, rule_id) DO UPDATE SET ts = excluded.ts, kind = excluded.kind, size = excluded.size, mtime = excluded.mtime, summary = excluded.summary, rule_name = excluded.rule_name RETURNING id",
                ("@t", p.Ts), ("@k", p.Kind), ("@f", p.FolderId), ("@r", p.RuleId), ("@n", p.RuleName), ("@p", p.Path), ("@s", p.Size), ("@m", p.Mtime), ("@y", p.Summary));
            // True means a row was added or changed and the admin should be told. False means the
            // identical proposal already waits.
            return true;
        }
    }

    public void RemovePending(long id) => Exec("DELETE FROM pending WHERE id = @i", ("@i", id));

    public long PendingCount() => Scalar("SELECT COUNT(*) FROM pending");

    // ------------------------------------------------------------------------
    //  The log.
    // ------------------------------------------------------------------------

    public long NextRun()
    {
        lock (_gate)
        {
            // The read and the write happen under one lock, so two callers never get the same run.
            // With no run stored yet the value reads as 0, so the first run is 1.
            var run = GetNumber("run") + 1;
            SetNumber("run", run);
            return run;
        }
    }

    public long AddLog(LogEntry e)
    {
        // A Ts of 0 means now, and that time is written back into the entry, as is the new id.
        return e.Id = Insert(
@"INSERT INTO log (ts, run, folder_id, rule_id, rule_name, kind, src, dst, size, mtime, bin_item, state, note)
VALUES (@t, @u, @f, @r, @n, @k, @s, @d, @z, @m, @b, @a, @o)",
            ("@t", e.Ts != 0 ? e.Ts : e.Ts = Fmt.NowMs), ("@u", e.Run), ("@f", e.FolderId), ("@r", e.RuleId), ("@n", e.RuleName), ("@k", e.Kind),
            ("@s", e.Src), ("@d", e.Dst), ("@z", e.Size), ("@m", e.Mtime), ("@b", e.BinItem), ("@a", e.State), ("@o", e.Note));
    }

    public void SetLogState(long id, int state, string note) =>
        Exec("UPDATE log SET state = @s, note = @n WHERE id = @i", ("@s", state), ("@n", note), ("@i", id));

    static LogEntry ReadLog(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Ts = r.GetInt64(1),
        Run = r.GetInt64(2),
        FolderId = r.GetInt64(3),
        RuleId = r.GetInt64(4),
        RuleName = r.GetString(5),
        Kind = r.GetString(6),
        Src = r.GetString(7),
        Dst = r.GetString(8),
        Size = r.GetInt64(9),
        Mtime = r.GetInt64(10),
        BinItem = r.GetString(11),
        State = r.GetInt32(12),
        Note = r.GetString(13),
    };

    /// <summary>The log, newest first, narrowed by text, kind, rule and time.</summary>
    public List<LogEntry> LogSearch(string text = "", string kind = "", string ruleName = "", long fromMs = 0, long toMs = long.MaxValue, int limit = 500)
    {
        // The range is half-open: fromMs is included and toMs is not. The defaults cover every
        // entry.
        var sql = $"SELECT {LogCols} FROM log WHERE ts >= @f AND ts < @t";
        var args = new List<(string, object?)> { ("@f", fromMs), ("@t", toMs), ("@n", limit) };

        if (text.Length > 0)
        {
            sql += " AND (src LIKE @q ESCAPE '~' OR dst LIKE @q ESCAPE '~' OR rule_name LIKE @q ESCAPE '~' OR note LIKE @q ESCAPE '~')";
            args.Add(("@q", "%" + Like(text) + "%"));
        }

        // "problem" is not a stored kind. It picks entries in state 2 of any kind, and every other
        // kind leaves state 2 out, so an entry in state 2 shows only under "problem".
        if (kind == "problem")
        {
            sql += " AND state = 2";
        }
        else if (kind.Length > 0)
        {
            sql += " AND kind = @k AND state <> 2";
            args.Add(("@k", kind));
        }

        if (ruleName.Length > 0)
        {
            sql += " AND rule_name = @r";
            args.Add(("@r", ruleName));
        }

        // Ids only grow, so id order stands for newest first. The limit applies after the filters.
        return Query(sql + " ORDER BY id DESC LIMIT @n", ReadLog, args.ToArray());
    }

    public LogEntry? LogOne(long id) =>
        Query($"SELECT {LogCols} FROM log WHERE id = @i", ReadLog, ("@i", id)).FirstOrDefault();

    /// <summary>Everything one pass did, in the order it did it.</summary>
    public List<LogEntry> LogRun(long run) =>
        Query($"SELECT {LogCols} FROM log WHERE run = @r ORDER BY id", ReadLog, ("@r", run));

    /// <summary>Every rule name the log has seen, for the picker, so renaming a rule does not empty its history.</summary>
    public List<string> LogRuleNames() => Query(
        "SELECT DISTINCT rule_name FROM log WHERE rule_name <> '' ORDER BY rule_name",
        r => r.GetString(0));

    /// <summary>How many log entries in states 0, 1 or 3 were written since <paramref name="ms"/>.</summary>
    public long ActionsSince(long ms) =>
        Scalar("SELECT COUNT(*) FROM log WHERE ts >= @t AND state IN (0, 1, 3)", ("@t", ms));

    /// <summary>How many passes one rule acted in since <paramref name="ms"/>.</summary>
    public long RuleActionsSince(long ruleId, long ms) =>
        Scalar("SELECT COUNT(DISTINCT run) FROM log WHERE rule_id = @r AND ts >= @t AND state IN (0, 1)", ("@r", ruleId), ("@t", ms));

    /// <summary>The week's numbers over [from, to): files worked on, bytes recycled, and the busiest rule.</summary>
    public (long Files, long Bytes, string TopRule, long TopFiles) Week(long fromMs, long toMs)
    {
        // The actions that changed a file are the count, grouped by their pass, so one file two rules acted on
        // is still counted once.
        var files = Scalar(
            "SELECT COUNT(DISTINCT run) FROM log WHERE ts >= @f AND ts < @t AND state = 0 " +
            "AND kind IN ('move','copy','rename','recycle','extract')",
            ("@f", fromMs), ("@t", toMs));

        // Only recycle entries in state 0 count, and their logged sizes are summed.
        var bytes = Scalar(
            "SELECT COALESCE(SUM(size), 0) FROM log WHERE ts >= @f AND ts < @t AND state = 0 AND kind = 'recycle'",
            ("@f", fromMs), ("@t", toMs));

        // When two rules have the same count, the name that sorts first wins.
        var top = Query(
            "SELECT rule_name, COUNT(DISTINCT run) FROM log WHERE ts >= @f AND ts < @t AND state = 0 AND rule_name <> '' " +
            "GROUP BY rule_name ORDER BY 2 DESC, 1 LIMIT 1",
            r => (r.GetString(0), r.GetInt64(1)),
            ("@f", fromMs), ("@t", toMs));

        // A week with no entries gives "" and 0 for the top rule.
        return (files, bytes, top.Count > 0 ? top[0].Item1 : "", top.Count > 0 ? top[0].Item2 : 0);
    }

    // ------------------------------------------------------------------------
    //  Text the rules match against.
    // ------------------------------------------------------------------------

    public string? CachedText(string path, long size, long mtime)
    {
        // A hit needs the same size and time. A changed file misses, and CacheText then replaces
        // the single row kept per path.
        var hits = Query("SELECT body FROM textcache WHERE path = @p AND size = @s AND mtime = @m", r => r.GetString(0),
            ("@p", path), ("@s", size), ("@m", mtime));

        return hits.Count > 0 ? hits[0] : null;
    }

    public void CacheText(string path, long size, long mtime, string body) =>
        Exec("INSERT INTO textcache (path, size, mtime, body) VALUES (@p, @s, @m, @b) " +
             "ON CONFLICT(path) DO UPDATE SET size = excluded.size, mtime = excluded.mtime, body = excluded.body",
            ("@p", path), ("@s", size), ("@m", mtime), ("@b", body));

    /// <summary>
    /// Drops the cached text of every path <paramref name="stillThere"/> says is gone.
    /// </summary>
    public void PruneText(Func<string, bool> stillThere)
    {
        // Query returns the whole list before any delete runs, so no reader is open while rows go.
        // stillThere runs outside the lock.
        foreach (var path in Query("SELECT path FROM textcache", r => r.GetString(0)))
            if (!stillThere(path))
                Exec("DELETE FROM textcache WHERE path = @p", ("@p", path));
    }

    /// <summary>
    /// Equals and GetHashCode must use the same case rule, or keys that Equals calls equal would
    /// land in different buckets.
    /// </summary>
    sealed class PathRule : IEqualityComparer<(string Path, long Rule)>
    {
        public bool Equals((string Path, long Rule) a, (string Path, long Rule) b) =>
            a.Rule == b.Rule && string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Path, long Rule) k) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Path), k.Rule);
    }
}
