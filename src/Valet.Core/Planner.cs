namespace Valet.Core;

using System.IO;
using Valet.Platform;

/// <summary>What a rule would do to one file, worked out before anything is done.</summary>
public sealed partial class PlanItem
{
    public string Display() => Steps.Count == 0 ? "Nothing would be done."
        : string.Join("  →  ", Steps.Select(s => Describe.Planned(s)));
}

/// <summary>
/// Turns the facts of a file and its folder's rules into what would be done. It changes nothing
/// — other than reading a file to work out its digest — which is why a preview and the work the
/// watcher does later on the same facts agree.
///
/// One thing it does respect is that each step depends on the one before it: a file that has
/// been moved somewhere is then renamed where it now is, and a file that has been renamed is
/// then run through the next rule against the new name.
/// </summary>
public sealed class Planner(Db db)
{
    /// <summary>How long a partial download has to sit still before a rule made for them acts.</summary>
    public const long PartialMinSeconds = 3600 * 24;

    /// <param name="onlyRule">Only this rule. Used by "run it again now".</param>
    /// <param name="ignoreHandled">Whether to act again even where a rule has done its work already.</param>
    public FileReport Look(Watched w, Facts f, Overlay overlay, long onlyRule = 0, bool ignoreHandled = false)
    {
        var report = new FileReport { Facts = f };
        if (f.SkipReason is { } skip) { report.Skip = skip; return report; }
        // Skip reasons are checked in this order; the first that applies is the one reported.
        if (Guard.SourceRefusal(f.Path) is { } refusal) { report.Skip = refusal; return report; }
        if (f.Name.EndsWith(".valet-part", StringComparison.OrdinalIgnoreCase))
        { report.Skip = "It is a copy Valet is still making."; return report; }

        var current = f;
        foreach (var rule in w.Rules)
        {
            if (onlyRule != 0 && rule.Id != onlyRule) continue;
            if (!rule.Enabled) { report.Rules.Add(new RuleNote(rule, null, "This rule is switched off.")); continue; }
            if (current.Partial && !rule.ForPartials)
            { report.Rules.Add(new RuleNote(rule, null, "It is a partial download, which only a rule made for partial downloads may touch.")); continue; }
            // Handled is keyed on size and write ticks too, so a changed file is dealt with again.
            // A handled rule without Continue still ends the chain, so later rules do not take the
            // file.
            if (!ignoreHandled && db.Handled(current.Path, rule.Id, current.Size, current.Mtime))
            {
                report.Rules.Add(new RuleNote(rule, null,
                    "This rule has already dealt with this file (or you chose Skip, or an undo put it back), so it leaves it alone."));
                if (!rule.Continue) break;
                continue;
            }

            // A copy of current, so the closure sees this rule's facts even though current is
            // reassigned further down.
            var mine = current; // what a rule run in a destination folder would see moved there
            var trace = Matcher.Test(rule, current, db, () => Destination(rule, mine), overlay);
            if (!trace.Matched) { report.Rules.Add(new RuleNote(rule, trace, "Did not match.")); continue; }

            var item = new PlanItem
            {
                Path = current.Path, Size = current.Size, Mtime = current.Mtime, FolderId = w.Id,
                RuleId = rule.Id, RuleName = rule.Name, Auto = rule.Auto,
            };
            report.Items.Add(item);

            // A rule may wait before it acts. A partial download is held to at least a day
            // since it was last written.
            double delay = rule.DelaySeconds;
            // For a partial-download rule the age is the shorter of time since arrival and time
            // since the last write, so any write restarts the wait. Its delay is at least 86,400
            // seconds.
            var age = Clock.Age(current.ArrivedUtc).TotalSeconds;
            if (rule.ForPartials)
            {
                delay = Math.Max(delay, PartialMinSeconds);
                age = Math.Min(age, Clock.Age(current.ModifiedUtc).TotalSeconds);
            }
            if (age < delay)
            {
                var left = TimeSpan.FromSeconds(delay - age);
                item.Verdict = PlanItem.Wait;
                item.DueUtc = DateTime.UtcNow + Clock.Real(left);
                item.Reason = $"{rule.Name}: matches, and acts once the file has sat for {Fmt.Span(TimeSpan.FromSeconds(delay))} ({Fmt.Span(left)} to go).";
                report.Rules.Add(new RuleNote(rule, trace, "Matched; waiting out the rule's delay."));
                // A rule still waiting stops the chain; later rules must not act on a file this
                // one is about to take.
                break;
            }

            var next = Steps(w, rule, current, trace, overlay, item);
            if (item.Verdict == PlanItem.Problem) { report.Rules.Add(new RuleNote(rule, trace, "Matched, but cannot act: " + item.Reason)); break; }
            // A first step marked Skip means the file would not move, so nothing later in the
            // chain applies.
            if (item.Steps.Count > 0 && item.Steps[0].Skip)
            {
                item.Verdict = PlanItem.Nothing;
                item.Reason = rule.Name + ": left where it is, " + item.Steps[0].Note + ".";
                report.Rules.Add(new RuleNote(rule, trace, "Matched; " + item.Steps[0].Note + ", so the file stays where it is."));
                break;
            }

            item.Verdict = PlanItem.Act;
            report.Rules.Add(new RuleNote(rule, trace, rule.Auto ? "Matched." : "Matched; this rule asks first."));
            if (!rule.Continue) break;
            if (next == null) break;   // it was deleted; there is nothing left to match further rules against
            current = next;
        }
        return report;
    }

