/*
 * Tests that each set rules on a Bench, drop files into its watched folder, run a Step, and then
 * check the files on disk and the log entries that were written. Bin and the try/finally around
 * Executor.Launcher both swap a static hook for the length of one test and put the earlier value
 * back afterwards. Because those hooks and the data folder are shared, the class sits in the
 * "store" collection, so xUnit does not run it alongside the other classes in that collection.
 */
using System.IO.Compression;
using Valet.Core;
using static Valet.Tests.Bench;

namespace Valet.Tests;

/// <summary>Automatic filing: an arrival is judged by its folder's rules, and the actions are carried out and logged.</summary>
[Collection("store")]
public sealed class FilingTests
{
    [Fact]
    public void AnArrivalIsMovedWhereTheRuleSaysAndLogged()
    {
        using var b = new Bench();
        // The destination holds placeholders: for report.pdf, {ext} becomes "pdf" and {year}
        // becomes the current year, so the file should end up in Sorted/pdf/<year>/report.pdf.
        b.Rule("Documents by type", Cond("kind", "documents"), Do("move", b.Out("Sorted", "{ext}", "{year}")));
        var file = b.File("report.pdf");

        b.Step();

        var to = b.Out("Sorted", "pdf", DateTime.Now.Year.ToString(), "report.pdf");
        Assert.True(File.Exists(to));
        Assert.False(File.Exists(file));
        var e = Assert.Single(b.Log());
        // Comparing one tuple checks all five logged fields in a single assertion: kind, source,
        // destination, state and rule name.
        Assert.Equal(("move", file, to, LogEntry.Done, "Documents by type"), (e.Kind, e.Src, e.Dst, e.State, e.RuleName));
    }

    [Fact]
    public void CopyThenRenameWithACounterNumbersPastTakenNames()
    {
        using var b = new Bench();
        // Each IMG file is first copied under its own name into Backup, and then the original in
        // the watched folder is renamed.
        b.Rule("Scans", Cond("name", "IMG", "starts"), Do("copy", b.Out("Backup")), Do("rename", "Scan {counter}"));
        // This file does not start with IMG, so the rule never takes it up; it is there only to
        // hold the name "Scan 1.jpg".
        b.File("Scan 1.jpg");
        b.File("IMG_1.jpg", "one");
        b.File("IMG_2.jpg", "two");

        b.Step();

        Assert.Equal("one", File.ReadAllText(b.Out("Backup", "IMG_1.jpg")));
        // Because "Scan 1" is taken, the counter moves past it: IMG_1 becomes Scan 2 and IMG_2
        // becomes Scan 3.
        Assert.Equal("one", File.ReadAllText(Path.Combine(b.In, "Scan 2.jpg")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(b.In, "Scan 3.jpg")));
        Assert.False(File.Exists(Path.Combine(b.In, "IMG_1.jpg")));
    }

    [Fact]
    public void ARenameToATakenNameNumbersSkipsOrLeavesAnIdenticalFile()
    {
        using var b = new Bench();
        b.File("taken.txt", "same");
        // The third argument picks what happens when the new name is taken: "number", "skip" or
        // "identical".
        b.Rule("number", Cond("name", "n-", "starts"), Do("rename", "taken", "number"));
        b.Rule("skip", Cond("name", "s-", "starts"), Do("rename", "taken", "skip"));
        b.Rule("identical", Cond("name", "i-", "starts"), Do("rename", "taken", "identical"));
        b.File("n-1.txt", "other");
        b.File("s-1.txt", "other");
        b.File("i-1.txt", "same");

        b.Step();

        // With "number", n-1 is renamed to "taken (2).txt" and the existing taken.txt is left as
        // it was.
        Assert.Equal("other", File.ReadAllText(Path.Combine(b.In, "taken (2).txt")));
        Assert.True(File.Exists(Path.Combine(b.In, "s-1.txt")));
        // i-1 has the same content as taken.txt, so under "identical" it is left alone and nothing
        // is overwritten.
        Assert.True(File.Exists(Path.Combine(b.In, "i-1.txt")));
        Assert.Equal("same", File.ReadAllText(Path.Combine(b.In, "taken.txt")));
        // Of the three rules, only the "number" one produced a rename.
        Assert.Single(b.Log("rename"));
    }

