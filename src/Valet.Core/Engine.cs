using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Valet.Core;

/// <summary>
/// Watches folders and files what arrives by the rules. Everything is a no-op when <see cref="Allowed"/> is false.
/// </summary>
public sealed class Engine : IDisposable
{
    readonly Db _db;
    public readonly Planner Planner;
    public readonly Executor Exec;

    Thread? _worker;
    volatile bool _stop;
    bool _wasAllowed;
    bool _wasPaused;

    const string BusyReason = "It is in use by another program.";

    // Arrivals not yet looked at, keyed by path.
    readonly Dictionary<string, Look> _queue = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<long, FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Maps a rule id to the time in ms of its last item run through Run. The runaway guard counts
    /// from then.
    /// </summary>
    readonly Dictionary<long, long> _approved = new();
    /// <summary>
    /// Maps a path to the size and time at which it last passed its settle wait. While those stay
    /// the same, the file does not wait again.
    /// </summary>
    readonly Dictionary<string, (long Size, long Mtime)> _settled = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes passes, surveys, runs and lock changes.
    /// </summary>
    readonly object _work = new();
    readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// These are swapped whole on Load and Reload, and readers take whichever reference is current.
    /// </summary>
    volatile List<Watched> _folders = new();
    volatile Settings _cfg = new();
    DateTime _nextSweep = DateTime.MinValue;

    public event Action? Changed;
    public event Action<IReadOnlyList<Pending>>? Asked;

    public Func<bool> Allowed = () => true;
    public int SettleMs = 2500;
    public int RetryMs = 15_000;
    /// <summary>
    /// SweepEvery clamps the interval to between 500 ms and this value, so it must stay at least
    /// 500; Math.Clamp throws when the maximum is below the minimum.
    /// </summary>
    public int MaxSweepMs = int.MaxValue;

