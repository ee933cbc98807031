namespace Valet.Core;

/// <summary>One rule, the trace it left, and a note about it.</summary>
public sealed record RuleNote(Rule Rule, Trace Trace, string Note);
