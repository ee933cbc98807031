using System.IO;
using System.Text.RegularExpressions;

namespace Valet.Core;

/// <summary>
/// A destination or a new name can be written with pieces that are filled in for each file: the year a
/// file arrived, its kind, the site it came from, and so on.
/// </summary>
public static class Template
{
    // The pieces a template can use, each with what it means.
    public static readonly (string token, string says)[] Tokens =
    [
        ("{year}", "year it was downloaded, 2026"),
        ("{month}", "month it was downloaded, 01 to 12"),
        ("{day}", "day it was downloaded, 01 to 31"),
        ("{monthname}", "month in words, October"),
        ("{kind}", "Documents, Pictures, Video…"),
        ("{ext}", "its extension, pdf"),
        ("{site}", "website it was downloaded from, mybank.com"),
        ("{name}", "its name without the extension"),
        ("{name:8}", "first 8 letters of its name ({name:-4} = last 4)"),
        ("{match:1}", "what the first brackets of the rule's regular expression caught"),
        ("{counter}", "1, 2, 3… ({counter:3} = 001)"),
        ("{modified:yyyy-MM}", "date modified, in any format"),
        ("{created:yyyy}", "date created"),
        ("{taken:yyyy}", "date a picture was taken"),
        ("{today:yyyy-MM-dd}", "today's date"),
        ("{Documents}", "your Documents folder"),
        ("{Pictures}", "your Pictures folder"),
        ("{Videos}", "your Videos folder"),
        ("{Music}", "your Music folder"),
        ("{Downloads}", "your Downloads folder"),
        ("{Desktop}", "your Desktop"),
        ("{Home}", "your user folder"),
    ];

    /// <summary>
    /// Matches a name of letters with an optional argument after a colon. "{today:yyyy-MM-dd}"
    /// gives "today" and "yyyy-MM-dd". A piece with a brace inside does not match, so it is left
    /// for the stray-brace check.
    /// </summary>
    private static readonly Regex Piece = new(@"\{([A-Za-z]+)(?::([^{}]*))?\}", RegexOptions.Compiled);

    // Characters a Windows name cannot hold. A value that has one gets an underscore in its place.
    private static readonly char[] Illegal = Path.GetInvalidFileNameChars();

    /// <summary>Whether the template asks for a number, so a rule that names two files does not give them the same.</summary>
    public static bool HasCounter(string template) => template.Contains("{counter", StringComparison.OrdinalIgnoreCase);

    private static string Clean(string value)
    {
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (char ch in value) sb.Append(Array.IndexOf(Illegal, ch) >= 0 ? '_' : ch);
        // Trailing spaces and dots are cut because Windows drops them from names, so "report. "
        // becomes "report".
        return sb.ToString().Trim().TrimEnd('.');
    }

    /// <summary>
    /// The template with each piece taken from the file it is for, or null when one of them turned out to
    /// have nothing to say about it. A result is used in full or not at all.
    /// </summary>
    public static string? Expand(string template, Facts f, Trace? trace, int counter, out string? problem)
    {
        // Only the first failure is kept, so the problem names the earliest piece that had no
        // value, even though the rest are still replaced.
        string? fail = null;
        string result = Piece.Replace(template, m =>
        {
            string token = m.Groups[1].Value, arg = m.Groups[2].Success ? m.Groups[2].Value : "";
            // A folder piece stands for its folder; other pieces are read without regard to case.
            if (Places.Get(token) is { } place) return place;
            string? value = Value(token.ToLowerInvariant(), arg, f, trace, counter, out var why);
            // An empty value fails just as null does. {ext} on a file with no extension fails
            // rather than leaving a gap in the name.
            if (value is null || value.Length == 0) { fail ??= why ?? $"{m.Value} has no value for this file"; return ""; }
            return Clean(value);
        });
        problem = fail;
        return fail is null ? result : null;
    }