    /// <summary>
    /// Reparse points are skipped so links and junctions are not followed out of the tree.
    /// Inaccessible entries are passed over rather than ending the listing.
    /// </summary>
    static readonly EnumerationOptions Flat = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        RecurseSubdirectories = false,
    };
    static readonly EnumerationOptions Deep = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        RecurseSubdirectories = true,
    };
    /// <summary>
    /// Each ending is appended to the whole file name, so "a.zip" is checked for "a.zip.crdownload"
    /// and the rest.
    /// </summary>
    static readonly string[] PartEndings =
        [".part", ".crdownload", ".partial", ".download", ".opdownload", ".filepart", ".!ut", ".bc!", ".aria2", ".!qb"];

    public Engine(Db db)
    {
        _db = db;
        Planner = new Planner(db);
        Exec = new Executor(db);
    }

    public IReadOnlyList<Watched> Folders => _folders;
    public Settings Cfg => _cfg;

    public bool Busy { get; private set; }
    public bool Locked => !_wasAllowed;
    public bool Paused => _cfg.PausedUntil > Fmt.NowMs;
    public int Watching { get { lock (_watchers) return _watchers.Count; } }
    public int Queued { get { lock (_queue) return _queue.Count; } }
    public long Passes { get; private set; }
    public long Sweeps { get; private set; }

    public void Load()
    {
        _folders = _db.Folders();
        _cfg = _db.LoadSettings();
    }

    public void Start()
    {
        Load();
        // The locked state survives restarts through the stored lockedFrom. Tick compares
        // Allowed() against it and runs the unlock path once when they differ; the first Tick also
        // starts the watchers.
        _wasAllowed = _db.GetNumber("lockedFrom") == 0;
        _worker = new Thread(Loop) { IsBackground = true, Name = "Valet engine", Priority = ThreadPriority.BelowNormal };
        _worker.Start();
    }

    /// <summary>Called after the folders or settings change.</summary>
    public void Reload()
    {
        _folders = _db.Folders();
        _cfg = _db.LoadSettings();
        if (_wasAllowed) Watch();
        _nextSweep = DateTime.MinValue;
        _wake.Set();
        Changed?.Invoke();
    }

    public void Wake() => _wake.Set();

    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        // This waits up to 30 s for the worker, then disposes the watchers once no pass holds
        // _work.
        _worker?.Join(TimeSpan.FromSeconds(30));
        lock (_work) Unwatch();
    }

    public void Pause(DateTime untilUtc)
    {
        // Settings are read fresh from the store rather than taken from _cfg, so changes saved
        // elsewhere are not overwritten with an older copy.
        var c = _db.LoadSettings();
        c.PausedUntil = Fmt.Ms(untilUtc);
        _db.SaveSettings(c);
        _cfg = c;
        Log.Write($"Paused until {untilUtc.ToLocalTime():d MMM HH:mm}.");
        Changed?.Invoke();
    }

    public void Resume()
    {
        var c = _db.LoadSettings();
        c.PausedUntil = 0;
        _db.SaveSettings(c);
        _cfg = c;
        _nextSweep = DateTime.MinValue;
        _wake.Set();
        Changed?.Invoke();
    }

    /// <summary>Go round every folder now rather than waiting out the interval.</summary>
    public void SweepNow()
    {
        _nextSweep = DateTime.MinValue;
        _wake.Set();
    }
    // ---------------------------------------------------------------------
    //  Folders, watchers and the arrival queue
    // ---------------------------------------------------------------------

    void Watch()
    {
        lock (_watchers)
        {
            // A watcher is replaced when its folder was removed, disabled, refused, moved, or had
            // its subfolder setting changed.
            var wanted = _folders.Where(f => f.Enabled && Guard.WatchRefusal(f.Path) is null).ToDictionary(f => f.Id);
            foreach (var id in _watchers.Keys.Where(id => !wanted.ContainsKey(id) ||
                !_watchers[id].Path.Equals(wanted[id].Path, StringComparison.OrdinalIgnoreCase) ||
                _watchers[id].IncludeSubdirectories != wanted[id].Subfolders).ToList())
                { _watchers[id].Dispose(); _watchers.Remove(id); }

            foreach (var f in wanted.Values)
            {
                if (_watchers.ContainsKey(f.Id)) continue;
                FileSystemWatcher? w = null;
                try
                {
                    // A missing folder gets no watcher now. Every sweep calls Watch again and
                    // picks the folder up once it exists.
                    if (!Directory.Exists(f.Path)) continue;
                    w = new FileSystemWatcher(f.Path)
                    {
                        IncludeSubdirectories = f.Subfolders,
                        InternalBufferSize = 64 * 1024,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    };
                    // Created and Renamed count as new and stamp the arrival time. Changed only
                    // queues the file again.
                    w.Created += (_, e) => Arrived(e.FullPath, isNew: true);
                    w.Renamed += (_, e) => Arrived(e.FullPath, isNew: true);
                    w.Changed += (_, e) => Arrived(e.FullPath, isNew: false);
                    // Notifications overflow on a busy downloads folder; a sweep then goes and looks properly.
                    w.Error += (_, e) => { Log.Write("Folder notifications overflowed; sweeping instead. " + e.GetException().Message); SweepNow(); };
                    w.EnableRaisingEvents = true;
                    _watchers[f.Id] = w;
                }
                catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
                { w?.Dispose(); Log.Write($"Could not watch {f.Path}: {e.Message}"); }
            }
        }
    }

    void Unwatch()
    {
        lock (_watchers) { foreach (var w in _watchers.Values) w.Dispose(); _watchers.Clear(); }
    }

    /// <summary>
    /// When watched folders nest, the deepest enabled one wins.
    /// </summary>
    Watched? FolderFor(string path) =>
        _folders.Where(f => f.Enabled && f.Covers(path)).OrderByDescending(f => f.Path.Length).FirstOrDefault();

    void Arrived(string path, bool isNew)
    {
        if (!_wasAllowed || path.EndsWith(".valet-part", StringComparison.OrdinalIgnoreCase)) return;
        if (FolderFor(path) is null) return;
        lock (_queue)
        {
            if (!_queue.TryGetValue(path, out var l)) _queue[path] = l = new Look();
            // Every event pushes Due out again, so a file written in bursts is looked at only
            // after SettleMs of quiet. With 2500 ms and events at 0, 1 and 2 s, it comes due at
            // 4.5 s.
            l.Due = DateTime.UtcNow.AddMilliseconds(SettleMs);
        }
        // Stamp the arrival time now, while the file exists, so it is not taken for old later.
        if (isNew) { try { if (File.Exists(path)) _db.SetSeen(path, Fmt.NowMs); } catch (Exception e) { Log.Write("Seen: " + e.Message); } }
        _wake.Set();
    }

    // ---------------------------------------------------------------------
    //  Finding files
    // ---------------------------------------------------------------------

    public static List<string> Files(Watched w)
    {
        try
        {
            // An empty list, from a missing folder or a failed listing, makes Sweep treat the
            // files recorded under the folder as gone.
            if (!Directory.Exists(w.Path)) return new List<string>();
            var hidden = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            return Directory.EnumerateFiles(w.Path, "*", w.Subfolders ? Deep : Flat)
                .Where(p => !p.EndsWith(".valet-part", StringComparison.OrdinalIgnoreCase) && !InHiddenFolder(w, p, hidden)).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.Write("Could not list " + w.Path + ": " + e.Message); return new List<string>(); }
    }

    /// <summary>True if any folder between the file and the watched root is hidden.</summary>
    static bool InHiddenFolder(Watched w, string file, Dictionary<string, bool> known)
    {
        // A flat watch lists only the root, so there is no folder between the file and the root
        // that could be hidden.
        if (!w.Subfolders) return false;
        var dir = Path.GetDirectoryName(file);
        if (dir is null || dir.Length <= w.Path.TrimEnd('\\').Length) return false;
        if (known.TryGetValue(dir, out var h)) return h;
        // This walks up from the file's folder and stops short of the root, whose own attributes
        // are never checked. A folder whose attributes cannot be read counts as hidden.
        for (var d = dir; d != null && d.Length > w.Path.TrimEnd('\\').Length; d = Path.GetDirectoryName(d))
        {
            try { h = (File.GetAttributes(d) & FileAttributes.Hidden) != 0; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { h = true; }
            if (h) break;
        }
        // Only the file's own folder is cached, so the files in one folder cost a single walk
        // between them.
        return known[dir] = h;
    }

    // ---------------------------------------------------------------------
    //  The loop
    // ---------------------------------------------------------------------

    void Loop()
    {
        while (!_stop)
        {
            // Any exception is logged and the loop carries on at the next wake.
            try { Tick(); }
            catch (Exception e) { Log.Write("Engine: " + e); }
            if (_stop) break;
            _wake.WaitOne(Nap());
        }
    }

    TimeSpan Nap()
    {
        // While locked, only the licence can change anything, and it is checked every 30 seconds
        // unless the loop is woken.
        if (!_wasAllowed) return TimeSpan.FromSeconds(30);
        var now = DateTime.UtcNow;
        var due = _nextSweep;
        // While paused, the queue is ignored and the loop sleeps until the pause ends.
        if (Paused) due = Fmt.Utc(_cfg.PausedUntil);
        else lock (_queue) foreach (var q in _queue.Values) if (q.Due < due) due = q.Due;
        var wait = due - now;
        // The wait is never under 20 ms, so an overdue entry does not make the loop spin, and
        // never over 30 minutes.
        if (wait < TimeSpan.FromMilliseconds(20)) return TimeSpan.FromMilliseconds(20);
        return wait > TimeSpan.FromMinutes(30) ? TimeSpan.FromMinutes(30) : wait;
    }

    /// <summary>How often the backstop sweep runs; scaled by the engine speed so tests do not wait a real ten minutes.</summary>
    TimeSpan SweepEvery() =>
        TimeSpan.FromMilliseconds(Math.Clamp(Clock.Real(TimeSpan.FromMinutes(Math.Clamp(_cfg.SweepMinutes, 1, 240))).TotalMilliseconds, 500, MaxSweepMs));

    void Tick()
    {
        var allowed = Allowed();
        if (allowed != _wasAllowed)
        {
            if (!allowed)
            {
                // This runs under _work, so no pass is half done when the queue is cleared.
                // lockedFrom is only set when it is 0, so it keeps the time the lock began.
                lock (_work)
                {
                    _wasAllowed = false;
                    Unwatch();
                    lock (_queue) _queue.Clear();
                    if (_db.GetNumber("lockedFrom") == 0) _db.SetNumber("lockedFrom", Fmt.NowMs);
                }
                Log.Write("Watching stopped: Valet has no licence or running trial.");
            }
            else
            {
                lock (_work)
                {
                    // Everything that arrived while Valet was locked gets a review pass rather than being acted
                    // on: it may be someone's whole library, and a free user may have nothing to act with.
                    var held = MarkArrivalsForReview();
                    // lockedFrom is cleared only after the marking. If the marking throws,
                    // lockedFrom stays set and _wasAllowed stays false, so the next tick tries
                    // again.
                    _db.SetNumber("lockedFrom", 0);
                    _wasAllowed = true;
                    Log.Write($"Watching resumes. {held} file(s) that arrived while Valet was unlicensed are waiting for a preview.");
                }
                Watch();
                _nextSweep = DateTime.MinValue;
            }
            Changed?.Invoke();
        }
        else if (!allowed && _db.GetNumber("lockedFrom") == 0) _db.SetNumber("lockedFrom", Fmt.NowMs);
        if (!allowed) return;

        // Watchers are rebuilt when none exist but some folder is enabled, as after an unlock or
        // when every watcher failed.
        lock (_watchers) if (_watchers.Count == 0 && _folders.Any(f => f.Enabled)) Watch();

        var paused = Paused;
        if (paused != _wasPaused)
        {
            _wasPaused = paused;
            if (!paused) _nextSweep = DateTime.MinValue;
            Changed?.Invoke();
        }
        if (paused) return;

        // The next sweep is timed from when this one ended.
        if (DateTime.UtcNow >= _nextSweep) { Sweep(); _nextSweep = DateTime.UtcNow + SweepEvery(); }
        Pass();
    }

    /// <summary>When Valet first noticed this file, and its remembered review state. The caller may pass a map it
    /// read in one query; without one the file is looked up on its own.</summary>
    DateTime ArrivalOf(string path, IReadOnlyDictionary<string, (long Arrived, int Review)>? seen, out int review)
    {
        review = 0;
        if (seen is not null)
        {
            if (!seen.TryGetValue(path, out var s)) return DateTime.MinValue;
            review = s.Review;
            return Fmt.Utc(s.Arrived);
        }
        var one = _db.SeenOne(path);
        if (one is null) return DateTime.MinValue;
        review = one.Value.Review;
        return Fmt.Utc(one.Value.Arrived);
    }

    void Sweep()
    {
        Sweeps++;
        Watch();
        foreach (var w in _folders.Where(f => f.Enabled))
        {
            if (Guard.WatchRefusal(w.Path) != null) continue;
            var files = Files(w);
            var seen = _db.Seen(w.Path);
            var present = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            var now = Fmt.NowMs;
            _db.Batch(() =>
            {
                foreach (var p in files)
                {
                    // Only files with no record are stamped. They get their creation time, but
                    // never a time later than now.
                    if (seen.ContainsKey(p)) continue;
                    long born;
                    try { born = Fmt.Ms(File.GetCreationTimeUtc(p)); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                    _db.SetSeen(p, Math.Min(born, now));
                }
                // Forget files that have gone, so one later put back in by another program counts as new.
                foreach (var p in seen.Keys.Where(p => !present.Contains(p) && w.Covers(p)).ToList()) { _db.ForgetSeen(p); _db.ForgetHandledPath(p); }
            });
            // Every listed file is queued as due now. One already queued keeps its due time and
            // its tries.
            lock (_queue) foreach (var p in files) if (!_queue.ContainsKey(p)) _queue[p] = new Look { Due = DateTime.UtcNow };
        }
        // And proposals of files that have gone, or of a rule somebody deleted.
        var rules = _folders.SelectMany(f => f.Rules).Where(r => r.Enabled).ToDictionary(r => r.Id);
        var changed = false;
        foreach (var p in _db.PendingAll())
        {
            var f = Facts.Read(p.Path, null);
            // A proposal goes when its file is gone, its size or time has changed since, or its
            // rule is no longer there.
            if (f is null || f.Size != p.Size || f.Mtime != p.Mtime || !rules.ContainsKey(p.RuleId)) { _db.RemovePending(p.Id); changed = true; }
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Mark every file already sitting in a watched folder for review, so when Valet comes back on the first
    /// look is a survey and not a pile of filing.</summary>
    int MarkArrivalsForReview()
    {
        var count = 0;
        foreach (var w in _folders.Where(f => f.Enabled))
        {
            var seen = _db.Seen(w.Path);
            var now = Fmt.NowMs;
            _db.Batch(() =>
            {
                foreach (var p in Files(w))
                {
                    // Files already recorded keep their state and are not counted.
                    if (seen.ContainsKey(p)) continue;
                    long born;
                    try { born = Fmt.Ms(File.GetCreationTimeUtc(p)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                    _db.SetSeen(p, Math.Min(born, now), review: 1);
                    count++;
                }
            });
        }
        return count;
    }

    string? Arriving(Facts f)
    {
        if (DateTime.UtcNow - f.ModifiedUtc < TimeSpan.FromMilliseconds(SettleMs)) return "It was written to a moment ago and may still be arriving.";
        if (f.Partial) return null;
        // A download still being written has a partner file the browser renames away when it is done. Look for
        // one only where it could plausibly exist: a zero-byte file, or one changed or created in the last day.
        if ((f.Size == 0 || DateTime.UtcNow - f.ModifiedUtc < TimeSpan.FromHours(24)
                        || DateTime.UtcNow - f.CreatedUtc < TimeSpan.FromHours(24))
            && PartEndings.Any(e => File.Exists(f.Path + e)))
            return "Its download is still in progress (there is a partial-download file beside it).";
        // An empty file that only just appeared is still being started: the browser creates the file first and
        // writes into it after, so this is the window where it is empty but still the real download.
        if (f.Size == 0 && DateTime.UtcNow - f.CreatedUtc < TimeSpan.FromSeconds(30))
            return "It is empty and only just appeared; it may still be arriving.";
        return null;
    }

    /// <summary>Work through the queue: plan every arrival that is due, best first, then move what can move.</summary>
    void Pass()
    {
        var now = DateTime.UtcNow;
        List<string> due;
        bool any;
        var made = new List<Pending>();
        // The due paths are sorted, so a pass handles files in a fixed order.
        lock (_queue) due = _queue.Where(q => q.Value.Due <= now).Select(q => q.Key).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        if (due.Count == 0) return;
        Passes++;
        any = false;
        lock (_work)
        {
            // ---- 1. Gather the ripe arrivals into folder batches ------------------------------------------------
            var byFolder = new Dictionary<long, List<Facts>>();
            foreach (var p in due)
            {
                Look? look;
                // The path may have left the queue since the snapshot, for instance through Run on
                // another thread.
                lock (_queue) if (!_queue.TryGetValue(p, out look)) continue;
                var folder = FolderFor(p);
                var arrived = ArrivalOf(p, null, out var review);
                var f = folder is null ? null : Facts.Read(p, arrived == DateTime.MinValue ? null : arrived);
                // Gone, or made a folder watch no longer covers (it arrived before one did): forget it.
                if (f is null || review != 0 || f.SkipReason != null) { lock (_queue) _queue.Remove(p); continue; }
                // A file that no event or sweep has recorded yet is stamped with the arrival time
                // Facts worked out.
                if (arrived == DateTime.MinValue) _db.SetSeen(p, Fmt.Ms(f.ArrivedUtc));
                // A file waits another SettleMs while it still looks like it is arriving, or while
                // its size or time differ from the last look and it was not found settled before.
                // Because a new Look has Size -1, a file is first only measured, and it joins a
                // batch on the next look SettleMs later if nothing has changed.
                if (Arriving(f) is { } wait || (!(_settled.TryGetValue(p, out var r) && r.Size == f.Size && r.Mtime == f.Mtime)
                    && (look.Size != f.Size || look.Mtime != f.Mtime)))
                {
                    look.Size = f.Size; look.Mtime = f.Mtime;
                    look.Due = DateTime.UtcNow.AddMilliseconds(SettleMs);
                }
                else
                {
                    if (!(_settled.TryGetValue(p, out var r2) && r2.Size == f.Size && r2.Mtime == f.Mtime))
                    { if (_settled.Count > 50_000) _settled.Clear(); _settled[p] = (f.Size, f.Mtime); }
                    if (!byFolder.TryGetValue(folder!.Id, out var l)) byFolder[folder.Id] = l = new List<Facts>();
                    l.Add(f);
                }
            }

            var overlay = new Overlay();
            var auto = new List<PlanItem>();

            // ---- 2. Plan every batch ----------------------------------------------------------------------------
            foreach (var (fid, fs) in byFolder)
            {
                var folder = _folders.First(f => f.Id == fid);
                foreach (var r in Plan(folder, fs, overlay, 0L, false))
                {
                    var path = r.Facts.Path;
                    var moved = false;
                    // A busy file is retried every RetryMs for up to 40 tries and then dropped
                    // from the queue; at 15 000 ms that is ten minutes. A later sweep queues it
                    // again.
                    if (r.Skip == BusyReason)
                    {
                        // In use now, not the future: give up after a while rather than retrying forever.
                        lock (_queue) if (_queue.TryGetValue(path, out var l) && ++l.Tries <= 40) { l.Due = DateTime.UtcNow.AddMilliseconds(RetryMs); moved = true; }
                    }
                    foreach (var it in r.Items)
                        switch (it.Verdict)
                        {
                            case PlanItem.Act: auto.Add(it); break;
                            case PlanItem.Wait:
                                // A Wait that falls due before the next sweep is requeued just
                                // after its due time. One due later is left for the sweep to find.
                                if (it.DueUtc <= _nextSweep) lock (_queue) if (_queue.TryGetValue(path, out var l)) { l.Due = it.DueUtc.AddMilliseconds(30); moved = true; }
                                break;
                            case PlanItem.Problem: any |= Exec.Report(it, it.Reason); break;
                        }
                    if (!moved) lock (_queue) _queue.Remove(path);
                }
            }

            // ---- 3. Runaway guard -------------------------------------------------------------------------------
            var runawayCap = Math.Max(1, _cfg.RunawayLimit);
            var nowMs = Fmt.NowMs;
            // While a runaway proposal for a rule is waiting, every new automatic action of that
            // rule is held too.
            var already = _db.PendingAll().Where(p => p.Kind == "runaway").Select(p => p.RuleId).ToHashSet();
            foreach (var g in auto.Where(i => i.Auto).GroupBy(i => i.RuleId).ToList())
            {
                // The window starts a minute ago, or at this rule's last item run through Run if
                // that is later, so what the user just ran is not counted against it.
                var since = Math.Max(nowMs - 60_000, _approved.GetValueOrDefault(g.Key));
                // The runaway guard counts the automatic actions the rule just planned together with the ones it
                // has already done in the last minute.
                if (already.Contains(g.Key) || (g.Count() + _db.RuleActionsSince(g.Key, since)) > runawayCap)
                {
                    // AddPending returns false for a proposal that already waits, so only new ones
                    // reach Asked.
                    foreach (var it in g) { auto.Remove(it); var pk = ToPending(it, "runaway"); if (_db.AddPending(pk)) made.Add(pk); }
                    if (!already.Contains(g.Key)) Log.Write($"Runaway guard: the rule \"{g.First().RuleName}\" was about to act on {g.Count()} files at once and has been paused for the user.");
                }
            }
            // Items that are not automatic become "ask" proposals instead of running.
            foreach (var it in auto.Where(i => !i.Auto).ToList()) { auto.Remove(it); var pk = ToPending(it, "ask"); if (_db.AddPending(pk)) made.Add(pk); }

            // ---- 4. Carry it out --------------------------------------------------------------------------------
            Busy = auto.Count > 0;
            try
            {
                foreach (var it in auto)
                {
                    if (_stop || !Allowed()) break;
                    if (Paused) break;
                    var o = Exec.Run(it);
                    any |= o.Acted;
                    // When a run asks to retry, the file goes back into the queue after RetryMs.
                    if (o.Retry) Requeue(it.Path);
                }
            }
            finally { Busy = false; }
        }
        if (made.Count > 0) Asked?.Invoke(made);
        if (any || made.Count > 0) Changed?.Invoke();
    }

    void Requeue(string path)
    {
        // Keep the original moment: a file that went nowhere must not spend a whole sweep interval invisible.
        // But not for ever - a folder under a rule that never resolves would otherwise be re-read all day.
        lock (_queue)
        {
            if (!_queue.TryGetValue(path, out var l)) _queue[path] = l = new Look();
            // Tries is shared with the busy retries in Pass, so a file gets 40 tries in all before
            // it leaves the queue.
            if (++l.Tries > 40) { _queue.Remove(path); return; }
            l.Due = DateTime.UtcNow.AddMilliseconds(RetryMs);
        }
    }

    static Pending ToPending(PlanItem item, string kind) => new()
    {
        Ts = Fmt.NowMs, Kind = kind,
        FolderId = item.FolderId, RuleId = item.RuleId, RuleName = item.RuleName,
        Path = item.Path, Size = item.Size, Mtime = item.Mtime, Summary = item.Summary,
    };

    /// <summary>Plan several files as one lot, re-planning against the shared overlay where it matters.</summary>
    List<FileReport> Plan(Watched w, List<Facts> files, Overlay overlay, long onlyRule, bool ignoreHandled)
    {
        var reports = new List<FileReport>();
        foreach (var f in files)
        {
            var r = Planner.Look(w, f, new Overlay(), onlyRule, ignoreHandled);
            // A file that something else has open is not touched: its items are cleared and Pass
            // retries it later under BusyReason.
            if (r.Items.Any(i => i.Verdict == PlanItem.Act) && !Fs.Free(f.Path))
            {
                // Use it now and someone's software fails or gets damaged; leave it and it is tried again later.
                r.Skip = BusyReason; r.Items.Clear(); reports.Add(r); continue;
            }
            var read = !overlay.Empty || r.Items.Any(i => i.Verdict is PlanItem.Act or PlanItem.Nothing);
            reports.Add(read ? Planner.Look(w, f, overlay, onlyRule, ignoreHandled) : r);
        }
        return reports;
    }
    /// <summary>Deterministic, synchronous engine activity for the tests: a sweep and a few passes, right now.</summary>
    internal void StepForTests()
    {
        _folders = _db.Folders();
        _cfg = _db.LoadSettings();
        // This sets the lock state directly, so the unlock path and its review marking never run
        // here.
        _wasAllowed = Allowed();
        if (!_wasAllowed || Paused) return;
        Sweep();
        // Sweep queues files as due now, but the first pass only measures a new file and moves it
        // SettleMs out. The later passes act on it only when SettleMs is 0 or the file was settled
        // before.
        for (int i = 0; i < 3; i++) Pass();
    }

    // ---------------------------------------------------------------------
    //  Preview, run and review
    // ---------------------------------------------------------------------

    /// <summary>Plan a whole folder right now, without doing anything. The main window's preview.</summary>
    public List<FileReport> Survey(Watched w, long onlyRule = 0, ICollection<string>? only = null, bool ignoreHandled = false)
    {
        lock (_work)
        {
            var seen = _db.Seen(w.Path);
            var files = new List<Facts>();
            var reports = new List<FileReport>();
            var review = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Files(w))
            {
                if (only is not null && !only.Contains(p)) continue;
                var arrived = ArrivalOf(p, seen, out var rv);
                var f = Facts.Read(p, arrived == DateTime.MinValue ? null : arrived);
                if (f is null) continue;
                if (rv == 1) review.Add(p);
                // A file still arriving is reported with the reason and not planned. One with a
                // skip reason of its own still goes to Plan.
                if (f.SkipReason is null && Arriving(f) is { } wait) { reports.Add(new FileReport { Facts = f, Skip = wait }); continue; }
                files.Add(f);
            }
            // A fresh overlay is used, so a preview never sees what a background pass put into its
            // own.
            reports.AddRange(Plan(w, files, new Overlay(), onlyRule, ignoreHandled));
            foreach (var r in reports) r.Review = review.Contains(r.Facts.Path);
            return reports.OrderBy(r => r.Facts.Path, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>Preview a single, not yet saved rule in a folder, ignoring what has been done before.</summary>
    public List<FileReport> SurveyDraft(Watched folder, Rule draft)
    {
        // The draft is cloned, so the caller's copy is left as it is, and the clone is forced on
        // for the preview.
        var r = draft.Clone();
        r.Enabled = true;
        var c = new Watched { Id = folder.Id, Path = folder.Path, Subfolders = folder.Subfolders, Enabled = true, Rules = [r] };
        // ignoreHandled is set, so files already done are previewed too.
        return Survey(c, 0, null, ignoreHandled: true);
    }

    /// <summary>Say what Valet would make of one file, with reasons. Null if no watched folder covers it.</summary>
    public FileReport? Explain(string path)
    {
        // Unlike FolderFor, this also picks disabled folders, so a file in one can still be
        // explained.
        var w = _folders.Where(f => f.Covers(path)).OrderByDescending(f => f.Path.Length).FirstOrDefault();
        if (w is null) return null;
        return Survey(w, 0, [path]).FirstOrDefault();
    }

    /// <summary>Do a list of previewed actions now. Does nothing when Valet is not allowed to act.</summary>
    public RunReport Run(IEnumerable<PlanItem> items)
    {
        var report = new RunReport();
        if (!Allowed()) return report;
        lock (_work)
        {
            Busy = true;
            try
            {
                foreach (var item in items.Where(i => i.Verdict == PlanItem.Act))
                {
                    if (_stop) break;
                    // Check, not just once up front: a licence that lapses mid-run stops at the next file.
                    if (!Allowed()) break;
                    // The time is stamped before acting, so the runaway window for this rule
                    // starts afresh from a run the user asked for.
                    _approved[item.RuleId] = Fmt.NowMs;
                    var o = Exec.Run(item);
                    if (o.Acted) report.Acted++;
                    if (o.Problem.Length > 0) report.Left.Add((item.Path, o.Problem));
                    else if (!o.Acted) report.Left.Add((item.Path, "Nothing needed doing."));
                    // Proposals for this file and rule are removed whether or not anything was
                    // done.
                    foreach (var p in _db.PendingAll().Where(p => p.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase) && p.RuleId == item.RuleId))
                        _db.RemovePending(p.Id);
                    var rv = _db.SeenOne(item.Path);
                    if (rv != null && rv.Value.Review != 0) _db.SetReview(item.Path, 0);
                    // Whatever was done, the file's facts have changed: drop its now stale queue entry.
                    lock (_queue) _queue.Remove(item.Path);
                }
            }
            finally { Busy = false; }
        }
        Changed?.Invoke();
        return report;
    }

    /// <summary>Do some proposals again, each against what the rule says now.</summary>
    public RunReport ApplyPending(IEnumerable<Pending> pendings)
    {
        var report = new RunReport();
        if (!Allowed()) return report;
        var items = new List<PlanItem>();
        lock (_work)
        {
            foreach (var group in pendings.GroupBy(p => (p.FolderId, p.RuleId)))
            {
                var folder = _folders.FirstOrDefault(f => f.Id == group.Key.FolderId);
                var paths = group.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (folder is not null)
                    foreach (var r in Survey(folder, group.Key.RuleId, paths, ignoreHandled: false))
                    {
                        var go = r.Items.Where(i => i.Verdict == PlanItem.Act).ToList();
                        if (go.Count > 0) items.AddRange(go);
                        else report.Left.Add((r.Facts.Path, r.Verdict));
                    }
                // The proposals are removed even when their folder is gone or nothing can act now.
                // What could not act is listed in Left.
                foreach (var p in group) _db.RemovePending(p.Id);
            }
        }
        // Run takes _work itself and checks Allowed again.
        var run = Run(items);
        report.Acted = run.Acted;
        report.Left.AddRange(run.Left);
        Changed?.Invoke();
        return report;
    }

    /// <summary>The user decided not to act on these: remember it so the same file does not come back.</summary>
    public void SkipPending(IEnumerable<Pending> pendings)
    {
        // The file is marked with the proposal's size and time, so once it changes, Handled no
        // longer matches and the file comes back.
        foreach (var p in pendings) { _db.MarkHandled(p.Path, p.RuleId, p.Size, p.Mtime); _db.RemovePending(p.Id); }
        Changed?.Invoke();
    }

    /// <summary>Files that arrived while Valet was locked, planned for review.</summary>
    public List<FileReport> SurveyReview()
    {
        var paths = _db.ReviewPaths().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var all = new List<FileReport>();
        foreach (var w in _folders.Where(f => f.Enabled))
        {
            // Each path goes to the folder FolderFor picks, so nested folders do not plan it
            // twice.
            var only = paths.Where(p => FolderFor(p)?.Id == w.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (only.Count > 0) all.AddRange(Survey(w, 0, only));
        }
        return all;
    }

    /// <summary>
    /// State 2 keeps the seen record but takes the file off the review list. Pass still drops it
    /// from the queue, since its review is not 0.
    /// </summary>
    public void DismissReview() { foreach (var p in _db.ReviewPaths()) _db.SetReview(p, 2); Changed?.Invoke(); }

    sealed class Look
    {
        public DateTime Due;
        public long Mtime;
        public int Tries;
        /// <summary>
        /// -1 never equals a real size, so the first look at any file always waits once.
        /// </summary>
        public long Size = -1;
    }
}
