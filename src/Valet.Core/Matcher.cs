using System.Text.RegularExpressions;

namespace Valet.Core;

/// <summary>The conditions a rule asks of a file, and how each one is tested.</summary>
public static class Matcher
{
    // Cheaper conditions are asked first, so a rule that one of them decides never reaches the costly
    // ones that read the file or the destination.
    private static int Cost(Condition c) => c.Kind switch
    {
        "source" => 1,
        "picture" when c.Op != "screenshot" => 2,
        "words" => 3,
        "duplicate" => 4,
        _ => 0,
    };

    /// <summary>Tests a rule against a file and records each condition's result and the reason for it.</summary>
    public static Trace Test(Rule rule, Facts f, Db cache, Func<string> destination, Overlay? overlay = null)
    {
        var trace = new Trace();
        var results = new CondResult[rule.Conditions.Count];
        bool? decided = null;

        // The conditions are checked cheapest first. With Any, the first match decides the rule; without
        // it, the first failure does, and the remaining conditions are not checked.
        foreach (var i in Enumerable.Range(0, rule.Conditions.Count).OrderBy(i => Cost(rule.Conditions[i])))
        {
            var c = rule.Conditions[i];
            if (decided != null)
            {
                results[i] = new CondResult(c, null, rule.Any ? "not checked: another condition already matched" : "not checked: another condition already failed");
                continue;
            }
            var (ok, because) = Check(c, f, cache, destination, overlay, trace);
            // Not is applied before the result can decide the rule, so a negated condition decides
            // on its inverted result.
            if (c.Not) ok = !ok;
            results[i] = new CondResult(c, ok, because);
            if (rule.Any && ok) decided = true;
            if (!rule.Any && !ok) decided = false;
        }
        trace.Results = results.ToList();
        // A rule with no conditions never matches. Otherwise, when nothing decided early, Any
        // means none matched (false) and all-of means every one passed (true).
        trace.Matched = rule.Conditions.Count > 0 && (decided ?? !rule.Any);
        return trace;
    }

    // How a rule's number and unit read as seconds or bytes. An unknown unit counts as days or MB.
    private static double Seconds(double number, string unit) => number * unit switch
    {
        "minutes" => 60, "hours" => 3600, "weeks" => 604800, "seconds" => 1, _ => 86400,
    };
    /// <summary>
    /// Units are binary: 5 MB is 5 × 1,048,576 = 5,242,880 bytes.
    /// </summary>
    private static double Bytes(double number, string unit) => number * unit switch
    {
        "KB" => 1024.0, "GB" => 1024.0 * 1024 * 1024, "B" => 1, _ => 1024.0 * 1024,
    };

    /// <summary>A list of things the user can type in one go, separated however they wrote them.</summary>
    public static IEnumerable<string> List(string text) =>
        text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // Hashes of files already read, kept with their size and write time, so a duplicate test does not
    // read the same unchanged file twice.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long size, long ticks, string hash)> Hashes =
        new(StringComparer.OrdinalIgnoreCase);

    // A regular expression is matched with a time limit, so a bad pattern cannot hang a run.
    private static readonly TimeSpan RegexLimit = TimeSpan.FromMilliseconds(250);

