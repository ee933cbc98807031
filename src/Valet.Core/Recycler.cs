using System.IO;

namespace Valet.Core;

/// <summary>What sending a file to the Recycle Bin came to, and where in the bin it went.</summary>
public sealed record Sent(bool Recycled, string Message, bool MayRetry, string BinItem);

/// <summary>
/// The Recycle Bin: a file sent there can be put back by Undo, because Valet keeps where in the bin it went.
/// </summary>
public static class Recycler
{
    /// <summary>
    /// Sends a file or folder to the bin and returns the item it became there ("" when it cannot be found). The
    /// Windows shell does it; the tests point this at a folder that stands in for the bin.
    /// </summary>
    internal static Func<string, string> Bin = Valet.Platform.Shell.Recycle;

    public static Sent Send(string path)
    {
        if (!Fs.Exists(path)) return new(false, "It is no longer there.", false, "");
        if (!Fs.Free(path)) return new(false, "It is in use by another program.", true, "");
        try
        {
            var item = Bin(path);
            return new(true, "", false, item);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(false, "It could not be sent to the Recycle Bin: " + e.Message, false, "");
        }
    }

    /// <summary>Why the item cannot be put back at <paramref name="to"/>, or null when it can.</summary>
    public static string? RestoreProblem(string binItem, string to)
    {
        if (binItem.Length == 0) return "Valet could not find it in the Recycle Bin.";
        if (!Fs.Exists(binItem)) return "It is no longer in the Recycle Bin.";
        if (Fs.Exists(to)) return "Something else now has its old name and place.";
        return Fs.DriveProblem(to);
    }

    /// <summary>Puts the item back where it was, and clears the bin's note of where that was.</summary>
    public static void Restore(string binItem, string to)
    {
        if (Directory.Exists(binItem))
        {
            try { Directory.Move(binItem, to); }
            catch (IOException e) { throw new LeftAlone(e.Message, andIgnore: false); }
        }
        else Fs.Move(binItem, to);
        var name = Path.GetFileName(binItem);
        if (name.StartsWith("$R", StringComparison.Ordinal))
        {
            var note = Path.Combine(Path.GetDirectoryName(binItem)!, "$I" + name[2..]);
            try { File.Delete(note); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("Could not remove " + note + ": " + e.Message); }
        }
    }
}
