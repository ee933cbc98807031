using System;
using System.IO;

namespace Valet.Core;

/// <summary>
/// One line about what valet did — what it did, whether it worked, and anything that
/// went wrong — kept in Paths.LogFile.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string message)
    {
        // Logging must never throw into its caller.
        try
        {
            // The lock orders writes within one process only. The process id on each line tells
            // processes apart.
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var file = new FileInfo(Paths.LogFile);
                // Past about 2 MB the log becomes .old, replacing any earlier one, so at most two
                // files exist.
                if (file.Exists && file.Length > 2_000_000)
                    File.Move(Paths.LogFile, Paths.LogFile + ".old", overwrite: true);
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Environment.ProcessId}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
