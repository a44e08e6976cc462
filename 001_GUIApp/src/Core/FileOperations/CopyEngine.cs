/*
 * Copies or moves files and folders into a destination folder, with no UI. GetConflictInfo is a
 * dry run that lists clashing targets and items that would land inside themselves, without
 * changing anything. Run skips items that would land inside themselves, sums the file count into
 * Job.Total, then hands each item to a Job, which walks folders recursively and applies
 * CopyOptions. Job's counters are shared by every recursive call, so progress covers the whole
 * batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GUI_App.Core.FileOperations;

/// <summary>Progress of a copy or move: files done, files in all, the file being handled.</summary>
public sealed record CopyProgress(int FilesDone, int FilesTotal, string CurrentPath);

/// <summary>Copies or moves files and folders into a folder (no UI).</summary>
public static class CopyEngine
{
    /// <summary>Finds the files that already exist at the destination and the sources that would land in themselves; null when there are none.</summary>
    public static FileConflictInfo? GetConflictInfo(
        IReadOnlyList<string> sources,
        string destination,
        bool isCut,
        CancellationToken cancellationToken)
    {
        var existing = new List<string>();
        var intoItself = new List<string>();
        // A copy that lands on its own path is not listed as a clash, because Run gives it a new
        // name.
        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = GetTarget(source, destination);
            if (IsIntoItself(source, target, destination, isCut))
                intoItself.Add(source);
            else if (!SamePath(source, target))
                CollectExisting(source, target, existing, cancellationToken);
        }

        // Null means the paste can go ahead without asking the user anything.
        return existing.Count == 0 && intoItself.Count == 0
            ? null
            : new FileConflictInfo(destination, existing, intoItself);
    }

    /// <summary>Copies or moves the sources into the destination; throws OperationCanceledException when cancelled.</summary>
    public static void Run(
        IReadOnlyList<string> sources,
        string destination,
        bool isCut,
        CopyOptions options,
        IProgress<CopyProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Two passes: first the work list and Total are built, so progress has a fixed total
        // before any file is touched.
        var job = new Job(isCut, options, progress, cancellationToken);
        var work = new List<(string Source, string Target)>();
        foreach (var source in sources)
        {
            var target = GetTarget(source, destination);
            if (IsIntoItself(source, target, destination, isCut))
                continue;

            // A copy into its own folder keeps both.
            if (SamePath(source, target))
                target = GetAvailablePath(target);

            work.Add((source, target));
            // A folder counts its files at every depth, and a file counts as 1.
            job.Total += Directory.Exists(source) ? CountFiles(source) : 1;
        }

        foreach (var (source, target) in work)
        {
            if (Directory.Exists(source))
                job.TransferFolder(source, target);
            else
                job.TransferFile(source, target);
        }
    }

    /// <summary>
    /// Holds the running counts for one Run; the recursive TransferFolder and TransferFile calls
    /// all add to the same _done.
    /// </summary>
    private sealed class Job(bool isCut, CopyOptions options, IProgress<CopyProgress>? progress, CancellationToken token)
    {
        public int Total;
        private int _done;

        /// <summary>Returns true when the whole folder reached the target.</summary>
        public bool TransferFolder(string source, string target)
        {
            token.ThrowIfCancellationRequested();
            // Returning false marks the parent as incomplete, so a move does not delete a source
            // that still holds this folder.
            if (options.SkipEmptyFolders && CountFiles(source) == 0)
                return false;

            // A folder never replaces a file: it is kept beside it or left where it is.
            if (File.Exists(target))
            {
                // A null resolution also skips here; the skipped files are still counted so
                // progress still reaches Total.
                if (options.PreResolvedConflict != ConflictResolution.KeepBoth)
                {
                    _done += CountFiles(source);
                    return false;
                }
                target = GetAvailablePath(target);
            }

            // The whole folder is moved in one rename only when nothing may be left behind and no
            // merge is needed, and only on the same volume root, because Directory.Move cannot
            // cross volumes.
            if (isCut && !options.SkipEmptyFolders && !Directory.Exists(target) &&
                string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase))
            {
                // The files are counted before the move, while the source still exists.
                int count = CountFiles(source);
                progress?.Report(new CopyProgress(_done, Total, source));
                Directory.Move(source, target);
                _done += count;
                return true;
            }

            Directory.CreateDirectory(target);
            // Subfolders are handled before files. "&=" still calls each transfer after a failure,
            // so every child is tried.
            bool complete = true;
            foreach (var folder in Directory.GetDirectories(source))
                complete &= TransferFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            foreach (var file in Directory.GetFiles(source))
                complete &= TransferFile(file, Path.Combine(target, Path.GetFileName(file)));

            // A moved folder goes only once everything in it is in place.
            if (isCut && complete)
                Directory.Delete(source);
            return complete;
        }

        /// <summary>Returns true when the file reached the target.</summary>
        public bool TransferFile(string source, string target)
        {
            // Progress is reported before the file is handled, with the count of files finished so
            // far.
            progress?.Report(new CopyProgress(_done, Total, source));
            token.ThrowIfCancellationRequested();
            // The count goes up before the conflict check, so skipped files still move progress
            // forward.
            _done++;
            if (File.Exists(target) || Directory.Exists(target))
            {
                // Example: with Replace and a folder at the target, the file is skipped; with
                // KeepBoth, "a.txt" becomes "a (2).txt".
                var resolution = options.PreResolvedConflict ?? ConflictResolution.Skip;
                // A file never replaces a folder.
                if (resolution == ConflictResolution.Skip || (resolution == ConflictResolution.Replace && Directory.Exists(target)))
                    return false;
                if (resolution == ConflictResolution.KeepBoth)
                    target = GetAvailablePath(target);
            }

            // "overwrite: true" is what lets Replace take effect; after a KeepBoth rename, the
            // target name is a free one.
            if (isCut)
                File.Move(source, target, overwrite: true);
            else
                File.Copy(source, target, overwrite: true);
            return true;
        }
    }

    /// <summary>
    /// A file, or a folder that lands on a file, clashes if anything exists at its target; a folder
    /// that lands on an existing folder is searched entry by entry, and a missing target adds
    /// nothing.
    /// </summary>
    private static void CollectExisting(string source, string target, List<string> existing, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Directory.Exists(source) || File.Exists(target))
        {
            if (File.Exists(target) || Directory.Exists(target))
                existing.Add(target);
            return;
        }

        if (!Directory.Exists(target))
            return;

        // An existing folder is merged: what clashes is inside it.
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
            CollectExisting(entry, Path.Combine(target, Path.GetFileName(entry)), existing, token);
    }

    /// <summary>
    /// Trimming the trailing separator keeps "C:\a\b\" resolving to the name "b" rather than "".
    /// </summary>
    private static string GetTarget(string source, string destination)
        => Path.Combine(destination, Path.GetFileName(Path.TrimEndingDirectorySeparator(source)));

    // The destination is the source or inside it, or a cut item is already in the destination.
    private static bool IsIntoItself(string source, string target, string destination, bool isCut)
    {
        // The separator appended in the StartsWith check stops "C:\data" from matching "C:\data2".
        var sourcePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        var destinationPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        return SamePath(sourcePath, destinationPath) ||
            destinationPath.StartsWith(sourcePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            (isCut && SamePath(source, target));
    }

    /// <summary>
    /// Compares full paths with trailing separators trimmed and case ignored, so "dir" and "DIR\"
    /// compare equal.
    /// </summary>
    private static bool SamePath(string first, string second)
        => string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
            StringComparison.OrdinalIgnoreCase);

    private static int CountFiles(string folder)
        => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count();

    /// <summary>
    /// Numbering starts at 2 and counts up until neither a file nor a folder has the name; a folder
    /// keeps its whole name, and a file keeps its extension at the end, so "report.txt" becomes
    /// "report (2).txt".
    /// </summary>
    private static string GetAvailablePath(string path)
    {
        bool isFolder = Directory.Exists(path);
        var folder = Path.GetDirectoryName(path)!;
        var name = isFolder ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        var extension = isFolder ? string.Empty : Path.GetExtension(path);
        for (int number = 2; ; number++)
        {
            var candidate = Path.Combine(folder, $"{name} ({number}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
    }
}
