/*
 * Resolves a known-folder name to a path on disk. Get matches the name case-insensitively. With
 * HomeOverride set, every place is built under that home. Otherwise Documents, Pictures, Videos,
 * Music and Desktop come from Environment, and Downloads comes from the shell's known-folder API,
 * falling back to Home\Downloads.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Valet.Core;

/// <summary>Where the known folders really are, which for Downloads is not where anyone expects them.</summary>
public static class Places
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    public static string Home => HomeOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Which home valet looks at. Dev.Home if set, else the profile's.
    /// </summary>
    public static string? HomeOverride { get; set; } = Dev.Home;

    public static readonly string[] Names = { "Documents", "Pictures", "Videos", "Music", "Downloads", "Desktop", "Home" };

    public static string? Get(string name)
    {
        // Yields the spelling from Names, so "downloads" resolves as "Downloads"; a name not in
        // the list gives null.
        string? match = Names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (match is null) return null;
        if (match == "Home") return Home;
        // Under the override, every known place is "<home>\<name>"; under no override
        // nothing changes.
        if (HomeOverride is not null)
            return Path.Combine(HomeOverride, match);
        // Only Downloads reaches the default arm, since every other name in Names has its own
        // case.
        return match switch
        {
            "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Pictures"  => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "Videos"    => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "Music"     => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            "Desktop"   => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            _           => Downloads(),
        };
    }

    private static string Downloads()
    {
        try
        {
            Guid downloads = new("374DE290-123F-4565-9164-39C4925E467B");
            // A zero HRESULT means success. The returned buffer belongs to the caller and is freed
            // straight after it is copied into a string.
            if (SHGetKnownFolderPath(downloads, 0, 0, out nint ptr) == 0)
            {
                string path = Marshal.PtrToStringUni(ptr) ?? "";
                Marshal.FreeCoTaskMem(ptr);
                if (path.Length > 0) return path;
            }
        }
        catch { }
        // Reached if the call fails, returns an empty path or throws. Home itself follows
        // HomeOverride.
        return Path.Combine(Home, "Downloads");
    }
}
