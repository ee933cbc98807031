using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Bmp;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Gif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using MetadataExtractor.Formats.WebP;
using UglyToad.PdfPig;

namespace Valet.Core;

/// <summary>
/// What a rule can ask of one file, read once from the disk. The costly parts (where it came from, a picture's
/// details, the digest, the text) are read only when a condition asks for them.
/// </summary>
public sealed class Facts
{
    public string Path { get; private set; } = "";
    public string Name { get; private set; } = "";
    public string Stem { get; private set; } = "";
    /// <summary>Without the dot.</summary>
    public string Ext { get; private set; } = "";
    public string Kind { get; private set; } = "other";
    public string Folder { get; private set; } = "";
    public bool Partial { get; private set; }

    public long Size { get; private init; }
    /// <summary>The write time in ticks, which is what tells one version of a file from the next.</summary>
    public long Mtime { get; private init; }
    public DateTime CreatedUtc { get; private init; }
    public DateTime ModifiedUtc { get; private init; }
    public DateTime AccessedUtc { get; private init; }
    /// <summary>When Valet first saw it; its creation time when Valet has no record.</summary>
    public DateTime ArrivedUtc { get; private init; }
    public string? SkipReason { get; private init; }

    /// <summary>Where the content is on the disk. A file planned at another path still reads from here.</summary>
    public string Real { get; private init; } = "";

    Origin? _origin;
    Picture? _picture;
    string? _hash;

    /// <summary>The extensions whose text Valet reads for a words condition.</summary>
    public static readonly HashSet<string> Readable = new(StringComparer.OrdinalIgnoreCase) { "pdf", "docx", "odt", "txt", "md", "csv", "tsv" };

