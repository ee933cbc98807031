using System;
using System.IO;

namespace Valet.Core;

/// <summary>Where the program's files live on the disk.</summary>
public static class Paths
{
    /// <summary>
    /// The order is --data, then VALET_DATA_DIR, then LocalApplicationData\Valet.
    /// </summary>
    public static string DataDir => Override ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valet");

    /// <summary>
    /// An empty variable counts as unset.
    /// </summary>
    private static string? Override =>
        _forced ?? (Environment.GetEnvironmentVariable("VALET_DATA_DIR") is { Length: > 0 } e ? e : null);

    /// <summary>Whether the data is somewhere other than the person's own, which the tests are.</summary>
    public static bool Overridden => Override != null;

    static string? _forced;

    /// <summary>
    /// Read `--data` once, at the front door. The environment variable does not survive the
    /// hand-off to the process that is already running, so the elevated process would
    /// otherwise quietly work on somebody else's copy while the test it belongs to looks at
    /// its own — and fail in a way that has nothing to do with what was being tested.
    /// </summary>
    public static void Init(string[] args)
    {
        int at = Array.IndexOf(args, "--data");
        // Only the first --data counts. If no value follows it, or the value is empty, it is
        // ignored.
        if (at >= 0 && at + 1 < args.Length && args[at + 1].Length > 0) _forced = args[at + 1];
    }
    public static string DbFile      => Path.Combine(DataDir, "valet.db");
    public static string LogFile     => Path.Combine(DataDir, "valet.log");

    public static string LicenceDir  => Path.Combine(DataDir, "Licence");

    /// <summary>
    /// The program's kernel objects live under a name that belongs to this copy of it.
    /// A test's copy runs beside the person's own, and a second copy that found the first's
    /// name would be told it was already running and die without having done anything.
    /// </summary>
    public static string Kernel(string name) => @"Local\Valet." + name
                                              + (Overridden ? "." + Stable(DataDir.ToLowerInvariant()) : "");

    /// <summary>
    /// This is 32-bit FNV-1a over the path's UTF-16 chars. Unlike string.GetHashCode, which .NET
    /// randomises per process, it gives every process the same name for the same folder. The caller
    /// lowercases the path first, so a difference in casing does not split one folder into two
    /// names.
    /// </summary>
    static uint Stable(string text)
    {
        uint h = 0x811C9DC5;
        foreach (char c in text) h = (h ^ c) * 0x01000193;
        return h;
    }

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    public static string Norm(string path)
    {
        // A drive root trims to "C:", which names the drive's current directory, so it gets its
        // backslash back.
        string full = Path.GetFullPath(path).TrimEnd('\\');
        return full.Length == 2 ? full + "\\" : full;
    }

    public static bool Inside(string path, string folder)
    {
        // Matching on the folder plus a backslash keeps "C:\Foo" from claiming "C:\Foobar". Case
        // is ignored, and the path itself is not normalised here.
        folder = folder.TrimEnd('\\');
        return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
