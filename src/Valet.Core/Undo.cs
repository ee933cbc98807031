using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace Valet.Core;

public sealed class UndoReport
{
    /// <summary>
    /// The part about entries left behind is added only when there are any.
    /// </summary>
    public string Summary => Left.Count == 0
        ? Fmt.Count(Undone.Count, "action", "actions") + " undone."
        : $"{Fmt.Count(Undone.Count, "action", "actions")} undone; {Left.Count:N0} could not be undone.";

    public List<LogEntry> Undone = [];
    public List<(LogEntry, string Reason)> Left = [];
}

/// <summary><b>Undo</b> for everything a rule has done, and the other entries in the log that are only ever information.</summary>
public static class Undo
{
    /// <summary>Why this entry cannot be undone, or <b>null</b> when it can.</summary>
    public static string? Problem(LogEntry e)
    {
        if (e.State == LogEntry.Undone) return "It has already been undone.";
        // Only Done entries reach the checks by kind; Problem, Info and any other state are
        // refused here.
        if (e.State != LogEntry.Done) return "There is nothing to undo: this entry did not change any file.";

        switch (e.Kind)
        {
            // The file's size and <b>Mtime</b> must be as they were when the rule had finished with it, so a file that has since
            // been changed is refused rather than put back anyway.
            case "move":
            case "rename":
            {
                var f = Facts.Read(e.Dst);
                if (f is null) return "The file is no longer at " + e.Dst + ".";
                // Both must match, so a change that keeps the size but moves Mtime is also
                // refused.
                if (f.Size != e.Size || f.Mtime != e.Mtime) return "The file has been changed since Valet put it there.";
                // Moving back would overwrite whatever is there now.
                if (Fs.Exists(e.Src)) return "Something else now has its old name and place.";

                var refused = Fs.DriveProblem(e.Src);
                if (refused is not null) return refused;
                if (!Fs.Free(e.Dst)) return "The file is in use by another program.";
                return null;
            }

            case "copy":
            {
                var f = Facts.Read(e.Dst);
                if (f is null) return "The copy is no longer there.";
                // Only the copy that was made is taken away: a file the person puts in place afterwards is not this rule's to remove.
                if (f.Size != e.Size || f.Mtime != e.Mtime) return "The copy has been changed since Valet made it.";
                return null;
            }

            case "recycle":
                return Recycler.RestoreProblem(e.BinItem, e.Src);

            case "extract":
                // No size or time check here: only that the folder still exists.
                return Directory.Exists(e.Dst) ? null : "The extracted folder is no longer there.";

            default:
                return "This kind of action cannot be undone.";
        }
    }

    /// <summary>
    /// Every entry of the same run from this one on that still stands.
    /// </summary>
    public static List<LogEntry> Chain(Db db, LogEntry e)
        => db.LogRun(e.Run).Where(x => x.Id >= e.Id && x.State == LogEntry.Done).ToList();

    /// <summary>
    /// Undoes these entries, last first so that a chain unwinds in the order it was made.
    /// The file's recorded size and arrival time are put back too.
    /// </summary>
    public static UndoReport Run(Db db, IEnumerable<LogEntry> entries)
    {
        var report = new UndoReport();
        // The rules of every folder, read once.
        var rules = db.Folders().SelectMany(f => f.Rules).ToList();
        foreach (var e in entries.OrderByDescending(x => x.Id))
        {
            // Without this, Problem would list it among those left, as "nothing to undo".
            if (e.State == LogEntry.Info) continue;    // An information entry is passed over, without a refusal.

            // Checked just before each action, so it sees what the undos earlier in this pass have
            // already changed.
            var problem = Problem(e);
            if (problem is not null)
            {
                report.Left.Add((e, problem));
                continue;
            }

            try
            {
                switch (e.Kind)
                {
                    case "move":
                    case "rename":
                        Fs.Move(e.Dst, e.Src);
                        break;

                    case "recycle":
                        Recycler.Restore(e.BinItem, e.Src);
                        break;

                    case "copy":
                    case "extract":
                    {
                        // A copy or extracted folder is sent to the bin, never deleted, so this
                        // undo can itself be reversed.
                        var r = Recycler.Send(e.Dst);
                        if (!r.Recycled) throw new LeftAlone(r.Message, andIgnore: false);
                        break;
                    }
                }
            }
            catch (LeftAlone refused)
            {
                report.Left.Add((e, refused.Message));
                continue;
            }
            catch (Fs.MovedButOriginalLeft moved)
            {
                // The file is back in place, but the copy it was moved from could not be removed.
                report.Left.Add((e, moved.Message));
                continue;
            }

            // Reached only on success; every refusal above continues past it and leaves the entry
            // Done.
            db.SetLogState(e.Id, LogEntry.Undone,
                "Undone " + DateTime.Now.ToString("d MMM yyyy, HH:mm"));
            e.State = LogEntry.Undone;      // The same row, handed back to the ticks in the open <b>Log</b> window.
            report.Undone.Add(e);

            // Copy and extract are left out because their source never left its place.
            if ((e.Kind is "move" or "rename" or "recycle") && Facts.Read(e.Src) is { } back)
            {
                // Put straight back into the state <b>Planner</b> would find it in, so it is not taken up again at once.
                // Marked for its own rule and for every rule of the same folder.
                db.MarkHandled(e.Src, e.RuleId, back.Size, back.Mtime);
                foreach (var r in rules.Where(r => r.FolderId == e.FolderId))
                    db.MarkHandled(e.Src, r.Id, back.Size, back.Mtime);
                // A file not seen at this path yet is recorded with its creation time as its arrival.
                if (db.SeenOne(e.Src) is null) db.SetSeen(e.Src, Fmt.Ms(back.CreatedUtc), 0);
            }
        }
        return report;
    }
}