    /// <summary>
    /// Anchored at the start, so "Screenshot_1.png" matches but "my screenshot.png" does not.
    /// </summary>
    static readonly Regex Screenshot = new(@"^(screenshot|screen shot|screen capture|capture|snip|bildschirmfoto|captura)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The file as it is now, or null when there is no file at this path.</summary>
    public static Facts? Read(string path, DateTime? arrivedUtc = null)
    {
        try
        {
            var i = new FileInfo(path);
            // FileInfo.Exists is also false for a directory, so a folder path gives null as well.
            if (!i.Exists) return null;
            var f = new Facts
            {
                Real = path, Size = i.Length, Mtime = i.LastWriteTimeUtc.Ticks,
                CreatedUtc = i.CreationTimeUtc, ModifiedUtc = i.LastWriteTimeUtc, AccessedUtc = i.LastAccessTimeUtc,
                ArrivedUtc = arrivedUtc ?? i.CreationTimeUtc,
                SkipReason = SkipReasonFor(i.Attributes, i.Name),
            };
            f.Named(path);
            return f;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the name-derived properties are set here. Size, times and Real are init-only and fixed
    /// by Read, which is what lets At reuse them.
    /// </summary>
    void Named(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        Stem = System.IO.Path.GetFileNameWithoutExtension(path);
        Ext = System.IO.Path.GetExtension(path).TrimStart('.');
        Kind = Kinds.Of(Ext);
        Partial = Kinds.IsPartial(Ext);
        Folder = System.IO.Path.GetDirectoryName(path) ?? "";
    }

    /// <summary>The same content, as it would be once moved or renamed to <paramref name="path"/>.</summary>
    public Facts At(string path)
    {
        // MemberwiseClone carries over the already read origin, picture and digest, so a planned
        // copy at another path never reads them again. Real stays the first path, so anything
        // still unread comes from the content where it really is.
        var f = (Facts)MemberwiseClone();
        f.Named(path);
        return f;
    }

    /// <summary>Why no rule may touch a file with these attributes and this name, or null.</summary>
    public static string? SkipReasonFor(FileAttributes a, string name)
    {
        // The checks run in this order, so a file that is both system and hidden reports the
        // system reason.
        if ((a & FileAttributes.System) != 0) return "It is a system file.";
        if ((a & FileAttributes.Hidden) != 0) return "It is a hidden file.";
        // A cloud file that is only online would be downloaded by reading it, and moving it confuses its sync.
        if ((a & (FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000)) != 0)
            return "It is kept online only; its content is not on this PC.";
        if (name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
            return "It is a shortcut.";
        return null;
    }

    public bool LooksLikeScreenshot => Screenshot.IsMatch(Name);

    /// <summary>Where the browser said it downloaded the file from, kept beside it in the Zone.Identifier stream.</summary>
    public Origin Origin => _origin ??= ReadOrigin(Real);

    /// <summary>
    /// A file of any other kind is never opened here; it gets Picture.None, whose width of 0 reads
    /// as "no details".
    /// </summary>
    public Picture Picture => _picture ??= Kind == "pictures" ? ReadPicture(Real) : Picture.None;

    /// <summary>The SHA-256 of the content.</summary>
    public string Hash => _hash ??= Fs.Hash(Real);

    static Origin ReadOrigin(string path)
    {
        try
        {
            string host = "", referrer = "";
            // A file with no such stream throws FileNotFoundException, which is an IOException, so
            // it ends as Origin.None. A key that appears twice keeps its last value.
            foreach (var line in File.ReadLines(path + ":Zone.Identifier"))
            {
                // The slices skip the keys themselves: "HostUrl=" is 8 characters and
                // "ReferrerUrl=" is 12.
                if (line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) host = line[8..].Trim();
                else if (line.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase)) referrer = line[12..].Trim();
            }
            // Host stays empty when HostUrl is not an absolute address, but HostUrl is kept as
            // written, so Known can still be true.
            return new Origin(Uri.TryCreate(host, UriKind.Absolute, out var u) ? u.Host : "", host, referrer);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Origin.None;
        }
    }

    static Picture ReadPicture(string path)
    {
        try
        {
            var dirs = ImageMetadataReader.ReadMetadata(path);
            int width = 0, height = 0;
            foreach (var d in dirs)
            {
                var (w, h) = d switch
                {
                    JpegDirectory => (JpegDirectory.TagImageWidth, JpegDirectory.TagImageHeight),
                    PngDirectory => (PngDirectory.TagImageWidth, PngDirectory.TagImageHeight),
                    GifHeaderDirectory => (GifHeaderDirectory.TagImageWidth, GifHeaderDirectory.TagImageHeight),
                    BmpHeaderDirectory => (BmpHeaderDirectory.TagImageWidth, BmpHeaderDirectory.TagImageHeight),
                    WebPDirectory => (WebPDirectory.TagImageWidth, WebPDirectory.TagImageHeight),
                    ExifSubIfdDirectory => (ExifDirectoryBase.TagExifImageWidth, ExifDirectoryBase.TagExifImageHeight),
                    _ => (-1, -1),
                };
                // The first directory that yields both dimensions wins, so the order the reader
                // returns them in decides between a format header and Exif. The width == 0 test
                // lets a later directory try when an earlier one gave a zero width.
                if (w >= 0 && width == 0 && d.TryGetInt32(w, out var x) && d.TryGetInt32(h, out var y)) (width, height) = (x, y);
            }
            DateTime? taken = null;
            foreach (var d in dirs.OfType<ExifSubIfdDirectory>())
                if (d.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var t)) { taken = t; break; }
            return new Picture(width, height, taken);
        }
        catch (Exception e) when (e is ImageProcessingException or IOException or UnauthorizedAccessException)
        {
            return Picture.None;
        }
    }

    /// <summary>The file's text in lower case, for a words condition; "" when it has none Valet can read.</summary>
    public string Text(Db db)
    {
        if (!Readable.Contains(Ext)) return "";
        // The cache is keyed on path, size and write ticks, so a file edited since it was last
        // read is read again.
        if (db.CachedText(Real, Size, Mtime) is { } known) return known;
        string text;
        // The extension is lowered for ReadText because its switch is case-sensitive while
        // Readable is not. Without it, "Report.PDF" would fall to the default branch and be read
        // as plain text.
        try { text = ReadText(Real, Ext.ToLowerInvariant()).ToLowerInvariant(); }
        // A damaged document has no text to offer, whatever its reader throws. One that another program has open
        // for a moment is read again next time rather than remembered as empty.
        catch (Exception e)
        {
            Log.Write($"Could not read the text of {Real}: {e.Message}");
            if (e is IOException or UnauthorizedAccessException) return "";
            text = "";
        }
        db.CacheText(Real, Size, Mtime, text);
        return text;
    }

    static string ReadText(string path, string ext)
    {
        switch (ext)
        {
            case "pdf":
            {
                using var pdf = PdfDocument.Open(path);
                var sb = new StringBuilder();
                foreach (var page in pdf.GetPages())
                    sb.AppendJoin(' ', page.GetWords().Select(w => w.Text)).Append('\n');
                return sb.ToString();
            }
            // Word and OpenDocument files are zips; their text is the XML of one part, a paragraph at a time.
            case "docx":
            case "odt":
            {
                using var zip = ZipFile.OpenRead(path);
                var part = zip.GetEntry(ext == "docx" ? "word/document.xml" : "content.xml");
                if (part is null) return "";
                using var s = part.Open();
                var xml = XDocument.Load(s);
                return string.Join("\n", xml.Descendants().Where(e => e.Name.LocalName is "p" or "h").Select(e => e.Value));
            }
            default:
                // The txt, md, csv and tsv files land here and are read whole.
                return File.ReadAllText(path);
        }
    }
}
