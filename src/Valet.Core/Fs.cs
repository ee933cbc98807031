using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Valet.Core;

/// <summary>
/// The disk work the actions are made of. Nothing in here leaves a file half moved: what cannot be done leaves the
/// file where it was, with a reason a person can read (<see cref="LeftAlone"/>).
/// </summary>
public static class Fs
{
    /// <summary>The move went through, but the original could not be removed afterwards.</summary>
    public sealed class MovedButOriginalLeft(string message) : Exception(message);

    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>The path itself when it is free, else "name (2).ext", "name (3).ext" and so on.</summary>
    public static string FreeName(string path, Func<string, bool> exists)
    {
        if (!exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var n = 2; ; n++)
        {
            var next = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!exists(next)) return next;
        }
    }

    /// <summary>Why nothing can be put at this path because its drive is not there, or null.</summary>
    public static string? DriveProblem(string path)
    {
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return "The destination is not a full path.";
        return Directory.Exists(root) ? null : $"The drive {root} is not there.";
    }

    /// <summary>Whether no other program has the file open.</summary>
    public static bool Free(string path)
    {
        if (!File.Exists(path)) return true;
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (FileNotFoundException) { return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return true; }
    }

    public static string Hash(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    public static bool Identical(string a, string b) =>
        new FileInfo(a).Length == new FileInfo(b).Length && Hash(a) == Hash(b);

    /// <summary>
    /// Moves a file. On one drive that is a rename; across drives it is a checked copy, and the original is removed
    /// only once the copy is known to be whole.
    /// </summary>
    public static void Move(string from, string to)
    {
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(from)), Path.GetPathRoot(Path.GetFullPath(to)), StringComparison.OrdinalIgnoreCase))
        {
            Plainly(from, to, () => File.Move(from, to));
            return;
        }
        CopyVerified(from, to);
        try { File.Delete(from); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new MovedButOriginalLeft($"It was copied to {to}, but the original could not be removed: {e.Message}");
        }
    }

    /// <summary>
    /// Copies a file into a ".valet-part" file beside its destination, checks it against the original, and only then
    /// gives it its name, so a copy cut short is never taken for the file.
    /// </summary>
    public static void CopyVerified(string from, string to)
    {
        var part = to + ".valet-part";
        Plainly(from, to, () =>
        {
            try
            {
                File.Copy(from, part, overwrite: true);
                if (!Identical(from, part))
                    throw new LeftAlone("The copy did not match the original, so it was removed.", andRetry: true, andIgnore: false);
                File.Move(part, to);
            }
            finally
            {
                if (File.Exists(part)) File.Delete(part);
            }
        });
    }

    // The exceptions of a move or copy, said plainly. A full or missing destination leaves the file where it is.
    static void Plainly(string from, string to, Action work)
    {
        var folder = Path.GetDirectoryName(to)!;
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new LeftAlone($"The folder {folder} cannot be reached or made: {e.Message}", andIgnore: false); }
        try { work(); }
        catch (FileNotFoundException) when (!File.Exists(from))
        { throw new LeftAlone("It is no longer there.", andIgnore: false); }
        catch (IOException e) when ((e.HResult & 0xFFFF) is 0x27 or 0x70)
        { throw new LeftAlone($"There is not enough room on the drive for {Path.GetFileName(to)}.", andIgnore: false); }
        // In use by another program: worth another try later.
        catch (IOException e) when ((e.HResult & 0xFFFF) is 0x20 or 0x21)
        { throw new LeftAlone("It is in use by another program.", andRetry: true, andIgnore: false); }
        catch (IOException) when (File.Exists(to))
        { throw new LeftAlone($"Something else took the name {Path.GetFileName(to)} first.", andRetry: true, andIgnore: false); }
        catch (IOException e)
        { throw new LeftAlone(e.Message, andIgnore: false); }
        catch (UnauthorizedAccessException)
        { throw new LeftAlone($"Windows does not let Valet write to {folder}."); }
    }

    /// <summary>"zip", "tar" or "tgz" for an archive Valet can extract, else null.</summary>
    public static string? ArchiveType(string name)
    {
        var n = name.ToLowerInvariant();
        if (n.EndsWith(".zip")) return "zip";
        if (n.EndsWith(".tar")) return "tar";
        if (n.EndsWith(".tar.gz") || n.EndsWith(".tgz")) return "tgz";
        return null;
    }

    /// <summary>The name without its archive ending, for the folder it is extracted into.</summary>
    public static string ArchiveStem(string name)
    {
        var n = name.ToLowerInvariant();
        foreach (var end in new[] { ".tar.gz", ".tgz", ".tar", ".zip" })
            if (n.EndsWith(end)) return name[..^end.Length];
        return Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>Extracts an archive into a new folder. Returns how many files came out, and their bytes.</summary>
    public static (long Files, long Bytes) Extract(string archive, string folder)
    {
        var type = ArchiveType(archive)
            ?? throw new LeftAlone("Valet extracts .zip, .tar, .tar.gz and .tgz archives; this is another kind.");
        Directory.CreateDirectory(folder);
        try
        {
            switch (type)
            {
                case "zip":
                    ZipFile.ExtractToDirectory(archive, folder);
                    break;
                case "tar":
                    TarFile.ExtractToDirectory(archive, folder, overwriteFiles: false);
                    break;
                default:
                {
                    using var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
                    TarFile.ExtractToDirectory(gz, folder, overwriteFiles: false);
                    break;
                }
            }
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // What came out before it failed is taken away again, so no half archive is left behind.
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception again) when (again is IOException or UnauthorizedAccessException) { Log.Write("Could not clear " + folder + ": " + again.Message); }
            throw new LeftAlone("The archive could not be extracted: " + e.Message, andIgnore: false);
        }
        var files = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        return (files.Count, files.Sum(f => f.Length));
    }
}
