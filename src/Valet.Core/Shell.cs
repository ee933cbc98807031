using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Valet.Platform;

/// <summary>The Windows shell's Recycle Bin, which has no .NET API of its own.</summary>
static class Shell
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileOp
    {
        public nint Window;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public int Aborted;
        public nint Mappings;
        public string? Title;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref FileOp op);

    const uint Delete = 3;
    const ushort Silent = 0x4, NoConfirmation = 0x10, AllowUndo = 0x40, NoErrorUi = 0x400;

    /// <summary>Deletes with undo, which is what sends to the bin, then finds the $R item it became.</summary>
    internal static string Recycle(string path)
    {
        var op = new FileOp { Func = Delete, From = path + "\0\0", Flags = (ushort)(Silent | NoConfirmation | AllowUndo | NoErrorUi) };
        var rc = SHFileOperation(ref op);
        if (rc != 0 || op.Aborted != 0) throw new IOException($"Windows refused (error {rc}).");
        return Find(path) ?? "";
    }

    /// <summary>
    /// Each item in the bin is a $R file with a $I file beside it that says where it came from and when it was
    /// deleted. The newest one that came from this path is the one just sent.
    /// </summary>
    static string? Find(string path)
    {
        var bin = Path.Combine(Path.GetPathRoot(path)!, "$Recycle.Bin");
        string? best = null;
        long newest = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        foreach (var info in Directory.EnumerateFiles(bin, "$I*", options))
        {
            try
            {
                var b = File.ReadAllBytes(info);
                if (b.Length < 28) continue;
                var version = BitConverter.ToInt64(b, 0);
                var deleted = BitConverter.ToInt64(b, 16);
                // Version 2 gives the name's length; version 1 has a fixed field of 260 characters.
                var from = version >= 2
                    ? Encoding.Unicode.GetString(b, 28, Math.Min(BitConverter.ToInt32(b, 24) * 2, b.Length - 28))
                    : Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24));
                if (!from.TrimEnd('\0').Equals(path, StringComparison.OrdinalIgnoreCase) || deleted < newest) continue;
                newest = deleted;
                best = Path.Combine(Path.GetDirectoryName(info)!, "$R" + Path.GetFileName(info)[2..]);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return best;
    }
}
