using System;
using System.Collections.Generic;
using System.Linq;

namespace Valet.Core;

/// <summary>
/// One thing in the plan: either to do, waiting for its time, wants a person, or nothing at all.
/// </summary>
public sealed partial class PlanItem
{
    /// <summary>
    /// Verdicts are plain ints, so anything that reads them compares against these constants.
    /// </summary>
    public const int Act = 0, Wait = 1, Problem = 2, Nothing = 3;

    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long Mtime { get; set; }
    public long FolderId { get; set; }

    public long RuleId { get; set; }
    public string RuleName { get; set; } = "";
    public bool Auto { get; set; }
    /// <summary>
    /// A new item is Nothing until it is planned, so Summary shows its Reason, which starts out
    /// empty.
    /// </summary>
    public int Verdict { get; set; } = Nothing;
    public string Reason { get; set; } = "";

    /// <summary>The steps to take, when Verdict is <see cref="Act"/>.</summary>
    public List<PlannedStep> Steps { get; set; } = new();

    /// <summary>When the file is due, when Verdict is <see cref="Wait"/>.</summary>
    public DateTime DueUtc { get; set; }

    /// <summary>One line of what is about to happen, for the list and for the log.</summary>
    public string Summary => Verdict == Act
        ? string.Join("; then ", Steps.Select(Describe.Planned))
        : Reason;
}
