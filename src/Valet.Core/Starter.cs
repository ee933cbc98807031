namespace Valet.Core;

/// <summary>
/// The rules most people want for a downloads folder, offered to start from. They arrive switched off and
/// asking first, so nothing is touched until somebody has read them and switched them on.
/// </summary>
public static class Starter
{
    /// <summary>Adds to <paramref name="folder"/> each starter rule it does not have yet, and says how many.</summary>
    public static int AddTo(Db db, Watched folder)
    {
        int added = 0;
        foreach (var r in Rules())
        {
            // A rule of the same name is taken to be the starter one, perhaps edited since: it stays as it is.
            if (folder.Rules.Any(x => x.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase))) continue;
            r.FolderId = folder.Id;
            db.SaveRule(r);
            folder.Rules.Add(r);
            added++;
        }
        return added;
    }

    static Rule[] Rules() =>
    [
        Make("Pictures to Pictures", [Kind("pictures")], Move(@"{Pictures}")),
        Make("Videos to Videos", [Kind("video")], Move(@"{Videos}")),
        Make("Music to Music", [Kind("music")], Move(@"{Music}")),
        Make("Documents by year", [Kind("documents")], Move(@"{Documents}\{year}")),
        Make("Bin installers after 30 days", [Kind("installers"), Older("downloaded", 30)], new Step { Kind = "recycle" }),
        // A download that has not been written to for a week has been given up on.
        Make("Bin partial downloads abandoned for 7 days", [Kind("partial"), Older("modified", 7)], new Step { Kind = "recycle" }),
        // Only the archives Valet can open, so a .rar or .7z is not met with a problem every time.
        Make("Extract archives", [new Condition { Kind = "ext", Text = "zip, tar, gz, tgz" }], new Step { Kind = "extract" }),
    ];

    static Rule Make(string name, List<Condition> when, Step then) =>
        new() { Name = name, Enabled = false, Auto = false, Conditions = when, Steps = [then] };

    static Condition Kind(string key) => new() { Kind = "kind", Text = key };

    static Condition Older(string basis, int days) =>
        new() { Kind = "age", Text = basis, Op = "older", Number = days, Unit = "days" };

    static Step Move(string to) => new() { Kind = "move", Target = to };
}
