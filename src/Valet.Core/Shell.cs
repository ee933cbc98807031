using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Valet.Platform;

/// <summary>The Windows shell's Recycle Bin, which has no .NET API of its own.</summary>
static class Shell
{
    /// <summary>
    /// The interface declares the shell's methods in their own order, so none may be removed or
    /// reordered; the runtime calls them by position.
    /// </summary>
    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOperation
    {
        void Advise(IFileOperationProgressSink sink, out uint cookie);
        void Unadvise(uint cookie);
        void SetOperationFlags(uint flags);
        // Slots that are never called, declared only so that the ones that are fall where the shell has them.
        void SetProgressMessage(); void SetProgressDialog(); void SetProperties(); void SetOwnerWindow();
        void ApplyPropertiesToItem(); void ApplyPropertiesToItems(); void RenameItem(); void RenameItems();
        void MoveItem(); void MoveItems(); void CopyItem(); void CopyItems();
        void DeleteItem(nint item, IFileOperationProgressSink? sink);
        void DeleteItems(); void NewItem();
        /// <summary>
        /// Kept as a return value so that the abort from Sink arrives as a code and not as an
        /// exception, leaving Delete free to check WouldDestroy first.
        /// </summary>
        [PreserveSig] int PerformOperations();
        void GetAnyOperationsAborted(out int aborted);
    }

    /// <summary>What the shell tells of each step; only the one before a delete matters here.</summary>
    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOperationProgressSink
    {
        [PreserveSig] int StartOperations();
        [PreserveSig] int FinishOperations(int result);
        [PreserveSig] int PreRenameItem(uint flags, nint item, nint name);
        [PreserveSig] int PostRenameItem(uint flags, nint item, nint name, int result, nint created);
        [PreserveSig] int PreMoveItem(uint flags, nint item, nint folder, nint name);
        [PreserveSig] int PostMoveItem(uint flags, nint item, nint folder, nint name, int result, nint created);
        [PreserveSig] int PreCopyItem(uint flags, nint item, nint folder, nint name);
        [PreserveSig] int PostCopyItem(uint flags, nint item, nint folder, nint name, int result, nint created);
        [PreserveSig] int PreDeleteItem(uint flags, nint item);
        [PreserveSig] int PostDeleteItem(uint flags, nint item, int result, nint created);
        [PreserveSig] int PreNewItem(uint flags, nint folder, nint name);
        [PreserveSig] int PostNewItem(uint flags, nint folder, nint name, nint template, uint attributes, int result, nint created);
        [PreserveSig] int UpdateProgress(uint total, uint done);
        [PreserveSig] int ResetTimer();
        [PreserveSig] int PauseTimer();
        [PreserveSig] int ResumeTimer();
    }

    /// <summary>
    /// Stops the delete when the shell would not put the item in the bin (too big for it, or a drive without one),
    /// because it would then delete it for good without asking.
    /// </summary>
    [ComVisible(true)]
    sealed class Sink : IFileOperationProgressSink
    {
        const uint RecycleIfPossible = 0x80;
        internal bool WouldDestroy;

        /// <summary>
        /// Called once for each item before it goes. The shell leaves the flag unset only when it
        /// means to delete the item outright.
        /// </summary>
        public int PreDeleteItem(uint flags, nint item)
        {
            if ((flags & RecycleIfPossible) != 0) return 0;
            WouldDestroy = true;
            // A failure returned here stops the operation before the item is touched.
            return unchecked((int)0x80004004);
        }

        public int StartOperations() => 0;
        public int FinishOperations(int result) => 0;
        public int PreRenameItem(uint flags, nint item, nint name) => 0;
        public int PostRenameItem(uint flags, nint item, nint name, int result, nint created) => 0;
        public int PreMoveItem(uint flags, nint item, nint folder, nint name) => 0;
        public int PostMoveItem(uint flags, nint item, nint folder, nint name, int result, nint created) => 0;
        public int PreCopyItem(uint flags, nint item, nint folder, nint name) => 0;
        public int PostCopyItem(uint flags, nint item, nint folder, nint name, int result, nint created) => 0;
        public int PostDeleteItem(uint flags, nint item, int result, nint created) => 0;
        public int PreNewItem(uint flags, nint folder, nint name) => 0;
        public int PostNewItem(uint flags, nint folder, nint name, nint template, uint attributes, int result, nint created) => 0;
        public int UpdateProgress(uint total, uint done) => 0;
        public int ResetTimer() => 0;
        public int PauseTimer() => 0;
        public int ResumeTimer() => 0;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string path, nint context, in Guid iid, out nint item);

