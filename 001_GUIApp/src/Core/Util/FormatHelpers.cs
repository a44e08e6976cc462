/*
 * Builds display text for drives and byte counts: a drive's label, root, combined name, type,
 * free-space text and used percentage, plus a byte formatter that scales to the largest fitting
 * unit up to PB. Drive queries that throw fall back to default text or zero instead of
 * propagating.
 */
using System;
using System.IO;

namespace GUI_App.Core.Util
{
    public static class DriveInfoFormatter
    {
        /// <summary>
        /// Returns the volume label when it can be read and is not blank; reading it can throw for
        /// a drive that is not ready, and then the type text below is used.
        /// </summary>
        public static string GetLabel(DriveInfo drive)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(drive.VolumeLabel))
                    return drive.VolumeLabel;
            }
            catch
            {
            }

            return drive.DriveType switch
            {
                DriveType.Fixed => "Local Disk",
                DriveType.Removable => "Removable Disk",
                DriveType.Network => "Network Drive",
                DriveType.CDRom => "DVD Drive",
                DriveType.Ram => "RAM Disk",
                _ => "Drive"
            };
        }

        /// <summary>
        /// Drops trailing separators, so the root "C:\" becomes "C:" and the display name reads
        /// "Local Disk (C:)".
        /// </summary>
        public static string GetRootLabel(DriveInfo drive)
            => drive.RootDirectory.FullName.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

        public static string GetDisplayName(DriveInfo drive)
            => $"{GetLabel(drive)} ({GetRootLabel(drive)})";

        public static string GetTypeText(DriveInfo drive)
            => drive.DriveType switch
            {
                DriveType.Fixed => "Local Disk",
                DriveType.Removable => "Removable Disk",
                DriveType.Network => "Network Drive",
                DriveType.CDRom => "DVD Drive",
                DriveType.Ram => "RAM Disk",
                _ => "Drive"
            };

        public static string GetFreeSpaceText(DriveInfo drive)
        {
            try
            {
                if (!drive.IsReady) return "Not ready";
                long total = drive.TotalSize;
                long free = drive.AvailableFreeSpace;
                return $"{SizeFormatter.Format(free)} free of {SizeFormatter.Format(total)}";
            }
            catch
            {
                return "Not ready";
            }
        }

        /// <summary>
        /// For example, 500 GB total with 125 GB free gives 75; a drive that is not ready, a zero
        /// total or any exception gives 0.
        /// </summary>
        public static double GetUsedPercent(DriveInfo drive)
        {
            try
            {
                if (!drive.IsReady) return 0;
                long total = drive.TotalSize;
                long free = drive.AvailableFreeSpace;
                return total > 0 ? (1 - (double)free / total) * 100.0 : 0;
            }
            catch
            {
                return 0;
            }
        }
    }
    public static class SizeFormatter
    {
        /// <summary>
        /// Divides by 1024 until the value is below 1024 or PB is reached, and values under 100
        /// keep one optional decimal; 1536 gives "1.5 KB", and 150,000 becomes 146.48, shown as
        /// "146 KB".
        /// </summary>
        public static string Format(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";

            string[] units = ["KB", "MB", "GB", "TB", "PB"];

            double value = bytes;
            int unit = -1;

            do
            {
                value /= 1024.0;
                unit++;
            }
            while (value >= 1024 && unit < units.Length - 1);

            return value < 100
                ? $"{value:0.#} {units[unit]}"
                : $"{value:0} {units[unit]}";
        }
    }
}
