/*
 * Tests what Valet holds back for the user rather than doing at once: ask-first rules, the limit
 * on how many files one rule may act on, previews, pause, and the lock set through Engine.Allowed.
 * Most tests drive single steps through Bench. The lock test starts the engine and polls with Wait
 * until its passes reach the state being checked.
 */
using Valet.Core;
using static Valet.Tests.Bench;

namespace Valet.Tests;

/// <summary>What waits for the user: ask-first rules, the runaway guard, the preview, pause, and the lock.</summary>
[Collection("store")]
public sealed class DecisionTests
{
    [Fact]
    public void AskFirstWaitsThenApplyActsAndSkipIsRemembered()
    {
        using var b = new Bench();
        var r = b.Rule("Ask", Cond("ext", "txt"), Do("move", b.Out("Kept")));
        // Auto is switched off after Bench.Rule has saved the rule, so it is saved again. After
        // that, a match is asked about instead of acted on.
        r.Auto = false;
        b.Db.SaveRule(r);
        var asked = new List<Pending>();
        b.Engine.Asked += p => asked.AddRange(p);
        var yes = b.File("yes.txt");
        var no = b.File("no.txt");

        b.Step();

        Assert.True(File.Exists(yes) && File.Exists(no));
        Assert.Equal(2, asked.Count);
        Assert.Equal(2, b.Db.PendingCount());
        // Answered with what Engine.Asked handed on, as the notification's Apply and Skip do.
        b.Engine.ApplyPending(asked.Where(p => p.Path == yes));
        b.Engine.SkipPending(asked.Where(p => p.Path == no));
        // No new question is asked on this step: asked stays at two and nothing is left pending.
        b.Step();

        Assert.True(File.Exists(b.Out("Kept", "yes.txt")));
        Assert.True(File.Exists(no));
        Assert.Equal(0, b.Db.PendingCount());
        Assert.Equal(2, asked.Count);
    }

    [Fact]
    public void TheRunawayGuardHoldsARuleAboutToActOnMoreFilesThanTheLimit()
    {
        using var b = new Bench();
        var s = b.Db.LoadSettings();
        // With a limit of 2, the rule matches three files and is held whole. No file moves,
        // nothing is logged, and all three wait as runaway items.
        s.RunawayLimit = 2;
        b.Db.SaveSettings(s);
        b.Rule("Everything", Cond("ext", "txt"), Do("move", b.Out("Away")));
        for (var i = 0; i < 3; i++) b.File($"f{i}.txt");

        b.Step();

        Assert.Equal(3, Directory.GetFiles(b.In).Length);
        Assert.Empty(b.Log());
        Assert.All(b.Db.PendingAll(), p => Assert.Equal("runaway", p.Kind));
        Assert.Equal(3, b.Db.PendingCount());
    }

    [Fact]
    public void PreviewChangesNothingAndRunDoesWhatItListed()
    {
        using var b = new Bench();
        b.Rule("Move text", Cond("ext", "txt"), Do("move", b.Out("Texts")));
        var txt = b.File("a.txt");
        var pdf = b.File("b.pdf");
        // The draft is never saved. In the drafted survey only the draft applies, so a.txt matches
        // nothing there.
        var draft = new Rule { Name = "Draft", Conditions = [Cond("ext", "pdf")], Steps = [Do("recycle")] };

        var survey = b.Engine.Survey(b.Folder);
        var drafted = b.Engine.SurveyDraft(b.Folder, draft);

        Assert.True(File.Exists(txt) && File.Exists(pdf));
        Assert.Equal(["Move text: move to " + b.Out("Texts", "a.txt"), "No rule matches it."], survey.Select(r => r.Verdict));
        Assert.Equal(["No rule matches it.", "Draft: send to the Recycle Bin"], drafted.Select(r => r.Verdict));
        Assert.Empty(b.Log());

        // Run acts on the items the survey listed: one file moved, the PDF left in place.
        var report = b.Engine.Run(survey.SelectMany(r => r.Items));

        Assert.Equal(1, report.Acted);
        Assert.True(File.Exists(b.Out("Texts", "a.txt")));
        Assert.True(File.Exists(pdf));
    }

    [Fact]
    public void PausedActsOnNothingUntilResumed()
    {
        using var b = new Bench();
        b.Rule("Move text", Cond("ext", "txt"), Do("move", b.Out("Texts")));
        var file = b.File("a.txt");

        b.Engine.Pause(DateTime.UtcNow.AddHours(1));
        b.Step();
        Assert.True(b.Engine.Paused);
        Assert.True(File.Exists(file));

        b.Engine.Resume();
        b.Step();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void LockedActsOnNothingAndWhatArrivedMeanwhileIsHeldForReview()
    {
        // Valet keeps Windows paths: the store finds a folder's files by "folder\". A watched folder whose name ends
        // in a backslash gives its files that prefix on Linux too.
        using var b = new Bench("Downloads\\");
        b.Rule("Move text", Cond("ext", "txt"), Do("move", b.Out("Texts")));
        var allowed = false;
        b.Engine.Allowed = () => allowed;
        var file = b.File("a.txt");

        b.Step();
        b.Engine.Start();
        // While Allowed returns false, the started engine stores a nonzero lockedFrom and leaves
        // the file alone.
        Wait(() => b.Db.GetNumber("lockedFrom") != 0);
        Assert.True(File.Exists(file));

        allowed = true;
        b.Engine.Wake();
        Wait(() => !b.Engine.Locked && b.Engine.Passes > 0);

        // Once unlocked, the file that arrived during the lock is not moved. It is held for review
        // as one item the engine would act on.
        Assert.True(File.Exists(file));
        Assert.Empty(b.Log());
        var held = Assert.Single(b.Engine.SurveyReview());
        Assert.True(held.Review);
        Assert.Equal(PlanItem.Act, Assert.Single(held.Items).Verdict);
        b.Engine.DismissReview();
        Assert.Equal(0, b.Db.ReviewCount());
    }

    static void Wait(Func<bool> done)
    {
        // Checks every 25 ms for up to 200 tries, about five seconds, then asserts once more so
        // that a timeout fails the test.
        for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(25);
        Assert.True(done());
    }
}