    static readonly Guid ShellItem = new("43826d1e-e718-42ee-bc55-a1e261c37bfe"), FileOperation = new("3ad05575-8857-4850-9277-11b85bdb8e09");
    const uint Silent = 0x4, NoConfirmation = 0x10, AllowUndo = 0x40, NoErrorUi = 0x400, RecycleOnDelete = 0x80000;

    /// <summary>
    /// Deletes with undo, which is what sends to the bin, then finds the $R item it became. The shell's file
    /// operation only works on a single-threaded apartment, so it runs on a thread of its own.
    /// </summary>
    internal static string Recycle(string path)
    {
        Exception? failed = null;
        // An exception on this thread would end the process, so it is caught and thrown again on
        // the calling thread after Join.
        var t = new Thread(() => { try { Delete(path); } catch (Exception e) { failed = e; } });
        // The apartment can only be set before the thread starts.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        // A COM failure becomes an IOException carrying its code in hex. Any other exception,
        // including Delete's own IOExceptions, passes through as it is.
        if (failed is not null) throw failed is COMException c ? new IOException($"Windows refused (error 0x{c.HResult:X8}).") : failed;
        // The file is gone by now, so a bin that cannot be searched only means it cannot be found there.
        try { return Find(path) ?? ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    static void Delete(string path)
    {
        var rc = SHCreateItemFromParsingName(path, 0, ShellItem, out var item);
        if (rc != 0) throw new IOException($"Windows refused (error 0x{rc:X8}).");
        // Passing true makes a missing class throw here rather than return null.
        var op = (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(FileOperation, true)!)!;
        try
        {
            var sink = new Sink();
            op.SetOperationFlags(Silent | NoConfirmation | AllowUndo | NoErrorUi | RecycleOnDelete);
            op.Advise(sink, out _);
            // No sink for this one item; the sink given to Advise still hears of it.
            op.DeleteItem(item, null);
            rc = op.PerformOperations();
            // Tested before the code, since the sink's abort also makes the code a failure, and
            // this message says why.
            if (sink.WouldDestroy) throw new IOException("it is too big for the bin, or its drive has none, so it was left where it is.");
            op.GetAnyOperationsAborted(out var aborted);
            if (rc != 0 || aborted != 0) throw new IOException($"Windows refused (error 0x{rc:X8}).");
        }
        finally
        {
            // The item is a raw pointer, so it is released by hand; op is released on this thread,
            // the one that made it.
            Marshal.Release(item);
            Marshal.FinalReleaseComObject(op);
        }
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
                // Header: version at 0, deletion time at 16, then the name at 24 (version 1) or a
                // name length at 24 and the name at 28 (version 2). So 28 bytes is the least worth
                // reading.
                if (b.Length < 28) continue;
                var version = BitConverter.ToInt64(b, 0);
                var deleted = BitConverter.ToInt64(b, 16);
                // Version 2 gives the name's length; version 1 has a fixed field of 260 characters.
                var from = version >= 2
                    ? Encoding.Unicode.GetString(b, 28, Math.Min(BitConverter.ToInt32(b, 24) * 2, b.Length - 28))
                    : Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24));
                // The name may end in nulls, so they are trimmed first. On equal times, the file
                // read later wins.
                if (!from.TrimEnd('\0').Equals(path, StringComparison.OrdinalIgnoreCase) || deleted < newest) continue;
                newest = deleted;
                best = Path.Combine(Path.GetDirectoryName(info)!, "$R" + Path.GetFileName(info)[2..]);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return best;
    }
}
