/*
 * Turns rules and their parts into plain English sentences for display and logs. Condition
 * switches on a condition's Kind and then its Op, Step and Planned do the same for a step before
 * and after planning, and Rule joins Condition and Step phrases into one sentence, adding a delay
 * written by Fmt.Span. Action gives the short past-tense label for a step kind that has run.
 * Whatever the code does not recognise is echoed back as its raw kind string rather than dropped.
 */
using System.Globalization;
using System.IO;
using System.Linq;

namespace Valet.Core;

/// <summary>
/// Conditions and actions said in ordinary words.
/// </summary>
/// <remarks>
/// "age > 30" is not how a person describes a rule, and a screen that speaks it makes them
/// translate. This says it the same way everywhere: "bigger than 1 GB", not
/// "size > 1073741824".
/// </remarks>
public static class Describe
{
    // ---------- conditions and actions, as one sentence each ----------

    static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Wraps text the person typed in curly quotes, so it reads apart from the words around it.
    /// </summary>
    static string Q(string s) => "“" + s + "”";

    /// <summary>
    /// Any Op that is not named falls to the default wording: a name Op other than starts, ends,
    /// pattern or regex reads "contains"; a size Op other than "smaller" reads "bigger"; an age Op
    /// other than "newer" reads "more than". Kind "age", Op "older", Text "modified", Number 30,
    /// Unit "days" gives "was modified more than 30 days ago".
    /// </summary>
    public static string Condition(Condition c)
    {
        // For "kind", c.Text holds a Kinds key, so "pictures" reads "is a picture".
        string what = c.Kind switch
        {
            "kind"     => "is " + Kinds.One(c.Text),
            "ext"      => "has the extension " + c.Text,
            "name"     => c.Op switch
                          {
                              "starts"  => "name starts with " + Q(c.Text),
                              "ends"    => "name ends with " + Q(c.Text),
                              "pattern" => "name matches the pattern " + Q(c.Text),
                              "regex"   => "name matches the regular expression " + Q(c.Text),
                              _         => "name contains " + Q(c.Text),
                          },
            "size"     => $"is {(c.Op == "smaller" ? "smaller" : "bigger")} than {N(c.Number)} {c.Unit}",
            "age"      => $"was {AgeBasis(c.Text)} {(c.Op == "newer" ? "less" : "more")} than {N(c.Number)} {c.Unit} ago",
            "source"   => c.Op switch
                          {
                              "any"      => "was downloaded from a website",
                              "contains" => "download address contains " + Q(c.Text),
                              _          => "was downloaded from " + c.Text,
                          },
            "words"    => "contains " + (c.Op == "all" ? "all of" : "any of") + " the words " + Q(c.Text),
            "picture"  => c.Op switch
                          {
                              "screenshot" => "is a screenshot (by its name)",
                              "wider"      => "is a picture at least " + N(c.Number) + " px wide",
                              "narrower"   => "is a picture less than " + N(c.Number) + " px wide",
                              "taller"     => "is a picture at least " + N(c.Number) + " px tall",
                              "shorter"    => "is a picture less than " + N(c.Number) + " px tall",
                              "takenolder" => "was taken more than " + N(c.Number) + " days ago",
                              "takennewer" => "was taken less than " + N(c.Number) + " days ago",
                              _            => "is a picture with a date taken",
                          },
            "duplicate" => c.Text.Trim().Length > 0
                ? "is a duplicate of a file already in " + c.Text
                : "is a duplicate of a file already in the destination",
            _ => c.Kind,
        };
        // The negation covers the whole phrase: "not: is a picture".
        return (c.Not ? "not: " : "") + what;
    }

    /// <summary>
    /// Any basis other than created, modified or opened, the empty string included, reads as
    /// "downloaded".
    /// </summary>
    public static string AgeBasis(string basis) => basis switch
    {
        "created"  => "created",
        "modified" => "modified",
        "opened"   => "last opened",
        _          => "downloaded",
    };

    /// <summary>What a step will do, in a sentence that stands on its own.</summary>
    public static string Step(Step s) => s.Kind switch
    {
        "move"     => "move to " + s.Target,
        "copy"     => "copy to " + s.Target,
        "rename"   => "rename to " + s.Target,
        "recycle"  => "send to the Recycle Bin",
        "extract"  => "extract into " + (s.Target.Length > 0 ? s.Target : "a folder beside it") + (s.BinAfter ? ", then send the archive to the Recycle Bin" : ""),
        "open"     => "open the file",
        "reveal"   => "open its folder",
        "toast"    => "show a notification" + (s.Target.Length > 0 ? ": " + s.Target : ""),
        "run"      => "run " + s.Target,
        _          => s.Kind,
    };

    /// <summary>What one planned step will do <em>now</em> — the file's real name and where it lands.</summary>
    public static string Planned(PlannedStep s)
    {
        // Unlike Step, this uses the resolved destination in s.To; a rename shows only the new
        // file name, while move, copy and extract show the full path.
        string act = s.Kind switch
        {
            "move"    => "move to " + s.To,
            "copy"    => "copy to " + s.To,
            "rename"  => "rename to " + Path.GetFileName(s.To),
            "recycle" => "send to the Recycle Bin",
            "extract" => "extract into " + s.To,
            "open"    => "open it",
            "reveal"  => "open its folder",
            "toast"   => "notify: " + s.Text,
            "run"     => "run " + s.Text,
            _         => s.Kind,
        };
        // A skip wins over the action and shows only its note; otherwise a non-empty note follows
        // the action in brackets.
        return s.Skip ? "leave it (" + s.Note + ")" : s.Note.Length > 0 ? act + " (" + s.Note + ")" : act;
    }

    /// <summary>One sentence that is the whole rule: when this, it does that.</summary>
    public static string Rule(Rule r)
    {
        // Any set means one matching condition is enough, so the phrases are joined with "or";
        // otherwise with "and".
        string when = r.Conditions.Count == 0
            ? "no conditions yet"
            : string.Join(r.Any ? " or " : " and ", r.Conditions.Select(Condition));
        string does = r.Steps.Count == 0
            ? "do nothing yet"
            : string.Join(", then ", r.Steps.Select(Step));
        // DelaySeconds 90 gives ", after it has sat for 90 seconds"; 3600 gives "1 hour".
        string delay = r.DelaySeconds > 0 ? ", after it has sat for " + Fmt.Span(System.TimeSpan.FromSeconds(r.DelaySeconds)) : "";
        // For example: "If a file is a picture and was downloaded more than 7 days ago: move to
        // D:\Photos, after it has sat for 1 hour."
        return $"If a file {when}: {does}{delay}.";
    }

    /// <summary>The word for what a step did.</summary>
    public static string Action(string kind) => kind switch
    {
        "move"    => "Moved",
        "copy"    => "Copied",
        "rename"  => "Renamed",
        "recycle" => "Recycle Bin",
        "extract" => "Extracted",
        "open"    => "Opened",
        "reveal"  => "Folder opened",
        "toast"   => "Notified",
        "run"     => "Program run",
        "problem" => "Problem",
        _         => kind,
    };
}
