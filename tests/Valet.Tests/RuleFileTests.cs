/*
 * Tests for rule files and starter rules, each run against a Db in its own temporary data folder.
 * One test writes two rules to a .valetrules file and imports them into a separate Db; the other
 * adds the starter set twice to the same watched folder.
 */
using Valet.Core;

namespace Valet.Tests;

// The store's data folder comes from the environment, which every class in "store" sets for itself.
[Collection("store")]
public class RuleFileTests
{
    readonly string _dir = Directory.CreateTempSubdirectory("valet-").FullName;

    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh temporary folder and
    /// sets the variable to point at it.
    /// </summary>
    public RuleFileTests() => Environment.SetEnvironmentVariable("VALET_DATA_DIR", _dir);

    [Fact]
    public void ImportedRulesAskFirstInAFolderLeftOff()
    {
        var watched = Directory.CreateDirectory(Path.Combine(_dir, "Downloads")).FullName;
        var file = Path.Combine(_dir, "mine.valetrules");
        using (var from = new Db(Path.Combine(_dir, "from.db")))
        {
            long id = from.AddFolder(watched, false);
            from.SaveRule(new Rule
            {
                FolderId = id, Name = "Bin installers", Auto = true,
                Conditions = [new Condition { Kind = "kind", Text = "installers" }], Steps = [new Step { Kind = "recycle" }],
            });
            // Nothing can follow the Recycle Bin, so this one is refused.
            from.SaveRule(new Rule
            {
                FolderId = id, Name = "Bin, then tell me",
                Conditions = [new Condition { Kind = "kind", Text = "partial" }],
                Steps = [new Step { Kind = "recycle" }, new Step { Kind = "toast" }],
            });
            // Export writes both rules, so it returns 2; the invalid rule is turned away only at
            // import.
            Assert.Equal(2, RuleFile.Export(from.Folders(), file));
        }

        using var into = new Db(Path.Combine(_dir, "into.db"));
        var result = RuleFile.Import(into, file, 0L);

        var folder = Assert.Single(into.Folders());
        Assert.Equal(watched, folder.Path);
        // Both the imported folder and its rule come in switched off, so nothing happens on its
        // own until the user turns them on.
        Assert.False(folder.Enabled);
        var rule = Assert.Single(folder.Rules);
        Assert.Equal("Bin installers", rule.Name);
        Assert.False(rule.Auto);
        // The refusal message names the rule that was refused.
        Assert.Contains("Bin, then tell me", Assert.Single(result.Refused));
    }

    [Fact]
    public void StarterRulesAreAddedOnce()
    {
        using var db = new Db(Path.Combine(_dir, "valet.db"));
        db.AddFolder(Directory.CreateDirectory(Path.Combine(_dir, "Downloads")).FullName, false);

        Assert.Equal(7, Starter.AddTo(db, db.Folders()[0]));
        // A second call finds the starter rules already in place and adds none.
        Assert.Equal(0, Starter.AddTo(db, db.Folders()[0]));

        var rules = db.Folders()[0].Rules;
        Assert.Equal(7, rules.Count);
        // Every starter rule is added both disabled and not automatic.
        Assert.All(rules, r => Assert.False(r.Enabled || r.Auto));
        // Only a rule made for partial downloads may touch one.
        Assert.Single(rules, r => r.ForPartials);
    }
}
