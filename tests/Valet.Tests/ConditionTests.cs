/*
 * Each test builds a Bench, saves a rule, writes real files into the watched folder and runs one
 * engine step, then checks on the disk or in the log which files the rule acted on. Files are
 * back-dated an hour so they count as settled. Clock.Scale is raised where a condition needs time
 * to pass, and disposing the Bench sets it back.
 */
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Valet.Core;
using static Valet.Tests.Bench;

namespace Valet.Tests;

/// <summary>The conditions a rule asks of a file, each read from a real file on the disk.</summary>
[Collection("store")]
public sealed class ConditionTests
{
    [Fact]
    public void WordsAreFoundInAPdfAndAPlainTextFile()
    {
        using var b = new Bench();
        b.Rule("Invoices", Cond("words", "invoice", "any"), Do("move", b.Out("Invoices")));
        var pdf = new PdfDocumentBuilder();
        // The PDF says "Invoice" and the mail says "INVOICE", while the condition asks for
        // "invoice", so both matches depend on the search ignoring case.
        pdf.AddPage(PageSize.A4).AddText("Your Invoice number 42", 12, new PdfPoint(25, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(Path.Combine(b.In, "bill.pdf"), pdf.Build());
        // Written directly rather than through Bench.File, so it is back-dated here to count as
        // settled.
        File.SetLastWriteTimeUtc(Path.Combine(b.In, "bill.pdf"), DateTime.UtcNow.AddHours(-1));
        var mail = b.File("mail.txt", "Please pay the INVOICE.");
        b.File("other.txt", "Nothing to see.");

        // Another program holding the mail open for a moment does not leave it unreadable for good.
        using (new FileStream(mail, FileMode.Open, FileAccess.Read, FileShare.None)) b.Step();
        // The step left the locked file where it was, and the next step moves it.
        Assert.True(File.Exists(mail));
        b.Step();

        // Order() sorts the names so the check does not depend on the order GetFiles returns them
        // in.
        Assert.Equal(["bill.pdf", "mail.txt"], Directory.GetFiles(b.Out("Invoices")).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(b.In, "other.txt")));
    }

    [Fact]
    public void APicturesSizeAndDateTakenAreReadFromItsMetadata()
    {
        using var b = new Bench();
        var r = b.Rule("Big photos", Cond("picture", op: "wider", number: 600), Do("rename", "{taken:yyyy-MM} photo"));
        // The second condition is added after the first save, so the rule is saved again. Both
        // conditions must hold, and small.jpg, only 320 wide, fails the first.
        r.Conditions.Add(Cond("picture", op: "takenolder", number: 365));
        b.Db.SaveRule(r);
        File.WriteAllBytes(Path.Combine(b.In, "big.jpg"), Jpeg(640, 480, "2020:05:17 10:30:00"));
        File.WriteAllBytes(Path.Combine(b.In, "small.jpg"), Jpeg(320, 240, "2020:05:17 10:30:00"));
        foreach (var f in Directory.GetFiles(b.In)) File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-1));

        b.Step();

