using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Valet.Core;

/// <summary>What <see cref="Executor.Run"/> did about one item.</summary>
public sealed class Outcome
{
    /// <summary>Something was changed. When this is true and <see cref="Retry"/> is false, the caller must not come back for this item: that would be
    /// doing it twice.</summary>
    public bool Acted;

    /// <summary>Nothing was changed and the file should be tried again later. Only ever set when <see cref="Acted"/> is false.</summary>
    public bool Retry;

    /// <summary>
    /// Empty means there was no problem. Run relies on its length being zero.
    /// </summary>
    public string Problem = "";

    /// <summary>Where the file finished. Empty once <b>Recycle</b> has dealt with it.</summary>
    public string FinalPath = "";
}

/// <summary>
/// Carries out one <see cref="PlanItem"/> on the disk.
///
/// <para>
/// Nothing in here decides anything: <see cref="Planner"/> decided. This re-reads the file first, because the plan is a snapshot and a
/// download may still be finishing at that moment.
/// </para>
/// </summary>
public sealed class Executor(Db db)
{
    private readonly Db db = db;

    /// <summary>
    /// Keys are compared ignoring case, so two spellings of one path count as one entry.
    /// </summary>
    private readonly Dictionary<string, long> reported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The toast notifier.</summary>
    public event Action<string, string>? Toast;

    /// <summary>
    /// Writes a problem's log entry and makes sure there is only ever one per path, per rule, per problem in a day.
    ///
    /// <para>
    /// Without this an item rule that leaves a part download behind would write a fresh row every time the folder itself changed.
    /// </para>
    /// </summary>
    /// <returns>False when the same entry was written already and this is a repeat. Callers use this to avoid raising the same alert again.</returns>
    public bool Report(PlanItem item, string problem)
    {
        var key = item.Path + "|" + item.RuleId + "|" + problem;
        var now = Fmt.NowMs;
        lock (reported)
        {
            // 86,400,000 ms is 24 hours. A repeat within that window writes nothing; once the
            // window has passed, the same entry is written again and the clock restarts.
            if (reported.TryGetValue(key, out var at) && now - at < 86_400_000L)
                return false;
            // When more than 5000 keys are held, the whole map is emptied rather than trimmed, so
            // after that a repeat inside the day is written again.
            if (reported.Count > 5000) reported.Clear();
            reported[key] = now;
        }
        db.AddLog(new LogEntry
        {
            Run = db.NextRun(),
            FolderId = item.FolderId,
            RuleId = item.RuleId,
            RuleName = item.RuleName,
            Kind = "problem",
            Src = item.Path,
            State = LogEntry.Problem,
            Note = problem,
        });
        return true;
    }