    private static (bool ok, string because) Check(Condition c, Facts f, Db cache, Func<string> destination, Overlay? overlay, Trace trace)
    {
        switch (c.Kind)
        {
            case "kind": return (f.Kind == c.Text, f.Kind == "other" ? $"“.{f.Ext}” is not a kind Valet knows" : $"it is {Kinds.One(f.Kind)}");
            case "ext":
                // A leading "." or "*" is ignored, so "*.JPG" matches "jpg". An entry of only dots
                // or stars trims to empty and so matches a file with no extension.
                return (List(c.Text).Any(e => e.TrimStart('.', '*').Equals(f.Ext, StringComparison.OrdinalIgnoreCase)),
                    f.Ext.Length == 0 ? "it has no extension" : $"its extension is {f.Ext}");
            case "name": return Name(c, f, trace);
            case "size":
            {
                double limit = Bytes(c.Number, c.Unit);
                // Both tests are strict, so a file exactly at the limit is neither smaller nor
                // larger. Any op other than "smaller" means larger.
                return (c.Op == "smaller" ? f.Size < limit : f.Size > limit, $"it is {Fmt.Size(f.Size)}");
            }
            case "age":
            {
                // Any other basis is the time Valet first saw the file.
                DateTime basis = c.Text switch { "created" => f.CreatedUtc, "modified" => f.ModifiedUtc, "opened" => f.AccessedUtc, _ => f.ArrivedUtc };
                TimeSpan age = Clock.Age(basis);
                // Exactly at the limit counts as older, so "newer" is strict.
                bool older = age.TotalSeconds >= Seconds(c.Number, c.Unit);
                return (c.Op == "newer" ? !older : older, $"it was {Describe.AgeBasis(c.Text)} {Fmt.Span(age)} ago");
            }
            case "source":
            {
                var o = f.Origin;
                if (!o.Known) return (false, "Windows has no record of where it was downloaded from");
                string says = "it was downloaded from " + (o.Host.Length > 0 ? o.Host : o.HostUrl);
                if (c.Op == "any") return (true, says);
                string want = c.Text.Trim();
                if (c.Op == "contains")
                    return (want.Length > 0 && (o.HostUrl.Contains(want, StringComparison.OrdinalIgnoreCase) || o.ReferrerUrl.Contains(want, StringComparison.OrdinalIgnoreCase)), says);
                var w = SiteOf(want);
                return (w.Length > 0 && new[] { o.HostUrl, o.ReferrerUrl }.Select(SiteOf).Any(h => h.Equals(w, StringComparison.OrdinalIgnoreCase) || h.EndsWith("." + w, StringComparison.OrdinalIgnoreCase)), says);
            }
            case "words":
            {
                if (!Facts.Readable.Contains(f.Ext)) return (false, "Valet reads text only in PDFs and text documents");
                string text = f.Text(cache);
                if (text.Length == 0) return (false, "it has no text Valet can read (a scanned page is a picture, not text)");
                var words = List(c.Text).Select(w => w.ToLowerInvariant()).ToList();
                // This is an ordinal substring test on text lowered the same way, so "cat" is
                // found inside "concatenate".
                var found = words.Where(w => text.Contains(w, StringComparison.Ordinal)).ToList();
                // An empty word list never matches, which keeps "all" from holding with nothing to
                // find.
                return (words.Count > 0 && (c.Op == "all" ? found.Count == words.Count : found.Count > 0),
                    found.Count == 0 ? "none of the words are in its text" : "its text contains " + string.Join(", ", found.Select(w => "“" + w + "”")));
            }
            case "picture":
            {
                if (f.Kind != "pictures") return (false, "it is not a picture");
                if (c.Op == "screenshot") return (f.LooksLikeScreenshot, f.LooksLikeScreenshot ? "its name looks like a screenshot's" : "its name does not look like a screenshot's");
                var p = f.Picture;
                if (p.Width == 0) return (false, "its details could not be read");
                string size = $"it is {p.Width} × {p.Height} px";
                // Wider and taller include the number, while narrower and shorter exclude it, so
                // each pair splits exactly at it.
                if (c.Op == "wider") return (p.Width >= c.Number, size);
                if (c.Op == "narrower") return (p.Width < c.Number, size);
                if (c.Op == "taller") return (p.Height >= c.Number, size);
                if (c.Op == "shorter") return (p.Height < c.Number, size);
                if (p.Taken is not { } taken) return (false, "it has no date taken");
                string when = $"it was taken on {taken:d MMM yyyy}";
                // An Exif date carries no zone, so ToUniversalTime treats it as local time.
                double days = Clock.Age(taken.ToUniversalTime()).TotalDays;
                // Any other op matches as soon as there is a date taken.
                return c.Op == "takenolder" ? (days >= c.Number, when) : c.Op == "takennewer" ? (days < c.Number, when) : (true, when);
            }
            case "duplicate":
            {
                // The folder to compare with is the condition's own, or else the rule's destination. With
                // an overlay, what is in that folder is taken from the overlay instead of the disk.
                string? dest;
                // A relative or unexpandable folder becomes null, which the next line reports as
                // having no destination.
                try { dest = c.Text.Trim().Length > 0 ? Template.Expand(c.Text, f, null, 0, out _) : destination(); dest = dest != null && System.IO.Path.IsPathFullyQualified(dest) ? Paths.Norm(dest) : null; }
                catch (Exception e) when (e is ArgumentException or System.IO.IOException or NotSupportedException) { dest = null; }
                if (dest == null) return (false, "the rule has no destination to compare with");
                // EnumerateFiles is lazy, so an unreadable folder throws inside the loop below;
                // that is why the loop sits in its own try.
                var existing = overlay == null
                    ? (System.IO.Directory.Exists(dest) ? System.IO.Directory.EnumerateFiles(dest) : Array.Empty<string>())
                    : overlay.FilesIn(dest);
                try
                {
                foreach (string path in existing)
                {
                    // The file itself does not count, and only files of the same size that would not be
                    // skipped are hashed.
                    if (path.Equals(f.Real, StringComparison.OrdinalIgnoreCase)) continue;
                    var info = new System.IO.FileInfo(path);
                    // Same size is tested before anything is hashed, and a file that would be
                    // skipped never counts as the copy.
                    if (!info.Exists || info.Length != f.Size || Facts.SkipReasonFor(info.Attributes, info.Name) != null) continue;
                    // f.Hash reads this file only once a same-size candidate turns up, and at most
                    // once.
                    if (HashCached(info) == f.Hash) return (true, "it has the same content as " + info.Name + " in " + dest);
                }
                } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { return (false, "the destination could not be read"); }
                return (false, "nothing in " + dest + " has the same content");
            }
            default: return (false, "Valet does not know this condition");
        }
    }

