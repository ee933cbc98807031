using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valet.Core;

/// <summary>One thing a rule asks of a finished file.</summary>
public sealed class Condition
{
    public bool Not { get; set; }
    public string Kind { get; set; } = "kind";
    public string Op { get; set; } = "";
    public string Text { get; set; } = "";
    public double Number { get; set; }
    public string Unit { get; set; } = "";
    /// <summary>
    /// A shallow copy is enough here, because every property is a bool, a double or a string.
    /// </summary>
    public Condition Clone() => (Condition)MemberwiseClone();
}

/// <summary>One instruction a rule runs, and where it goes.</summary>
public sealed class Step
{
    public string Kind { get; set; } = "move";
    public string Target { get; set; } = "";
    public string Clash { get; set; } = "number";
    public bool BinAfter { get; set; }
    public Step Clone() => (Step)MemberwiseClone();
}

/// <summary>A rule, as it is written down, and as a copy of it.</summary>
public sealed class Rule
{
    /// <summary>
    /// Id and FolderId are left out of the JSON, so a rule read back from a rules file has 0 for
    /// both until they are set again.
    /// </summary>
    [JsonIgnore] public long Id { get; set; }
    [JsonIgnore] public long FolderId { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Auto { get; set; }
    public bool Continue { get; set; }
    public long DelaySeconds { get; set; }
    public bool Any { get; set; }
    public List<Condition> Conditions { get; set; } = [];
    public List<Step> Steps { get; set; } = [];

    /// <summary>
    /// Conditions and steps are cloned one by one, so editing the copy's lists or items never
    /// changes the original rule.
    /// </summary>
    public Rule Clone() => new()
    {
        Id = Id, FolderId = FolderId, Name = Name, Enabled = Enabled, Auto = Auto, Continue = Continue,
        DelaySeconds = DelaySeconds, Any = Any,
        Conditions = Conditions.Select(c => c.Clone()).ToList(),
        Steps = Steps.Select(s => s.Clone()).ToList(),
    };

    /// <summary>
    /// Whether the rule is for files that are still being downloaded: all its conditions must hold, and
    /// one of them asks, without "not", for the partial kind.
    /// </summary>
    [JsonIgnore]
    public bool ForPartials => !Any
        && Conditions.Any(c => c is { Kind: "kind", Not: false, Text: "partial" });
}

/// <summary>A watched folder and its rules. Serialised whole, so a rules file is one.</summary>
public sealed class Watched
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Subfolders { get; set; }
    public List<Rule> Rules { get; set; } = [];

    public bool Covers(string file)
    {
        // GetDirectoryName gives null for a root such as "C:\", and no folder covers that.
        string? dir = System.IO.Path.GetDirectoryName(file);
        if (dir == null) return false;
        // Without Subfolders, trailing backslashes are dropped and case is ignored, so "C:\Down\"
        // and "c:\down" name the same folder.
        return Subfolders ? Paths.Inside(dir, Path) : dir.TrimEnd('\\').Equals(Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether every file in <paramref name="folder"/> could be one of mine. Without Subfolders only
    /// the watched folder itself is mine.
    /// </summary>
    public bool CoversFolder(string folder) => Subfolders ? Paths.Inside(folder, Path) : folder.TrimEnd('\\').Equals(Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The handful of switches the app has.</summary>
public sealed class Settings
{
    public long PausedUntil { get; set; }
    public string Theme { get; set; } = "system";
    public int RunawayLimit { get; set; } = 200;
    public int SweepMinutes { get; set; } = 10;    // how often to look again for missed files
    public bool FirstRunDone { get; set; }
    public bool WeeklyToast { get; set; } = true;
    public bool Toasts { get; set; } = true;
    public string LastWeekly { get; set; } = "";
}

/// <summary>One thing that was written down about a file: when, what, from where and to where.</summary>
public sealed class LogEntry
{
    public long Id;
    public long Ts;
    public long Run;
    public long FolderId;
    public long RuleId;
    public string RuleName = "";
    public string Kind = "";
    public string Src = "";
    public string Dst = "";
    public string BinItem = "";
    public long Size;
    public long Mtime;
    /// <summary>
    /// These are the values State takes.
    /// </summary>
    public const int Done = 0, Undone = 1, Problem = 2, Info = 3;
    public int State;
    public string Note = "";
    /// <summary>
    /// An entry can only be undone if it is Done and is one of these five kinds. Problem and Info
    /// entries never can.
    /// </summary>
    public bool Undoable => State == Done && Kind is "move" or "copy" or "rename" or "recycle" or "extract";
}

/// <summary>A question waiting for somebody to answer it.</summary>
public sealed class Pending
{
    public long Id, Ts, FolderId, RuleId, Size, Mtime;
    public string Kind = "ask";
    public string Path = "";
    public string Summary = "";
    public string RuleName = "";
}

/// <summary>
/// A step as it is planned: what it does, where from, where to, how a clash is handled, and the plain
/// line that says so.
/// </summary>
public sealed class PlannedStep
{
    public string Kind { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    /// <summary>How a clash is handled, with the same meanings a rule's own step uses.</summary>
    public string Clash { get; set; } = "number";
    public string Text { get; set; } = "";
    /// <summary>What a step adds over the plain line.</summary>
    public string Note { get; set; } = "";
    public bool Skip { get; set; }
}