    /// <summary>
    /// Runs the steps in order and stops at the first skip, refusal or partial move. Exceptions
    /// other than LeftAlone are not caught here and leave Run.
    /// </summary>
    public Outcome Run(PlanItem item)
    {
        var outcome = new Outcome { FinalPath = item.Path };
        // Any other verdict returns with Acted and Retry both false and the path unchanged.
        if (item.Verdict != PlanItem.Act) return outcome;

        var facts = Facts.Read(item.Path);
        if (facts is null)
        {
            outcome.Problem = "It is no longer there.";   // Renamed, moved, deleted, or its drive went.
            return outcome;
        }
        if (facts.Size != item.Size || facts.Mtime != item.Mtime)
        {
            outcome.Problem = "It changed after it was looked at.";
            outcome.Retry = true;       // Still arriving, or an editor saving over it. It will be looked at again.
            return outcome;
        }

        // The source is checked with the guard as well as the skip reason: an item rule points straight at a file,
        // so a rule put on \Windows or \Program Files would move files out of them without this.
        var refused = facts.SkipReason ?? Guard.SourceRefusal(facts.Path);
        if (refused is not null)
        {
            outcome.Problem = refused;
            return outcome;
        }

        if (!Fs.Free(item.Path))
        {
            outcome.Problem = "It is in use by another program.";
            outcome.Retry = true;
            return outcome;
        }

        // One run number is shared by every entry written below, so the steps of this item are
        // grouped together in the log.
        var run = db.NextRun();
        var cur = item.Path;

        LogEntry Entry(string kind, string src, string dst = "", string note = "") => new()
        {
            Run = run, FolderId = item.FolderId, RuleId = item.RuleId, RuleName = item.RuleName,
            Kind = kind, Src = src, Dst = dst, Note = note,
        };

        // The entry is stamped with the size and time of the file where it now is. If that file
        // cannot be read, the entry is written without them.
        void Done(LogEntry e, string? stampFrom)
        {
            if (stampFrom is not null)
            {
                var stamp = Facts.Read(stampFrom);
                if (stamp is not null)
                {
                    e.Size = stamp.Size;
                    e.Mtime = stamp.Mtime;
                }
            }
            db.AddLog(e);
            outcome.Acted = true;
        }
        static LogEntry Info(LogEntry e) { e.State = LogEntry.Info; return e; }

        var stop = false;
        foreach (var step in item.Steps)
        {
            // A skipped step ends the whole sequence, not just that step.
            if (step.Skip) break;
            if (cur is null) break; // Recycle ran last.

            try
            {
                switch (step.Kind)
                {
                    case "move":
                    case "copy":
                    case "rename":
                    {
                        var to = Resolve(step, cur);
                        // A clash that means nothing to do ends all later steps quietly: no
                        // problem is set, and Acted keeps whatever earlier steps made it.
                        if (to is null) { stop = true; break; }

                        // A rename stays where the file is, so it cannot be the step that walks out of a read-only folder.
                        if (step.Kind != "rename")
                        {
                            var refuse = Guard.TargetRefusal(Path.GetDirectoryName(to));
                            if (refuse is not null) throw new LeftAlone(refuse, andIgnore: false);
                        }

                        try
                        {
                            if (step.Kind == "copy") Fs.CopyVerified(cur, to);
                            else Fs.Move(cur, to);
                        }
                        catch (Fs.MovedButOriginalLeft left)
                        {
                            // The file is safe at its new place, but the original could not be removed. Log what DID happen.
                            Done(Entry("copy", cur, to, left.Message), to);   // Copy-then-delete is what failed, so that is what happened.
                            // cur is left on the original path because the original still exists
                            // there.
                            outcome.Problem = left.Message;
                            stop = true;
                            break;
                        }

                        Done(Entry(step.Kind, cur, to, step.Note), to);
                        // A copy leaves cur on the original, so any later steps act on the
                        // original and not on the copy.
                        if (step.Kind != "copy") cur = to;
                        break;
                    }

                    case "recycle":
                    {
                        // The length is read before the file goes to the bin, because afterwards
                        // there is nothing at this path to measure.
                        var size = new FileInfo(cur).Length;
                        var r = Recycler.Send(cur);
                        if (!r.Recycled)
                            throw new LeftAlone(r.Message, andRetry: r.MayRetry, andIgnore: false);

                        var e = Entry("recycle", cur, "");
                        e.BinItem = r.BinItem;
                        e.Size = size;
                        Done(e, null);
                        cur = null;
                        break;
                    }

                    case "extract":
                    {
                        // A free name is always chosen, so an archive is never unpacked into a
                        // folder that already exists. cur does not change.
                        var folder = Fs.FreeName(step.To, Fs.Exists);
                        var refuse = Guard.TargetRefusal(folder);
                        if (refuse is not null) throw new LeftAlone(refuse, andIgnore: false);

                        var (files, bytes) = Fs.Extract(cur, folder);
                        var e = Entry("extract", cur, folder, $"{Fmt.Count(files, "file", "files")}, {Fmt.Size(bytes)}");
                        e.Size = bytes;
                        Done(e, null);
                        break;
                    }

                    // These change nothing on the disk, so they are recorded as information and never fed to <b>Undo</b>.
                    case "open":
                        Launcher(cur);
                        db.AddLog(Info(Entry("open", cur, "")));
                        outcome.Acted = true;
                        break;

                    case "reveal":
                        Launcher(Path.GetDirectoryName(cur)!);
                        db.AddLog(Info(Entry("reveal", cur, "")));
                        outcome.Acted = true;
                        break;

                    case "toast":
                        Toast?.Invoke(item.RuleName, step.Text);
                        db.AddLog(Info(Entry("toast", cur, "", step.Text)));
                        outcome.Acted = true;
                        break;

                    case "run":
                        try { Runner(step.Text, cur); }
                        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
                        {
                            // Only these three failures become a refusal. Anything else thrown by
                            // the program start leaves Run.
                            throw new LeftAlone("The program " + step.Text + " could not be started: " + ex.Message, andRetry: false, andIgnore: false);
                        }

                        db.AddLog(Info(Entry("run", cur, "", step.Text)));
                        outcome.Acted = true;
                        break;
                }

                // The break inside the switch only leaves the switch, so this flag is what ends
                // the loop over the steps.
                if (stop) break;
            }
            catch (LeftAlone by)
            {
                outcome.Problem = by.Message;
                // Once something has happened it is logged under the new path and looked at again next time. Asking for it
                // to be tried again as well would run the actions already taken a second time.
                outcome.Retry = by.Retry && !outcome.Acted;
                // Reported once, unless it is going to be tried again.
                if (!outcome.Retry) Report(item, by.Message);
                // A final refusal marks the file as handled where it now is, so it is not taken up again.
                if (by.Final && cur is not null) db.MarkHandled(cur, item.RuleId, item.Size, item.Mtime);
                break;
            }
        }

        outcome.FinalPath = cur ?? "";

        // The handled mark is written only when everything went through without a problem.
        if (cur is not null && outcome.Acted && outcome.Problem.Length == 0)
        {
            // What the file IS now is what the other rules need to see if this is the last thing that happened to it.
            var end = Facts.Read(cur);
            if (end is not null) db.MarkHandled(cur, item.RuleId, end.Size, end.Mtime);
        }

        // A null cur never equals a path, so a recycled file also has its seen and handled records
        // dropped.
        if (outcome.Acted && !PathText.EqualsPath(cur, item.Path))
        {
            // The thing this file was has gone, and its recorded size belongs to a file that no longer exists.
            db.ForgetSeen(item.Path);
            // A position is not a file either: the file may be back at this path, and the verdict recorded for it
            // while it was there is for something it no longer is.
            db.ForgetHandledPath(item.Path);
        }

        return outcome;
    }

