using System;
using System.Collections.Generic;

namespace Valet.Core;

/// <summary>
/// How a file got the answer it got for one condition: the condition, the answer, and why, in words
/// somebody can read.
/// </summary>
public sealed record CondResult(Condition Condition, bool? Ok, string Why);

/// <summary>An itemized decision: whether the rule applied, and for each condition what and why.</summary>
public sealed class Trace
{
    /// <summary>Whether the rule applies.</summary>
    public bool Matched;
    /// <summary>
    /// One entry per condition. Ok is nullable, so a reader must handle an answer that is neither
    /// yes nor no.
    /// </summary>
    public List<CondResult> Results = new();
    /// <summary>The file's captured groups.</summary>
    public string[] Groups = Array.Empty<string>();
}