    private static string? Value(string token, string arg, Facts f, Trace? trace, int counter, out string? why)
    {
        why = null;
        // The invariant culture keeps {monthname} and dates the same on every machine's language
        // settings.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // "arrived" is when the file reached this machine.
        var arrived = f.ArrivedUtc.ToLocalTime();
        switch (token)
        {
            case "year": return arrived.ToString("yyyy", inv);
            case "month": return arrived.ToString("MM", inv);
            case "day": return arrived.ToString("dd", inv);
            case "monthname": return arrived.ToString("MMMM", inv);
            case "kind": return Kinds.Name(f.Kind);
            // The reason is set before the value is known and is only used if the value turns out
            // empty.
            case "ext": why = "the file has no extension"; return f.Ext;
            case "name":
                if (arg.Length == 0) return f.Stem;
                if (!int.TryParse(arg, out int n) || n == 0) { why = $"{{name:{arg}}} needs a number of letters"; return null; }
                // For the stem "invoice2024", {name:4} gives "invo" and {name:-4} gives "2024". A
                // count longer than the stem gives the whole stem.
                return n > 0 ? f.Stem[..Math.Min(n, f.Stem.Length)] : f.Stem[Math.Max(0, f.Stem.Length + n)..];
            case "site": why = "Windows has no record of the website this file was downloaded from"; return f.Origin.Site;
            // {match:n} is what the n-th brackets of the rule's regular expression caught.
            case "match":
                why = $"the rule's regular expression caught nothing for {{match:{arg}}}";
                // An index outside the groups the trace holds, or no trace at all, gives null, so
                // the template fails.
                return trace != null && int.TryParse(arg, out int g) && g >= 0 && g < trace.Groups.Length ? trace.Groups[g] : null;
            // A width from 1 to 9 pads with zeros: counter 7 with {counter:3} gives "007". Any
            // other argument gives plain digits.
            case "counter": return counter.ToString(int.TryParse(arg, out int w) && w > 0 && w < 10 ? new string('0', w) : "0", inv);
            // "downloaded" is accepted although Tokens does not list it, and it is the same date
            // as the arrival.
            case "downloaded": return Date(arrived, arg);
            case "modified": return Date(f.ModifiedUtc.ToLocalTime(), arg);
            case "created": return Date(f.CreatedUtc.ToLocalTime(), arg);
            case "today": return Date(DateTime.Now, arg);
            case "taken":
                why = "the file has no date taken";
                return f.Picture.Taken is { } t ? Date(t, arg) : null;
            default: why = $"{{{token}}} is not a piece Valet knows"; return null;
        }
    }

    private static string Date(DateTime t, string format)
    {
        // A format the date cannot use falls back to yyyy-MM-dd. A "/" in a format survives here,
        // but Clean turns it into "_", so {modified:yyyy/MM} gives "2024_05".
        try { return t.ToString(format.Length > 0 ? format : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
        catch (FormatException) { return t.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>What is wrong with a destination or a name, or null when it is fine.</summary>
    public static string? Problem(string template, bool isFolder)
    {
        if (template.Trim().Length == 0) return isFolder ? "Choose a destination folder." : "Type the new name.";
        foreach (Match m in Piece.Matches(template))
        {
            string token = m.Groups[1].Value;
            // A folder piece belongs in a destination and means nothing in a name.
            if (Places.Get(token) is not null)
            {
                if (!isFolder) return $"{m.Value} is a folder, and belongs in a destination, not in a name.";
                continue;
            }
            // Each listed token is reduced to its bare name, so "{name:8}" is compared as "name".
            if (!Tokens.Any(t => t.token.TrimStart('{').Split(':', '}')[0].Equals(token, StringComparison.OrdinalIgnoreCase))
                && !token.Equals("downloaded", StringComparison.OrdinalIgnoreCase))
                return $"{m.Value} is not a piece Valet knows.";
        }
        // Once known pieces become "x", any brace left is unmatched, as in "{year" or
        // "D:\{{kind}}".
        string without = Piece.Replace(template, "x");
        if (without.Contains('{') || without.Contains('}')) return "There is a stray { or } in it.";
        if (isFolder)
        {
            // The part of a destination before its first piece must be a full path.
            string prefix = StaticPrefix(template);
            if (prefix.Length == 0 || !Path.IsPathFullyQualified(prefix))
                return @"A destination must be a full path, such as D:\Sorted\{kind} or {Documents}\Invoices\{year}.";
        }
        else if (without.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return @"A name cannot contain \ / : * ? "" < > |";
        return null;
    }

    /// <summary>
    /// The folder a destination template names before its first piece, with folder pieces filled in. This
    /// is the whole destination for one that does not ask the file anything, and "" when it is not a full path.
    /// </summary>
    public static string StaticPrefix(string template)
    {
        string expanded = Piece.Replace(template, m => Places.Get(m.Groups[1].Value) ?? m.Value);
        var sofar = new List<string>();
        foreach (string part in expanded.Split(['\\', '/']))
        {
            // Stops at the first part holding a piece, so "D:\Sorted\{kind}\Old" gives
            // "D:\Sorted".
            if (part.Contains('{')) break;
            sofar.Add(part);
        }
        string prefix = string.Join("\\", sofar);
        // "D:" alone is relative to the current folder on that drive. "D:\" is a full path.
        if (prefix.Length == 2 && prefix[1] == ':') prefix += "\\";
        if (!Path.IsPathFullyQualified(prefix)) return "";
        try { return Paths.Norm(prefix); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or IOException) { return ""; }
    }

    /// <summary>Whether the destination holds no piece but folders, so it is the same for every file.</summary>
    public static bool IsStatic(string template) =>
        !Piece.Replace(template, m => Places.Get(m.Groups[1].Value) != null ? "" : "{").Contains('{');
}