    // ----------------------------------------------------------------------
    // Where to, and what is there

    /// <summary>
    /// Where this file is going after a clash, or <b>null</b> when there is nothing to do.
    ///
    /// <para>
    /// "Identical" is checked with a read of both files.
    /// </para>
    /// </summary>
    private static string? Resolve(PlannedStep step, string cur)
    {
        var to = step.To;
        // A free target is used as it is, whatever the clash rule says.
        if (!Fs.Exists(to)) return to;

        // A rename pattern that counts is the instruction to look for the number it inserts instead of treating the clash as a decision
        // against it.
        if (step.Kind == "rename" && Template.HasCounter(step.Text))
            return Fs.FreeName(to, Fs.Exists);

        if (step.Clash == "skip") return null;

        // The identical check only applies when the target is a file. A folder of that name falls
        // through to a free name.
        if (step.Clash == "identical" && File.Exists(to) && Fs.Identical(cur, to))
            return null;     // Already here. Moving again would stamp it afresh and call it a new arrival.

        return Fs.FreeName(to, Fs.Exists);
    }

    /// <summary>
    /// Hands somewhere to the system, which opens it with the program associated with it.
    ///
    /// <para>
    /// A failure is written to the log and goes no further.
    /// </para>
    /// </summary>
    internal static Action<string> Launcher = target =>
    {
        try
        {
            // Shell execution is what opens the target with its associated program. Dispose
            // releases the handle without waiting for the process or ending it.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            // The failure stops here, so the open step is still logged and counted as acted.
            Log.Write("Open " + target + ": " + ex.Message);
        }
    };

    /// <summary>Starts a program with the downloaded file as its own argument and never with a string to be parsed.</summary>
    internal static Action<string, string> Runner = (program, file) =>
    {
        var psi = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            // The program starts in the file's own folder.
            WorkingDirectory = Path.GetDirectoryName(file) ?? "",
        };
        // The path is passed as one argument, so spaces or quotes in it are never split.
        psi.ArgumentList.Add(file);

        Process.Start(psi)?.Dispose();
    };
}

/// <summary>Compares paths the way Windows does, ignoring case.</summary>
internal static class PathText
{
    /// <summary>
    /// A null first path is never equal to anything, not even another null.
    /// </summary>
    public static bool EqualsPath(this string? a, string? b) => a is not null && a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
