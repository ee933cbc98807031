/*
 * Sorts file extensions into kinds from one table of key, display name and extension list. A
 * case-insensitive lookup from extension to key is built once from that table. Of gives an
 * extension's kind key, IsPartial tests for the partial-download kind, and Name and One turn a key
 * into a heading or a phrase. The keys here must match the cases in One, which Describe uses to
 * word "kind" conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valet.Core;

/// <summary>
/// The kinds a condition can ask for, each a set of file extensions. Partial downloads
/// are told apart by <see cref="IsPartial"/> because a file on its way down has to be
/// waited for, not dealt with.
/// </summary>
public static class Kinds
{
    /// <summary>
    /// Order matters: an extension listed under two kinds goes to the first. "ts" appears under
    /// video and under code, so it counts as video.
    /// </summary>
    public static readonly (string Key, string Name, string[] Exts)[] All =
    {
        ("documents", "Documents", new[]{"pdf", "doc", "docx", "docm", "dot", "dotx", "odt", "rtf", "txt",
            "md", "xls", "xlsx", "xlsm", "xlsb", "ods", "csv", "tsv", "ppt", "pptx", "pps", "ppsx", "odp",
            "epub", "mobi", "azw3", "djvu", "xps", "pages", "numbers", "key", "tex", "wpd"}),
        ("pictures",  "Pictures",  new[]{"jpg", "jpeg", "jpe", "jfif", "png", "gif", "bmp", "tif", "tiff",
            "webp", "heic", "heif", "avif", "svg", "ico", "psd", "ai", "raw", "cr2", "cr3", "nef", "arw",
            "dng", "orf", "rw2", "raf"}),
        ("video",     "Video",     new[]{"mp4", "m4v", "mkv", "mov", "avi", "wmv", "webm", "flv", "mpg",
            "mpeg", "m2ts", "mts", "3gp", "ts", "vob", "ogv"}),
        ("music",     "Music",     new[]{"mp3", "flac", "wav", "m4a", "aac", "ogg", "oga", "opus", "wma",
            "aiff", "aif", "mid", "midi", "ape", "alac"}),
        ("archives",  "Archives",  new[]{"zip", "7z", "rar", "tar", "gz", "tgz", "bz2", "tbz2", "xz", "txz",
            "zst", "cab", "iso", "img", "lz", "lzma"}),
        ("installers", "Installers", new[]{"exe", "msi", "msix", "msixbundle", "appx", "appxbundle", "msp",
            "msu", "apk", "dmg", "pkg", "deb", "rpm", "appinstaller"}),
        ("code",      "Code",      new[]{"cs", "js", "mjs", "ts", "tsx", "jsx", "py", "java", "c", "h", "cpp",
            "hpp", "go", "rs", "php", "rb", "swift", "kt", "sql", "sh", "bat", "cmd", "ps1", "json", "xml",
            "yml", "yaml", "toml", "ini", "html", "htm", "css", "scss", "ipynb", "vue", "lua", "pl", "r"}),
        ("fonts",     "Fonts",     new[]{"ttf", "otf", "woff", "woff2", "ttc", "fon"}),
        ("torrents",  "Torrents",  new[]{"torrent"}),
        ("partial",   "Partial downloads", new[]{"crdownload", "part", "partial", "download", "opdownload",
            "tmp", "temp", "filepart", "!ut", "bc!", "aria2", "!qb", "td", "dtapart", "unfinished"}),
    };

    /// <summary>
    /// Built once, when the class is first used; All is not read again afterwards.
    /// </summary>
    private static readonly Dictionary<string, string> ByExt = Build();

    private static Dictionary<string, string> Build()
    {
        // OrdinalIgnoreCase, so "JPG" and "jpg" both map to pictures.
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first kind to claim an extension and quietly ignores later repeats.
        foreach (var (key, _, exts) in All)
            foreach (var e in exts)
                m.TryAdd(e, key);
        return m;
    }

    /// <summary>
    /// Table entries have no leading dot, so the extension is looked up bare: "pdf" gives
    /// "documents". Anything not in the table gives "other".
    /// </summary>
    public static string Of(string ext)            => ByExt.TryGetValue(ext, out var k) ? k : "other";
    /// <summary>
    /// An unknown key yields the default tuple, whose Name is null, so it falls to "Other". Keys
    /// are compared case-sensitively here, unlike in Of.
    /// </summary>
    public static string Name(string key)          => All.FirstOrDefault(k => k.Key == key).Name ?? "Other";
    /// <summary>
    /// True only for extensions in the partial list, such as "crdownload" or "part".
    /// </summary>
    public static bool   IsPartial(string ext)     => Of(ext) == "partial";

    /// <summary>The kind of thing a file is, said the way anyone says it: "a picture", "a partial download".</summary>
    public static string One(string key) => key switch
    {
        "documents"  => "a document",
        "pictures"   => "a picture",
        "video"      => "a video",
        "music"      => "a music file",
        "archives"   => "an archive",
        "installers" => "an installer",
        "code"       => "a code file",
        "fonts"      => "a font",
        "torrents"   => "a torrent file",
        "partial"    => "a partial download",
        _            => "a file of no particular kind",
    };
}
