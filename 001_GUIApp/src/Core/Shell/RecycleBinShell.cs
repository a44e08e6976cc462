/*
 * Deletes, restores and undoes deletes through the shell's IFileOperation COM object. Delete
 * queues one item per path, each with an ItemSink, and runs the operation. Its finally block then
 * keeps the absolute ID lists of what landed in the Recycle Bin as the undo record in _lastDelete.
 * TryCaptureDrag reads a dragged ID-list array into a RecycleBinDrag that owns native memory.
 * Transfer moves or copies such items into a folder, or back to the folders they came from, on a
 * fresh STA thread from RunSta. Every RecycleBinDrag must be disposed so its ID lists are freed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static GUI_App.Core.Shell.ShellNative;

namespace GUI_App.Core.Shell;

/// <summary>
/// Deletes through the shell's file operation, remembers the last delete to the Recycle Bin so it
/// can be undone, and restores items dragged out of the Recycle Bin.
/// </summary>
public static partial class RecycleBinShell
{
    private const string ShellIdListFormat = "Shell IDList Array";
    /// <summary>
    /// A recycling delete adds undo, the warning for an item that would be deleted for good instead
    /// of recycled, and recycle-on-delete; a permanent delete only skips the confirmation.
    /// </summary>
    private const uint FofNoConfirmation = 0x10, FofAllowUndo = 0x40, FofNoConfirmMkdir = 0x200,
        FofWantNukeWarning = 0x4000, FofxRecycleOnDelete = 0x8_0000;
    /// <summary>
    /// Perform treats both of these HRESULTs as a cancel.
    /// </summary>
    private const int ErrorCancelled = unchecked((int)0x8007_04C7), CopyEngineCancelled = unchecked((int)0x8027_0000);

    /// <summary>
    /// Undo record of the latest recycling delete. It is swapped with Interlocked.Exchange, so a
    /// new delete disposes the old record and an undo takes it out only once.
    /// </summary>
    private static RecycleBinDrag? _lastDelete;

    /// <summary>Absolute ID lists of Recycle Bin items, with the paths they were deleted from when known.</summary>
    public sealed class RecycleBinDrag : IDisposable
    {
        /// <summary>
        /// Each pidl is owned here and freed by Dispose. Original is null for items captured from a
        /// drag, because no source path is read there.
        /// </summary>
        internal readonly List<(nint Pidl, string? Original)> Items = new();

        public int Count => Items.Count;

        public void Dispose()
        {
            foreach (var item in Items)
                Marshal.FreeCoTaskMem(item.Pidl);
            // Clearing the list means a second Dispose frees nothing twice.
            Items.Clear();
        }
    }

    public sealed record UndoResult(int RestoredCount, IReadOnlyList<string> Folders);

    public static bool CanUndoRecycleBinDelete => _lastDelete is { Count: > 0 };

    public static bool HasRecycleBinItems(System.Windows.IDataObject data)
    {
        // The captured ID lists are only counted, then freed by the using.
        using var drag = TryCaptureDrag(data);
        return drag is { Count: > 0 };
    }

    /// <summary>Takes the items of a drag that comes out of the Recycle Bin, or null for any other drag.</summary>
    public static RecycleBinDrag? TryCaptureDrag(System.Windows.IDataObject data)
    {
        // A drag without the shell ID-list format, or with that data in a form other than a
        // stream, yields null.
        if (!data.GetDataPresent(ShellIdListFormat) || data.GetData(ShellIdListFormat) is not MemoryStream stream)
            return null;

        // The array is pinned so the native offsets below can be read from a fixed address; it is
        // unpinned in finally.
        var cida = GCHandle.Alloc(stream.ToArray(), GCHandleType.Pinned);
        try
        {
            var start = cida.AddrOfPinnedObject();
            // The data starts with the item count, followed by byte offsets. The offset at byte 4
            // leads to the parent folder's ID list, and the offset at 4 + 4 * n leads to item n's
            // ID list, relative to that parent.
            var parent = start + Marshal.ReadInt32(start, 4);
            // Only a drag whose parent folder parses to a Recycle Bin path is taken.
            if (!IsRecycleBinPath(GetName(parent, SigdnDesktopAbsoluteParsing) ?? ""))
                return null;

            var drag = new RecycleBinDrag();
            // For a drag of 3 items the offsets at bytes 8, 12 and 16 are read. ILCombine joins
            // each one with the parent into a newly allocated absolute ID list, which outlives the
            // pinned buffer.
            for (int index = 1; index <= Marshal.ReadInt32(start); index++)
                drag.Items.Add((ILCombine(parent, start + Marshal.ReadInt32(start, 4 + 4 * index)), null));
            return drag;
        }
        finally
        {
            cida.Free();
        }
    }

    /// <summary>Moves (or copies) the dragged items into the destination; returns how many arrived.</summary>
    public static Task<int> RestoreAsync(nint owner, RecycleBinDrag drag, string destination, bool copy)
        => RunSta(() =>
        {
            // The drag is disposed on the STA thread once the transfer ends, so the caller must
            // not use it after this call.
            using (drag)
                return Transfer(owner, drag, destination, copy);
        });

    /// <summary>Moves the items of the last delete to the Recycle Bin back where they were.</summary>
    public static UndoResult UndoLastDelete(nint owner)
    {
        // Taking the record out first means a second undo, or one running at the same time, finds
        // nothing.
        using var record = Interlocked.Exchange(ref _lastDelete, null);
        if (record is not { Count: > 0 })
            return new UndoResult(0, []);

        // Originals come from Delete, so they are set here. The folders are deduplicated
        // case-insensitively: C:\a\x.txt and C:\A\y.txt give one folder.
        var folders = record.Items.Select(item => Path.GetDirectoryName(item.Original)!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Blocks the calling thread until the STA thread is done. A null destination sends each
        // item back to its own original folder.
        return new UndoResult(RunSta(() => Transfer(owner, record, null, false)).GetAwaiter().GetResult(), folders);
    }

    /// <summary>Deletes the paths, to the Recycle Bin or for good; throws on failure or cancel.</summary>
    internal static void Delete(IReadOnlyList<string> paths, nint owner, bool recycle)
    {
        var operation = NewOperation(owner, recycle
            ? FofAllowUndo | FofNoConfirmation | FofWantNukeWarning | FofxRecycleOnDelete
            : FofNoConfirmation);
        // One sink per path records whether that item went through and, when it was recycled, its
        // new ID list.
        var sinks = new List<ItemSink>();
        foreach (var path in paths)
        {
            var sink = new ItemSink(path);
            operation.DeleteItem(ItemFromPath(path), sink);
            sinks.Add(sink);
        }

        try
        {
            Perform(operation);
        }
        finally
        {
            // This runs in finally so that items recycled before a cancel or failure can still be
            // undone. The record takes only sinks that got a Recycled ID list, and replacing the
            // old record disposes it.
            if (recycle)
            {
                var record = new RecycleBinDrag();
                record.Items.AddRange(sinks.Where(sink => sink.Recycled != 0).Select(sink => (sink.Recycled, sink.Original)));
                Interlocked.Exchange(ref _lastDelete, record)?.Dispose();
            }
        }
    }

    private static int Transfer(nint owner, RecycleBinDrag items, string? destination, bool copy)
    {
        // FofNoConfirmMkdir lets a missing original folder be created without asking.
        var operation = NewOperation(owner, FofAllowUndo | FofNoConfirmMkdir);
        var sinks = new List<ItemSink>();
        foreach (var (pidl, original) in items.Items)
        {
            var sink = new ItemSink(original);
            var iid = typeof(IShellItem).GUID;
            // The ID list is only read to make the item; the RecycleBinDrag still owns it.
            var item = (IShellItem)SHCreateItemFromIDList(pidl, ref iid);
            // With no destination, each item goes to the folder of its own original path.
            var folder = ItemFromPath(destination ?? Path.GetDirectoryName(original)!);
            if (copy)
                operation.CopyItem(item, folder, null, sink);
            else
                operation.MoveItem(item, folder, original == null ? null : Path.GetFileName(original), sink);
            sinks.Add(sink);
        }

        try
        {
            // A cancel is swallowed so that the count of items already moved is still returned;
            // any other failure propagates.
            Perform(operation);
        }
        catch (OperationCanceledException)
        {
        }
        return sinks.Count(sink => sink.Done);
    }

    private static IShellItem ItemFromPath(string path)
    {
        var iid = typeof(IShellItem).GUID;
        return (IShellItem)SHCreateItemFromParsingName(path, 0, ref iid);
    }

    private static IFileOperation NewOperation(nint owner, uint flags)
    {
        var operation = (IFileOperation)new FileOperation();
        operation.SetOperationFlags(flags);
        operation.SetOwnerWindow(owner);
        return operation;
    }

    private static void Perform(IFileOperation operation)
    {
        int hr = operation.PerformOperations();
        // Either cancel HRESULT, or any item the user aborted, becomes OperationCanceledException.
        // Any other failing HRESULT is thrown by ThrowExceptionForHR, which does nothing for
        // success.
        if (hr == ErrorCancelled || hr == CopyEngineCancelled || operation.GetAnyOperationsAborted())
            throw new OperationCanceledException();
        Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// Runs the work on a new STA thread, where the shell COM objects are created and used. The
    /// task carries the result or the exception back.
    /// </summary>
    private static Task<T> RunSta<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>();
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>Follows one item of a file operation: whether it succeeded and where a recycled item went.</summary>
    private sealed class ItemSink(string? original) : IFileOperationProgressSink
    {
        public string? Original { get; } = original;
        public bool Done { get; private set; }
        public nint Recycled { get; private set; }

        /// <summary>
        /// A non-negative HRESULT means the item went through.
        /// </summary>
        public void PostMoveItem(uint flags, nint item, nint folder, nint newName, int result, nint created) => Done = result >= 0;
        public void PostCopyItem(uint flags, nint item, nint folder, nint newName, int result, nint created) => Done = result >= 0;

        public void PostDeleteItem(uint flags, nint item, int result, nint created)
        {
            Done = result >= 0;
            // created is the item as it now exists in the Recycle Bin. Its ID list is kept, and
            // the RecycleBinDrag that receives it frees it.
            if (Done && created != 0 && SHGetIDListFromObject(created, out var pidl) >= 0)
                Recycled = pidl;
        }

        /// <summary>
        /// The remaining callbacks are required by the interface but carry nothing this class uses.
        /// </summary>
        public void StartOperations() { }
        public void FinishOperations(int result) { }
        public void PreRenameItem(uint flags, nint item, nint newName) { }
        public void PostRenameItem(uint flags, nint item, nint newName, int result, nint created) { }
        public void PreMoveItem(uint flags, nint item, nint folder, nint newName) { }
        public void PreCopyItem(uint flags, nint item, nint folder, nint newName) { }
        public void PreDeleteItem(uint flags, nint item) { }
        public void PreNewItem(uint flags, nint folder, nint newName) { }
        public void PostNewItem(uint flags, nint folder, nint newName, nint template, uint attributes, int result, nint created) { }
        public void UpdateProgress(uint total, uint done) { }
        public void ResetTimer() { }
        public void PauseTimer() { }
        public void ResumeTimer() { }
    }

    [ComImport, Guid("3AD05575-8857-4850-9277-11B85BDB8E09")]
    private class FileOperation
    {
    }

    [ComImport, Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        /// <summary>
        /// Methods named _Slot are placeholders that keep the native vtable positions, so the
        /// methods that are called land on the right entries; the placeholders must never be
        /// called.
        /// </summary>
        void Advise_Slot();
        void Unadvise_Slot();
        void SetOperationFlags(uint flags);
        void SetProgressMessage_Slot();
        void SetProgressDialog_Slot();
        void SetProperties_Slot();
        void SetOwnerWindow(nint owner);
        void ApplyPropertiesToItem_Slot();
        void ApplyPropertiesToItems_Slot();
        void RenameItem_Slot();
        void RenameItems_Slot();
        void MoveItem(IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName, IFileOperationProgressSink sink);
        void MoveItems_Slot();
        void CopyItem(IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName, IFileOperationProgressSink sink);
        void CopyItems_Slot();
        void DeleteItem(IShellItem item, IFileOperationProgressSink sink);
        void DeleteItems_Slot();
        void NewItem_Slot();
        /// <summary>
        /// PreserveSig hands back the raw HRESULT so Perform can tell a cancel from a failure.
        /// </summary>
        [PreserveSig]
        int PerformOperations();
        bool GetAnyOperationsAborted();
    }

    /// <summary>
    /// The method order must match the native interface exactly, because the shell calls ItemSink
    /// through this vtable.
    /// </summary>
    [ComImport, Guid("04B0F1A7-9490-44BC-96E1-4296A31252E2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        void StartOperations();
        void FinishOperations(int result);
        void PreRenameItem(uint flags, nint item, nint newName);
        void PostRenameItem(uint flags, nint item, nint newName, int result, nint created);
        void PreMoveItem(uint flags, nint item, nint folder, nint newName);
        void PostMoveItem(uint flags, nint item, nint folder, nint newName, int result, nint created);
        void PreCopyItem(uint flags, nint item, nint folder, nint newName);
        void PostCopyItem(uint flags, nint item, nint folder, nint newName, int result, nint created);
        void PreDeleteItem(uint flags, nint item);
        void PostDeleteItem(uint flags, nint item, int result, nint created);
        void PreNewItem(uint flags, nint folder, nint newName);
        void PostNewItem(uint flags, nint folder, nint newName, nint template, uint attributes, int result, nint created);
        void UpdateProgress(uint total, uint done);
        void ResetTimer();
        void PauseTimer();
        void ResumeTimer();
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception.
    /// </summary>
    [DllImport("shell32.dll", PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Interface)]
    private static extern object SHCreateItemFromIDList(nint pidl, ref Guid riid);

    [DllImport("shell32.dll")]
    private static extern int SHGetIDListFromObject(nint unknown, out nint pidl);

    /// <summary>
    /// Returns a newly allocated absolute ID list, which RecycleBinDrag.Dispose frees with
    /// Marshal.FreeCoTaskMem.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern nint ILCombine(nint parent, nint child);
}