    /// <summary>
    /// Where a rule would put the file, expanded without carrying the job out — which is all it
    /// takes to match a rule with a {folder} placeholder in its condition, for the preview and
    /// from the queue alike. Absolute or relative; it is only ever used as text.
    /// </summary>
    private static string? Destination(Rule rule, Facts f)
    {
        var step = rule.Steps.FirstOrDefault(s => s.Kind is "move" or "copy");
        if (step is null) return null;
        var to = Template.Expand(step.Target, f, null, 0, out _);
        // A destination that is not a full path counts as none, so a duplicate condition relying
        // on it does not match.
        return to is not null && Path.IsPathFullyQualified(to) ? Paths.Norm(to) : null;
    }

    /// <summary>Where a move or copy would put the file: a folder, which a tag can change for every file.</summary>
    private static string? Folder(Watched w, string template, Facts f, Trace trace, out string? problem)
    {
        var raw = Template.Expand(template, f, trace, 0, out problem);
        if (raw is null) return null;
        try { raw = Paths.Norm(raw); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        { problem = "The destination is not a valid path."; return null; }
        if (!Path.IsPathFullyQualified(raw)) { problem = "The destination is not a full path."; return null; }
        problem = Guard.TargetRefusal(raw) ?? Fs.DriveProblem(raw);
        // A file moved back into the folder being watched would come straight back in.
        if (problem is null && w.CoversFolder(raw))
            problem = "That would put the file back into the watched folder, where it would be picked up again.";
        return problem != null ? null : raw;
    }

    /// <param name="note">What was decided, for the preview: skipped, numbered, or an identical file already there.</param>
    private static string? Settle(string to, string? clash, Facts f, Overlay overlay, out string note)
    {
        note = "";
        // A free path is used as it is. "skip" refuses a taken one, "identical" refuses only the
        // same content, and anything else gets a numbered name.
        if (!overlay.Exists(to)) return to;
        if (clash == "skip") { note = "a file with this name is already there"; return null; }
        if (clash == "identical")
        {
            var there = overlay.ContentOf(to);
            if (there is not null)
            {
                bool same;
                // Size is compared first so a file of another size is never hashed. The overlay
                // says where the content at that path really is, which may be a file still only
                // planned to go there.
                try { var info = new FileInfo(there); same = info.Length == f.Size && Fs.Hash(there) == f.Hash; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { same = false; }
                if (same) { note = "an identical file is already there"; return null; }
            }
        }
        note = "numbered, because the name is taken";
        return Fs.FreeName(to, overlay.Exists);
    }

    /// <summary>Runs a rule's steps against the queue. Returns the file afterwards, or null if it is gone.</summary>
    private static Facts? Steps(Watched w, Rule rule, Facts f, Trace trace, Overlay overlay, PlanItem item)
    {
        // Changes to the overlay are only collected here and applied at the end, so a Fail leaves
        // the overlay untouched and the item with no steps.
        var cleanup = new List<Action>();
        Facts? current = f;
        var stop = false;
        for (var i = 0; i < rule.Steps.Count && !stop; i++)
        {
            var step = rule.Steps[i];
            if (current is null) break;
            Facts here = current;

            switch (step.Kind)
            {
                case "move":
                case "copy":
                {
                    var folder = Folder(w, step.Target, here, trace, out var prob);
                    if (folder is null) return Fail(prob ?? "The destination could not be worked out.");
                    var raw = Path.Combine(folder, here.Name);
                    // A move or copy onto the path the file already has is dropped rather than
                    // settled as a clash.
                    if (raw.Equals(here.Path, StringComparison.OrdinalIgnoreCase)) continue;
                    var to = Settle(raw, step.Clash, here, overlay, out var note);
                    // When settling refused the move, To keeps the wanted path so the preview can
                    // show it.
                    var op = new PlannedStep { Kind = step.Kind, From = here.Path, To = to ?? raw, Clash = step.Clash, Skip = to is null, Note = note };
                    item.Steps.Add(op);
                    if (to is null) { stop = true; break; }
                    // A copy only adds the new path; a move also frees the old one, and later
                    // steps then work on the file at its new path.
                    cleanup.Add(() => overlay.Add(to, here.Real));
                    if (step.Kind == "move") { cleanup.Add(() => overlay.Remove(here.Path)); current = here.At(to); }
                    break;
                }
                case "rename":
                {
                    var ext = Path.GetExtension(here.Path);
                    string? dest = null;
                    string note = "";
                    var numbered = false;

                    // {n} counts up until the name is free, so it can number across the folders
                    // this rule is about to move files into too.
                    var intoFolders = new List<string>();
                    if (Template.HasCounter(step.Target))
                        foreach (var later in rule.Steps.Skip(i + 1).Where(s => s.Kind == "move"))
                        {
                            var at = Template.Expand(later.Target, here, trace, 0, out _);
                            if (at is not null && Path.IsPathFullyQualified(at)) intoFolders.Add(Paths.Norm(at));
                        }

                    // With no counter in the template, the branch below ends the loop on the first
                    // pass.
                    for (var n = 1; n < 100000; n++)
                    {
                        var stem = Template.Expand(step.Target, here, trace, n, out var bad);
                        if (stem is null) return Fail(bad ?? "The new name could not be worked out.");
                        // The file keeps its own extension, and a template that already ends in it
                        // does not double it: "invoice.pdf" on a .pdf becomes stem "invoice".
                        if (ext.Length > 0 && stem.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                            stem = stem[..^ext.Length];   // the extension belongs to the file, not the rule
                        stem = stem.Trim().TrimEnd('.');  // Windows strips these off silently
                        if (stem.Length == 0) return Fail("The new name would be empty.");
                        var to = Path.Combine(here.Folder, stem + ext);
                        // This limit applies to the whole path, not just the new name.
                        if (to.Length > 255) return Fail("The new name would be too long.");
                        var taken = overlay.Exists(to);
                        // The file's own path is accepted even though it exists. A counted name
                        // must also be free in every folder a later move in this rule will put it
                        // in.
                        if (to.Equals(here.Path, StringComparison.OrdinalIgnoreCase) ||
                            (!taken && !intoFolders.Any(folder => overlay.Exists(Path.Combine(folder, stem + ext)))))
                        { dest = to; break; }
                        if (!Template.HasCounter(step.Target))   // nothing to count, so there is nothing to try next
                        {
                            dest = Settle(to, step.Clash, here, overlay, out note);
                            if (dest is not null) break;
                            // Settling refused the name, so the rename is kept as a skipped step
                            // and the remaining steps stop.
                            dest = to; numbered = true; break;
                        }
                    }
                    // All 99,999 counter values were taken.
                    if (dest is null) return Fail("No free name was found.");

                    if (!dest.Equals(here.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Steps.Add(new PlannedStep { Kind = "rename", From = here.Path, To = dest, Clash = step.Clash, Skip = numbered, Note = note, Text = step.Target });
                        if (numbered) { stop = true; break; }
                        cleanup.Add(() => { overlay.Remove(here.Path); overlay.Add(dest, here.Real); });
                        current = here.At(dest);
                    }
                    break;
                }
                case "recycle":
                    item.Steps.Add(new PlannedStep { Kind = "recycle", From = here.Path });
                    cleanup.Add(() => overlay.Remove(here.Path));
                    current = null;
                    break;
                case "extract":
                {
                    if (Fs.ArchiveType(here.Name) is null)
                        return Fail("Valet extracts .zip, .tar, .tar.gz and .tgz archives; this is another kind.");
                    var into = here.Folder;
                    if (step.Target.Trim().Length > 0)
                    {
                        var assigned = Template.Expand(step.Target, here, trace, 0, out var bad);
                        if (assigned is not null)
                        {
                            try { assigned = Paths.Norm(assigned); }
                            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
                            { assigned = null; bad = "The destination is not a valid path."; }
                        }
                        if (assigned is not null) bad = Path.IsPathFullyQualified(assigned)
                            ? Guard.TargetRefusal(assigned) ?? Fs.DriveProblem(assigned)
                            : "The destination is not a full path.";
                        if (assigned is null || bad is not null) return Fail(bad ?? "The destination could not be worked out.");
                        into = assigned;
                    }
                    // Files are extracted into a folder named after the archive, numbered if that
                    // name is taken.
                    var folder = Fs.FreeName(Path.Combine(into, Fs.ArchiveStem(here.Name)), overlay.Exists);
                    item.Steps.Add(new PlannedStep { Kind = "extract", From = here.Path, To = folder });
                    cleanup.Add(() => overlay.Add(folder, here.Real));
                    if (step.BinAfter)
                    {
                        item.Steps.Add(new PlannedStep { Kind = "recycle", From = here.Path });
                        cleanup.Add(() => overlay.Remove(here.Path));
                        current = null;
                    }
                    break;
                }
                case "open":
                case "reveal":
                    item.Steps.Add(new PlannedStep { Kind = step.Kind, From = here.Path });
                    break;
                case "toast":
                {
                    var said = step.Target.Trim().Length > 0
                        ? Template.Expand(step.Target, here, trace, 0, out _) ?? step.Target
                        : here.Name;
                    item.Steps.Add(new PlannedStep { Kind = "toast", From = here.Path, Text = said });
                    break;
                }
                case "run":
                    // Surrounding quotes are dropped, and the program must exist when the plan is
                    // made.
                    if (!File.Exists(step.Target.Trim().Trim('"'))) return Fail("The program " + step.Target + " is not there.");
                    item.Steps.Add(new PlannedStep { Kind = "run", From = here.Path, Text = step.Target.Trim().Trim('"') });
                    break;
                default:
                    return Fail("Valet does not know the action " + step.Kind + ".");
            }
        }

        if (item.Steps.Count == 0)
        {
            // If every step was dropped as a no-op, a skipped move is recorded so Look reports the
            // file left where it is.
            item.Steps.Add(new PlannedStep { Kind = "move", From = f.Path, To = f.Path, Skip = true, Note = "it is already where the rule would put it" });
            return f;
        }
        foreach (var c in cleanup) c();
        return current;

        Facts? Fail(string why)
        {
            item.Verdict = PlanItem.Problem;
            item.Reason = rule.Name + ": " + why;
            // The file is returned unchanged; Look stops the chain on Problem anyway.
            item.Steps.Clear();
            return f;
        }
    }
}
