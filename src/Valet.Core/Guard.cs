using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Valet.Core;

/// <summary>
/// The line between what Valet may do to a file and what it must refuse, and between a watched folder
/// that is safe and one that is not.
///
/// WatchRefusal answers "may Valet watch this folder?".
/// TargetRefusal answers "may Valet put files into this folder?".
/// SourceRefusal answers "may Valet act on this file?".
/// RuleRefusal asks whether a rule may be kept: what its conditions and actions must look like, and
/// whether it would send files back into a watched folder or round in a circle between folders.
/// </summary>
public static class Guard
{
    /// <param name="full">What the path should be compared with: full and without a trailing separator.</param>
    /// <param name="verb">Names the action in the messages ("watch" or "put files into").</param>
    static string? Common(string full, string verb)
    {
        // Path.Inside(full, tree) is true when full lies in tree, so the folder itself and
        // anything below a protected tree are refused.
        foreach (var (tree, name) in Trees())
            if (Paths.Inside(full, tree))
                return $"Valet does not {verb} {name}.";

        var profile = Paths.Norm(Folder(Environment.SpecialFolder.UserProfile));
        if (full.Equals(profile, StringComparison.OrdinalIgnoreCase))
            return $"Valet does not {verb} a whole user profile. Choose a folder inside it, such as Downloads.";
        var users = Path.GetDirectoryName(profile);
        // This refuses the folder that holds the profile and every folder directly in it. With the
        // profile at C:\Users\ann, both C:\Users and C:\Users\bob are refused.
        if (users is not null && (full.Equals(users, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetDirectoryName(full), users, StringComparison.OrdinalIgnoreCase)))
            return $"Valet does not {verb} a whole user profile.";

        if (full.Equals(SystemRoot, StringComparison.OrdinalIgnoreCase))
            return $"Valet does not {verb} the root of the system drive.";
        return null;
    }