    private static (bool ok, string because) Name(Condition c, Facts f, Trace trace)
    {
        // Names are compared without regard to case, as Windows does.
        string says = "its name is " + f.Name;
        string p = c.Text;
        if (p.Length == 0) return (false, "the condition has no text");
        switch (c.Op)
        {
            // Starts, ends and contains look at the name without its extension.
            case "starts": return (f.Stem.StartsWith(p, StringComparison.OrdinalIgnoreCase), says);
            case "ends": return (f.Stem.EndsWith(p, StringComparison.OrdinalIgnoreCase), says);
            case "pattern":
            case "regex":
                try
                {
                    // A pattern is anchored to the whole name, extension included, unlike starts,
                    // ends and contains. For example, "IMG_*.jpg" becomes "^IMG_.*\.jpg$".
                    string re = c.Op == "regex" ? p : "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    // The match is limited in time, so a pattern cannot run without end on a name.
                    var m = Regex.Match(f.Name, re, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexLimit);
                    // Only a regular expression that is not negated supplies the groups for {match:n},
                    // and only the first one that matches.
                    if (m.Success && c is { Op: "regex", Not: false } && trace.Groups.Length == 0) trace.Groups = m.Groups.Cast<Group>().Select(g => g.Value).ToArray();
                    return (m.Success, says);
                }
                catch (ArgumentException) { return (false, "the pattern is not valid"); }
                catch (RegexMatchTimeoutException) { return (false, "the pattern took too long on this name"); }
            // Any other op is "contains".
            default: return (f.Stem.Contains(p, StringComparison.OrdinalIgnoreCase), says);
        }
    }

    /// <summary>What people mean by a website, from what they typed.</summary>
    public static string SiteOf(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return "";
        // A bare "example.com/x" gets a scheme so Uri can parse it; anything that still fails to
        // parse gives "", which never matches.
        if (!text.Contains("://")) text = "https://" + text;
        return Uri.TryCreate(text, UriKind.Absolute, out var u)
            ? (u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host)
            : "";
    }

    /// <summary>Why a regular expression is not valid, or null when it is.</summary>
    public static string? RegexProblem(string pattern)
    {
        // This only parses the pattern with default options; nothing is matched, so no time limit
        // is needed.
        try { new Regex(pattern); return null; }
        catch (ArgumentException e) { return e.Message; }
    }

    // A file's hash, read again only when its size or write time has changed.
    private static string HashCached(System.IO.FileInfo info)
    {
        if (Hashes.TryGetValue(info.FullName, out var e) && e.size == info.Length && e.ticks == info.LastWriteTimeUtc.Ticks) return e.hash;
        // Past 20000 entries the whole cache is dropped to bound its memory; later files are
        // simply hashed again.
        if (Hashes.Count > 20000) Hashes.Clear();
        string h = Fs.Hash(info.FullName);
        Hashes[info.FullName] = (info.Length, info.LastWriteTimeUtc.Ticks, h);
        return h;
    }
}
