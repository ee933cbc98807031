/*
 * Tests that file things through a Bench and then work on the resulting log: undoing entries with
 * Undo, searching them with Db.LogSearch, and totalling them with Db.Week. Undo.Chain collects the
 * entries that follow from one entry, and Undo.Run reverses a set of entries and reports what it
 * could not undo.
 */
using Valet.Core;
using static Valet.Tests.Bench;

namespace Valet.Tests;

/// <summary>The log: what was done can be found again, counted, and undone.</summary>
[Collection("store")]
public sealed class LogTests
{
    [Fact]
    public void UndoPutsAMoveAndRenameChainBackLastFirst()
    {
        using var b = new Bench();
        b.Rule("File it", Cond("ext", "txt"), Do("move", b.Out("Notes")), Do("rename", "kept {name}"));
        var file = b.File("a.txt", "hello");

        b.Step();
        var moved = b.Log("move").Single();
        // The chain built from the move also contains the rename that came after it; Run reverses
        // the rename first and the move second, which gives the count of two.
        var report = Undo.Run(b.Db, Undo.Chain(b.Db, moved));

        Assert.Equal("2 actions undone.", report.Summary);
        Assert.Equal("hello", File.ReadAllText(file));
        Assert.False(File.Exists(b.Out("Notes", "kept a.txt")));
        Assert.All(b.Log(), e => Assert.Equal(LogEntry.Undone, e.State));
        // Put back, the file is not taken up again by the same rule.
        b.Step();
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void UndoRefusesAFileChangedSinceAndRestoresARecycledOne()
    {
        using var b = new Bench();
        using var bin = new Bin(b);
        b.Rule("Move text", Cond("ext", "txt"), Do("move", b.Out("Texts")));
        b.Rule("Bin logs", Cond("ext", "log"), Do("recycle"));
        var txt = b.File("a.txt");
        var log = b.File("b.log", "old log");
        b.Step();
        // Appending text changes the moved file, so undoing the move is expected to be refused.
        File.AppendAllText(b.Out("Texts", "a.txt"), " and more");

        // Undoing every entry at once lets the recycle entry be restored from the bin even though
        // the move is refused.
        var report = Undo.Run(b.Db, b.Log());

        var (entry, why) = Assert.Single(report.Left);
        Assert.Equal("move", entry.Kind);
        Assert.Equal("The file has been changed since Valet put it there.", why);
        Assert.False(File.Exists(txt));
        Assert.Equal("old log", File.ReadAllText(log));
        // Problem gives the reason an entry cannot be undone; once restored, the recycle entry
        // reports that it is already undone.
        Assert.Equal("It has already been undone.", Undo.Problem(b.Log("recycle").Single()));
    }

    [Fact]
    public void TheLogIsSearchedByTextActionAndRuleAndCountedByWeek()
    {
        using var b = new Bench();
        using var bin = new Bin(b);
        b.Rule("Move text", Cond("ext", "txt"), Do("move", b.Out("Texts")));
        b.Rule("Bin logs", Cond("ext", "log"), Do("recycle"));
        b.File("invoice.txt");
        b.File("other.txt");
        b.File("big.log", new string('x', 1000));
        b.Step();

        Assert.Equal("invoice.txt", Path.GetFileName(Assert.Single(b.Db.LogSearch("invoice")).Src));
        Assert.Equal("big.log", Path.GetFileName(Assert.Single(b.Db.LogSearch(kind: "recycle")).Src));
        Assert.Equal(2, b.Db.LogSearch(ruleName: "Move text").Count);
        Assert.Empty(b.Db.LogSearch(kind: "problem"));

        // The window runs from 24 hours ago to 1 ms after now, so every action from this test
        // falls inside it.
        var week = b.Db.Week(Fmt.NowMs - 86_400_000, Fmt.NowMs + 1);
        // The expected tuple is: 3 actions, 1000 bytes in total, "Move text" as the busiest rule,
        // used 2 times.
        Assert.Equal((3L, 1000L, "Move text", 2L), week);
    }
}