        Assert.True(File.Exists(Path.Combine(b.In, "2020-05 photo.jpg")));
        Assert.True(File.Exists(Path.Combine(b.In, "small.jpg")));
    }

    [Fact]
    public void TheDownloadSourceIsReadFromTheZoneIdentifier()
    {
        using var b = new Bench();
        b.Rule("Bank", Cond("source", "mybank.com"), Do("move", b.Out("{site}")));
        var file = b.File("statement.pdf");
        File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://www.mybank.com/get/statement.pdf\r\n");
        var other = b.File("elsewhere.pdf");
        File.WriteAllText(other + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://example.org/x.pdf\r\n");

        b.Step();

        Assert.True(File.Exists(b.Out("mybank.com", "statement.pdf")));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void ADuplicateOfAFileAlreadyInTheFolderIsFound()
    {
        using var b = new Bench();
        using var bin = new Bin(b);
        // The kept copy sits outside the watched folder, in the folder the condition names. "copy
        // of a.txt" has the same content and is recycled, while b.txt differs and stays.
        b.File("a.txt", "same", b.Out("Kept"));
        b.Rule("Duplicates", Cond("duplicate", b.Out("Kept")), Do("recycle"));
        var dup = b.File("copy of a.txt", "same");
        var fresh = b.File("b.txt", "different");

        b.Step();

        Assert.False(File.Exists(dup));
        Assert.True(File.Exists(fresh));
    }

    [Fact]
    public void AgeIsMeasuredOnValetsClock()
    {
        using var b = new Bench();
        b.Rule("Old", Cond("age", "downloaded", "older", 30, "days"), Do("move", b.Out("Old")));
        var file = b.File("a.txt");

        b.Step();
        Assert.True(File.Exists(file));

        // The same file, unchanged, passes 30 days once the scale is this high.
        Clock.Scale = 1e9;
        b.Step();
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void APartialDownloadIsTouchedOnlyByARuleMadeForPartialDownloads()
    {
        using var b = new Bench();
        using var bin = new Bin(b);
        // Both rules match the .crdownload file, but only the second may act on it, and only after
        // a day.
        b.Rule("By extension", Cond("ext", "crdownload"), Do("recycle"));
        b.Rule("Abandoned downloads", Cond("kind", "partial"), Do("recycle"));
        var file = b.File("movie.mp4.crdownload");

        b.Step();
        Assert.True(File.Exists(file));

        // A rule for partial downloads waits at least a day since the file was last written.
        Clock.Scale = 1e9;
        b.Step();
        // The log has exactly one entry, from the partial-download rule.
        Assert.Equal("Abandoned downloads", Assert.Single(b.Log()).RuleName);
    }

    [Fact]
    public void ARegularExpressionsGroupsFillTheNewName()
    {
        using var b = new Bench();
        // Group 1 captures 123 for {match:1}, and the .pdf extension is kept.
        b.Rule("Invoices", Cond("name", @"^inv-(\d+)", "regex"), Do("rename", "Invoice {match:1}"));
        b.File("inv-123.pdf");

        b.Step();

        Assert.True(File.Exists(Path.Combine(b.In, "Invoice 123.pdf")));
    }

    [Fact]
    public void AFileStillBeingWrittenOrWithAPartialDownloadBesideItIsNotTouched()
    {
        using var b = new Bench();
        // With a minute to settle, writing.txt, which is not back-dated, is still too fresh. The
        // back-dated x.zip is held back only by the partial-download file beside it.
        b.Engine.SettleMs = 60_000;
        b.Rule("Move", Cond("ext", "zip,txt"), Do("move", b.Out("Away")));
        File.WriteAllText(Path.Combine(b.In, "writing.txt"), "still coming");
        var zip = b.File("x.zip");
        b.File("x.zip.crdownload");

        b.Step();
        var survey = b.Engine.Survey(b.Folder).ToDictionary(r => r.Facts.Name, r => r.Verdict);

        Assert.False(Directory.Exists(b.Out("Away")));
        Assert.Equal("It was written to a moment ago and may still be arriving.", survey["writing.txt"]);
        Assert.Equal("Its download is still in progress (there is a partial-download file beside it).", survey["x.zip"]);
        Assert.True(File.Exists(zip));
    }

    /// <summary>A JPEG with only its frame header and an Exif date taken: all a reader of metadata needs.</summary>
    static byte[] Jpeg(int width, int height, string taken)
    {
        var tiff = new List<byte> { (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8 };
        void U16(int v) { tiff.Add((byte)(v >> 8)); tiff.Add((byte)v); }
        void U32(int v) { U16(v >> 16); U16(v & 0xFFFF); }
        U16(1); U16(0x8769); U16(4); U32(1); U32(26); U32(0);          // IFD0: where the Exif IFD is
        U16(1); U16(0x9003); U16(2); U32(20); U32(44); U32(0);         // Exif IFD: DateTimeOriginal
        tiff.AddRange(Encoding.ASCII.GetBytes(taken + "\0"));
        var app1 = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).ToArray();
        var jpeg = new List<byte> { 0xFF, 0xD8, 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2) };
        jpeg.AddRange(app1);
        // Height is written before width, each high byte first, so a width of 640 is written as 2
        // then 128.
        jpeg.AddRange([0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0]);
        jpeg.AddRange([0xFF, 0xD9]);
        return jpeg.ToArray();
    }
}