    /// <summary>The root of the drive that holds the Windows folder.</summary>
    static string SystemRoot =>
        Paths.Norm(Path.GetPathRoot(Folder(Environment.SpecialFolder.Windows)) ?? @"C:\");

    /// <summary>A special folder's path, without checking that it exists.</summary>
    static string Folder(Environment.SpecialFolder folder) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>
    /// Folder trees Valet leaves alone, each with the name used in messages. The user's profile itself
    /// and the root of the system drive are kept out by <see cref="Common"/>.
    /// </summary>
    static IEnumerable<(string tree, string name)> Trees()
    {
        var home = Folder(Environment.SpecialFolder.UserProfile);
        // The root of the system drive, which need not be C:\.
        var root = Path.GetPathRoot(Folder(Environment.SpecialFolder.Windows)) ?? @"C:\";

        // Several entries can resolve to the same folder. That is harmless, because the callers
        // stop at the first tree that matches.
        var all = new List<(string, string)>
        {
            (Folder(Environment.SpecialFolder.Windows), "the Windows folder"),
            (Folder(Environment.SpecialFolder.ProgramFiles), "Program Files"),
            (Folder(Environment.SpecialFolder.ProgramFilesX86), "Program Files"),
            (Environment.GetEnvironmentVariable("ProgramW6432")!, "Program Files"),
            (Folder(Environment.SpecialFolder.CommonApplicationData), "ProgramData"),
            (Path.Combine(home, "AppData"), "AppData"),
            (Folder(Environment.SpecialFolder.LocalApplicationData), "AppData"),
            (Folder(Environment.SpecialFolder.ApplicationData), "AppData"),
            (Path.Combine(root, "$Recycle.Bin"), "the Recycle Bin's own folder"),
            (Path.Combine(root, "System Volume Information"), "a Windows system folder"),
            (Path.Combine(root, "Recovery"), "a Windows system folder"),
        };

        // Valet's own data folder is protected unless its location has been overridden.
        if (!Paths.Overridden)
            all.Add((Paths.DataDir, "Valet's own data"));

        foreach (var (path, name) in all)
        {
            // An unset ProgramW6432 gives null, and a special folder with no path gives an empty
            // string. Skipping them keeps a blank entry from ever counting as a protected tree.
            if (string.IsNullOrWhiteSpace(path)) continue;
            yield return (Paths.Norm(path), name);
        }
    }

    /// <summary>
    /// Why this path may not be watched, or null if it may. The first check is that the path is valid
    /// and absolute.
    /// </summary>
    public static string? WatchRefusal(string path)
    {
        string full;
        try { full = Paths.Norm(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
        {
            return "This is not a valid folder path.";
        }
        if (!Path.IsPathFullyQualified(full)) return "This is not a full folder path.";

        var common = Common(full, "watch");
        if (common is not null) return common;
        // The system drive's root is already refused by Common. This also refuses the root of any
        // other drive.
        if (full.Equals(Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
            return "Valet does not watch a whole drive. Choose a folder on it.";

        // A protected tree *inside* the folder being watched is refused as well.
        foreach (var (tree, name) in Trees())
            if (Paths.Inside(tree, full))
                return $"This folder contains {name}, which Valet does not watch.";
        // Common only refuses the profile itself and its siblings. This catches a watched folder
        // that holds the profile further down.
        if (Paths.Inside(Paths.Norm(Folder(Environment.SpecialFolder.UserProfile)), full))
            return "This folder contains a whole user profile.";
        return null;
    }

    /// <summary>Why this folder may not be a rule's destination, or null if it may.</summary>
    public static string? TargetRefusal(string folder)
    {
        string f;
        try { f = Paths.Norm(folder); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException)
        {
            return "The destination is not a valid path.";
        }
        if (!Path.IsPathFullyQualified(f)) return "The destination is not a full path.";
        // Unlike watching, a destination may contain a protected tree or be the root of a drive
        // other than the system drive.
        return Common(f, "put files into");
    }

    /// <summary>
    /// Why Valet may not act on this file, or null if it may: a file inside one of the protected trees
    /// is left alone, whatever the rule.
    /// </summary>
    public static string? SourceRefusal(string file)
    {
        // Only the protected trees are checked here, so a file elsewhere in the profile may still
        // be acted on.
        foreach (var (tree, name) in Trees())
            if (Paths.Inside(file, tree))
                return $"It is inside {name}.";
        return null;
    }

    /// <summary>
    /// Only the fixed start of a target template can be checked before a file arrives. A target
    /// with no fixed start is dropped, so it never counts as feeding a folder.
    /// </summary>
    static IEnumerable<string> Targets(Rule rule) => rule.Steps
        .Where(s => s.Kind is "move" or "copy" || (s.Kind == "extract" && (s.Target?.Length ?? 0) > 0))
        .Select(s => Template.StaticPrefix(s.Target!))
        .Where(p => p.Length > 0);

    /// <summary>Would a file this rule emits be detected again by this folder?</summary>
    static bool Feeds(Rule rule, Watched to) => Targets(rule).Any(to.CoversFolder);

    /// <summary>Why this rule must not be kept over this folder, or null if it may.</summary>
    public static string? RuleRefusal(Watched folder, Rule rule, IReadOnlyList<Watched> all)
    {
        if (rule.Conditions.Count == 0)
            return "Add at least one condition. A rule with none would apply to every file.";
        if (rule.Steps.Count == 0)
            return "Add at least one action.";

        foreach (var c in rule.Conditions)
        {
            if (c is { Kind: "name", Op: "regex" })
            {
                var problem = Matcher.RegexProblem(c.Text);
                if (problem is not null) return "The regular expression is not valid: " + problem;
            }
            // A condition with nothing typed in it is refused.
            if (c.Kind is "name" or "ext" or "words" && c.Text.Trim().Length == 0)
                return "One of the conditions has nothing typed in it.";
            if (c is { Kind: "source", Op: not "any" } && c.Text.Trim().Length == 0)
                return "Type the website for the download-source condition.";
        }

        foreach (var s in rule.Steps)
        {
            // This must pick the same steps as Targets. Otherwise a destination could be validated
            // here but missed by the loop checks, or the other way round.
            if (s.Kind is "move" or "copy" || (s.Kind == "extract" && (s.Target?.Length ?? 0) > 0))
            {
                var problem = Template.Problem(s.Target!, isFolder: true);
                if (problem is not null) return problem;

                // A destination such as D:\Sorted\{year} is judged by its fixed start, D:\Sorted.
                var statically = Template.StaticPrefix(s.Target!);
                var refusal = TargetRefusal(statically);
                if (refusal is not null) return refusal;
                // Only a destination that is fully static is worth a look at the disk.
                if (Template.IsStatic(s.Target!) && Fs.DriveProblem(statically) is null
                    && !Directory.Exists(statically) && File.Exists(statically))
                    return "The destination is a file, not a folder.";
            }

            if (s.Kind == "rename")
            {
                var problem = Template.Problem(s.Target!, isFolder: false);
                if (problem is not null) return problem;
            }

            if (s.Kind == "run" && s.Target.Trim().Length == 0)
                return "Choose the program to run.";
        }

        // Nothing can be done to a file after it has been sent to the Recycle Bin.
        if (rule.Steps.Take(rule.Steps.Count - 1).Any(s => s.Kind == "recycle"
            || (s.Kind == "extract" && s.BinAfter)))
            return "Sending the file to the Recycle Bin has to be the last action: nothing can be done to it afterwards.";

        // A duplicate check needs a folder to compare with: the one named in the condition, or the
        // destination of a move or copy.
        foreach (var c in rule.Conditions.Where(c => c.Kind == "duplicate"))
        {
            // Only a move or copy supplies the folder to compare with; an extract destination does
            // not.
            if (c.Text.Trim().Length > 0)
            {
                var problem = Template.Problem(c.Text, isFolder: true);
                if (problem is not null) return "The folder to compare with for duplicates: " + problem;
            }
            else if (!rule.Steps.Any(s => s.Kind is "move" or "copy"))
                return "\"Is a duplicate\" needs a folder to compare with: name one in the condition, "
                    + "or add a move or copy action.";
        }

        // A rule whose destination is covered by the folder it watches would pick up its own files again.
        if (Feeds(rule, folder))
            return folder.Subfolders
                ? "This would move files into the folder being watched (its subfolders are included), "
                    + "so Valet would pick them up again and again. Choose a destination outside it, "
                    + "or stop including subfolders."
                : "This would put files straight back into the folder being watched. Choose a different destination.";

        // The whole graph of the other rules: which watched folders can send files to which.
        var edges = new Dictionary<long, HashSet<long>>();
        void edge(long from, long to)
        {
            if (!edges.TryGetValue(from, out var s)) edges[from] = s = new();
            s.Add(to);
        }
        // Only this rule as it sits in this folder is left out. Its edges come from the rule being
        // checked, and every other rule's edges are drawn as they stand.
        foreach (var w in all)
            foreach (var r in w.Rules.Where(r => r.Id != rule.Id || w.Id != folder.Id))
                foreach (var other in all.Where(o => Feeds(r, o)))
                    edge(w.Id, other.Id);

        // Every other folder this one can send a file to, and asking again from each of them round the
        // loop until either the loop closes up or there is nothing left.
        foreach (var start in all.Where(o => Feeds(rule, o)).ToList())
        {
            // Each start gets a fresh visited set, so a folder already walked from one start is
            // walked again from the next.
            var visited = new HashSet<long>();
            var stack = new Stack<long>([start.Id]);
            while (stack.Count > 0)
            {
                var at = stack.Pop();
                // Reaching this folder closes a loop: this folder sends to start, and start leads
                // back here through the other rules.
                if (at == folder.Id)
                    return "This would send files to " + start.Path + ", and rules there send files back "
                        + "here: they would bounce between the two folders for ever.";
                // Marking folders as visited stops the walk from going round a loop between two
                // other folders for ever. Such a loop is not reported here.
                if (visited.Add(at) && edges.TryGetValue(at, out var onward))
                    foreach (var n in onward) stack.Push(n);
            }
        }
        return null;
    }
}