    [Fact]
    public void AnArchiveIsExtractedAndThenRecycled()
    {
        using var b = new Bench();
        using var bin = new Bin(b);
        var zip = Path.Combine(b.In, "photos.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("a.txt").Open())) w.Write("aaa");
            using (var w = new StreamWriter(z.CreateEntry("sub/b.txt").Open())) w.Write("bb");
        }
        File.SetLastWriteTimeUtc(zip, DateTime.UtcNow.AddHours(-1));
        var step = Do("extract");
        // BinAfter sends the archive to the bin once it has been extracted, and that shows up as a
        // separate "recycle" entry.
        step.BinAfter = true;
        b.Rule("Unpack", Cond("kind", "archives"), step);

        b.Step();

        // The archive is unpacked into a folder named after it without the extension, and its
        // sub-folders are kept.
        Assert.Equal("bb", File.ReadAllText(Path.Combine(b.In, "photos", "sub", "b.txt")));
        Assert.False(File.Exists(zip));
        // The note counts both entries and their sizes: "aaa" is 3 bytes and "bb" is 2, which
        // gives 5 B.
        Assert.Equal("2 files, 5 B", Assert.Single(b.Log("extract")).Note);
        // BinItem is the path that the Bin replacement returned, so the item must exist inside the
        // test's bin folder.
        Assert.True(File.Exists(Assert.Single(b.Log("recycle")).BinItem));
    }

    [Fact]
    public void NotifyRunOpenAndRevealAreDoneAndLoggedAsInformation()
    {
        using var b = new Bench();
        var marker = b.Out("ran.txt");
        var tool = b.Out("tool.sh");
        File.WriteAllText(tool, $"#!/bin/sh\necho \"$1\" > \"{marker}\"\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var opened = new List<string>();
        var toasts = new List<(string, string)>();
        b.Engine.Exec.Toast += (rule, text) => toasts.Add((rule, text));
        var launcher = Executor.Launcher;
        // With opened.Add as the launcher, "open" and "reveal" record the path they would launch
        // instead of starting anything.
        Executor.Launcher = opened.Add;
        try
        {
            b.Rule("Tell me", Cond("ext", "txt"), Do("toast", "{name} arrived"), Do("run", tool), Do("open"), Do("reveal"));
            var file = b.File("note.txt");

            b.Step();

            Assert.Equal([("Tell me", "note arrived")], toasts);
            // "open" hands over the file itself, and "reveal" hands over the folder that contains
            // it.
            Assert.Equal([file, b.In], opened);
            // The script may finish after Step returns, so the test polls for the marker for up to
            // 100 × 50 ms, which is 5 seconds.
            for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(50);
            Assert.Equal(file, File.ReadAllText(marker).Trim());
            Assert.All(b.Log(), e => Assert.Equal(LogEntry.Info, e.State));
            // Each of the four steps writes exactly one entry.
            Assert.Equal(4, b.Log().Count);
        }
        finally { Executor.Launcher = launcher; }
    }

    [Fact]
    public void AProgramThatIsNotThereIsAProblemLoggedOnce()
    {
        using var b = new Bench();
        b.Rule("Run it", Cond("ext", "txt"), Do("run", b.Out("missing.exe")));
        b.File("note.txt");

        b.Step();
        // The second Step must not log the same missing program a second time.
        b.Step();

        var e = Assert.Single(b.Log());
        Assert.Equal(("problem", LogEntry.Problem), (e.Kind, e.State));
        Assert.Contains("is not there", e.Note);
    }

    [Fact]
    public void AMoveIntoAnUnreachableFolderLeavesTheFileWithAPlainReason()
    {
        using var b = new Bench();
        // A file where the destination folder should be: the folder cannot be made.
        File.WriteAllText(b.Out("Blocked"), "");
        b.Rule("Away", Cond("ext", "txt"), Do("move", b.Out("Blocked", "inner")));
        var file = b.File("note.txt");

        b.Step();

        // The move fails, so the file is left where it was and a single Problem entry is written.
        Assert.True(File.Exists(file));
        Assert.Equal(LogEntry.Problem, Assert.Single(b.Log()).State);
    }
}

/// <summary>A folder that stands in for the Recycle Bin while a test runs.</summary>
public sealed class Bin : IDisposable
{
    /// <summary>
    /// The current hook is captured when the Bin is built, so that Dispose can restore it.
    /// </summary>
    readonly Func<string, string> _was = Recycler.Bin;

    public Bin(Bench b)
    {
        var bin = b.Out("bin");
        Directory.CreateDirectory(bin);
        Recycler.Bin = path =>
        {
            // Each item gets the name "$R", then six hex characters from a new Guid, then the
            // original extension.
            var item = Path.Combine(bin, "$R" + Guid.NewGuid().ToString("N")[..6] + Path.GetExtension(path));
            // Folders are moved into the bin as well as files.
            if (Directory.Exists(path)) Directory.Move(path, item);
            else File.Move(path, item);
            return item;
        };
    }

    public void Dispose() => Recycler.Bin = _was;
}
