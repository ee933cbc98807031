using Valet.Core;

namespace Valet.Tests;

/// <summary>
/// A store, a home and a watched Downloads folder of their own in a temporary folder, and an engine over them that
/// takes a file as settled at once. The tests that use one run one after another: the data folder, the home and the
/// clock's scale are the process's.
/// </summary>
public sealed class Bench : IDisposable
{
    /// <summary>
    /// Root holds the whole bench; Home and In sit under it, so removing Root in Dispose removes
    /// everything a test made.
    /// </summary>
    public readonly string Root, Home, In;
    public readonly Db Db;
    public readonly Engine Engine;
    public readonly long FolderId;

    public Bench(string folderName = "Downloads")
    {
        Root = Directory.CreateTempSubdirectory("valet-").FullName;
        // Set ahead of new Db() below. The variable is process-wide, which is why the tests that
        // share a Bench cannot run side by side.
        Environment.SetEnvironmentVariable("VALET_DATA_DIR", Path.Combine(Root, "data"));
        Places.HomeOverride = Home = Path.Combine(Root, "home");
        In = Path.Combine(Root, folderName);
        Directory.CreateDirectory(In);
        Db = new Db();
        FolderId = Db.AddFolder(In, false);
        Engine = new Engine(Db) { SettleMs = 0 };
    }

    /// <summary>
    /// A path under Root, outside the watched folder: Out("Sorted", "pdf") gives Root/Sorted/pdf.
    /// </summary>
    public string Out(params string[] parts) => Path.Combine([Root, .. parts]);

    public Watched Folder => Db.Folders().Single(f => f.Id == FolderId);

    /// <summary>Saves an automatic rule with one condition and these steps into the watched folder.</summary>
    public Rule Rule(string name, Condition c, params Step[] steps)
    {
        var r = new Rule { Name = name, FolderId = FolderId, Auto = true, Conditions = [c], Steps = [.. steps] };
        Db.SaveRule(r);
        return r;
    }

    public static Condition Cond(string kind, string text = "", string op = "", double number = 0, string unit = "") =>
        new() { Kind = kind, Text = text, Op = op, Number = number, Unit = unit };

    public static Step Do(string kind, string target = "", string clash = "number") => new() { Kind = kind, Target = target, Clash = clash };

    /// <summary>A file in the watched folder, last written an hour ago so that it counts as settled.</summary>
    public string File(string name, string text = "content", string? folder = null)
    {
        var path = Path.Combine(folder ?? In, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
        return path;
    }

    public void Step() => Engine.StepForTests();

    public List<LogEntry> Log(string kind = "") => Db.LogSearch(kind: kind);

    public void Dispose()
    {
        Engine.Dispose();
        Db.Dispose();
        // Tests speed the clock up to 1e9, and the scale outlives the test; left raised, it would
        // make every later test's files look old.
        Clock.Scale = 1;
        // A folder that cannot be removed, for example because a file in it is still open, is left
        // behind rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
