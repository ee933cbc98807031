using System.Text.Json;

namespace Valet.Core;

/// <summary>
/// Rules kept in a file of their own: the watched folders with their rules, written whole, so they can be
/// taken to another machine or brought back after a folder was removed.
/// </summary>
public static class RuleFile
{
    /// <summary>What an import did, in one sentence, and one line for each thing it left out and why.</summary>
    public sealed record Result(string Summary, List<string> Refused);

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Writes every folder with its rules to <paramref name="path"/>, and says how many rules that was.</summary>
    public static int Export(IReadOnlyList<Watched> folders, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(folders, Indented));
        return folders.Sum(f => f.Rules.Count);
    }

    /// <summary>
    /// Adds the rules in <paramref name="path"/> to the store: into <paramref name="folderId"/>, or with 0 into
    /// each folder as the file names it. Nothing imported acts on its own: every rule asks first, and a folder
    /// that is not watched yet stays off until it is switched on.
    /// </summary>
    public static Result Import(Db db, string path, long folderId)
    {
        List<Watched>? file;
        try { file = JsonSerializer.Deserialize<List<Watched>>(File.ReadAllText(path)); }
        catch (JsonException) { file = null; }
        if (file is null) return new("Nothing was imported: that file is not a Valet rules file.", []);

        var all = db.Folders();
        var refused = new List<string>();
        int rules = 0, folders = 0;
        foreach (var w in file)
        {
            var into = folderId != 0
                ? all.First(f => f.Id == folderId)
                : all.FirstOrDefault(f => f.Path.Equals(w.Path, StringComparison.OrdinalIgnoreCase));
            if (into is null)
            {
                if (Guard.WatchRefusal(w.Path) is { } no) { refused.Add($"{w.Path} and its rules: {no}"); continue; }
                // A folder is added switched on, so it is switched off straight after.
                into = new Watched { Path = w.Path, Subfolders = w.Subfolders, Enabled = false };
                into.Id = db.AddFolder(into.Path, into.Subfolders);
                db.UpdateFolder(into);
                all.Add(into);
                folders++;
            }
            foreach (var r in w.Rules)
            {
                r.FolderId = into.Id;
                r.Auto = false;
                // Checked against the folders with every rule saved so far, so two imported rules that would
                // send files round between two folders are caught as well.
                if (Guard.RuleRefusal(into, r, all) is { } why) { refused.Add($"“{r.Name}” in {into.Path}: {why}"); continue; }
                db.SaveRule(r);
                into.Rules.Add(r);
                rules++;
            }
        }

        string added = folders switch
        {
            0 => "",
            1 => ", with a new folder that is not watched until you switch it on",
            _ => $", with {folders} new folders that are not watched until you switch them on",
        };
        return new(Fmt.Count(rules, "rule", "rules") + " imported, each asking first before it acts" + added
            + (refused.Count > 0 ? "; left out:" : "."), refused);
    }
}
