/*
 * Gathers what is known about one file (its facts, a skip reason, rule notes and plan items) and
 * folds it into one Verdict line.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valet.Core;

/// <summary>Everything the program would say about one file.</summary>
public sealed class FileReport
{
    public required Facts Facts;
    public string? Skip;
    public List<RuleNote> Rules = new();
    public List<PlanItem> Items = new();

    public bool Review;

    public string Verdict
    {
        get
        {
            // A skip reason wins over any items; acting items read "rule name: summary", all
            // others give their reason.
            if (Skip != null) return Skip;
            if (Items.Count == 0) return "No rule matches it.";
            return string.Join("  ·  ", Items.Select(i => i.Verdict == PlanItem.Act ? i.RuleName + ": " + i.Summary : i.Reason));
        }
    }
}
