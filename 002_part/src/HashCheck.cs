/*
 * Checks that files next to the running executable match stored digests. It returns exit code 0
 * when every file matches and 1 when any file is missing, unreadable or different. Main finds the
 * directory and hashes each file with SHA-256 through ComputeFileHash. It passes the lowercase hex
 * through TransformHash before comparing, so the stored values are transformed digests. When any
 * stored value is empty, Main instead lists the transformed digests and copies them to the
 * clipboard through the Win32 calls in NativeMethods.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

class Program
{
    static int Main(string[] args)
    {
        // Falls back to the application base directory when the process path is unavailable.
        string exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;

        var targets = new[]
    {
    (file: "G" + "UI" + "_A" + "pp" + "." + "e" + "x" + "e",      expectedHash: "14125ff89b3ca0cf857452368bd695ba497b1fb0925769b2322a869e412f6217"),
    (file: "A" + "pp" + "V" + "a" + "l" + "i" + "d" + "a" + "t" + "e" + "." + "e" + "x" + "e", expectedHash: "325b4a0104621b2a32ec53a5eb160785741bb1d718d9d788924c83b549034541"),
    (file: "G" + "UI" + "_A" + "pp" + "." + "d" + "l" + "l",      expectedHash: "98bbc76123b614464024f4168ae1a12a4cbb4e59fc7ec50a7c49874e00ccf0ff")
    };

        // An empty expected value switches to listing mode, which reports each transformed digest
        // and returns 0 without comparing anything.
        if (targets.Any(t => string.IsNullOrEmpty(t.expectedHash)))
        {
            var sb = new StringBuilder();
            foreach (var target in targets)
            {
                var hash = ComputeFileHash(Path.Combine(exeDir, target.file));
                var displayed = hash == null ? "FILE NOT FOUND" : TransformHash(hash, 777);
                sb.AppendLine($"{target.file} {displayed}");
            }

            var output = sb.ToString();
            // When input is redirected, ReadKey cannot wait for a key press, so the listing is
            // shown in a message box instead.
            if (!Console.IsInputRedirected)
            {
                Console.Write(output);
                Console.WriteLine(CopyToClipboard(output) ? "\nCopied to clipboard." : "\nClipboard unavailable - see output above.");
                Console.WriteLine("\nPress any key to exit...");
                Console.ReadKey();
            }
            else
            {
                var copied = CopyToClipboard(output);
                NativeMethods.MessageBoxW(
                    IntPtr.Zero,
                    copied ? output + "\n\nCopied to clipboard." : output,
                    "HashCheck",
                    copied ? NativeMethods.MB_ICONINFORMATION : NativeMethods.MB_ICONERROR);
            }
            return 0;
        }

        // Checking existence first fails fast on a missing file before any hashing work starts.
        foreach (var target in targets)
        {
            if (!File.Exists(Path.Combine(exeDir, target.file)))
                return 1;
        }

        // Each parallel iteration writes only its own slot, so the array needs no locking, and a
        // null slot marks a file that could not be read.
        var hashes = new string?[targets.Length];
        Parallel.For(0, targets.Length, i =>
        {
            var hash = ComputeFileHash(Path.Combine(exeDir, targets[i].file));
            hashes[i] = hash == null ? null : TransformHash(hash, 777);
        });

        for (int i = 0; i < targets.Length; i++)
        {
            if (hashes[i] == null)
                return 1;
            // The comparison ignores case, so the stored values may be written in upper or lower
            // case.
            if (!hashes[i]!.Equals(targets[i].expectedHash, StringComparison.OrdinalIgnoreCase))
                return 1;
        }

        return 0;
    }

    // --- Helper Functions ---

    static string? ComputeFileHash(string filePath)
    {
        // Any failure to open or read the file yields null, which Main treats the same as a
        // missing file.
        try
        {
            using SHA256 sha256 = SHA256.Create();
            using FileStream fileStream = File.OpenRead(filePath);
            return Convert.ToHexString(sha256.ComputeHash(fileStream)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rotates a hex character within its own range: digits wrap modulo 10, letters modulo 6, and
    /// other characters pass through unchanged. For example, 'e' with shift 3 gives (4+3)%6=1,
    /// which is 'b', and '8' with shift 5 gives 13%10=3, which is '3'.
    /// </summary>
    static char ShiftHexChar(char c, int shift)
    {
        if (c >= '0' && c <= '9')
            return (char)((c - '0' + shift) % 10 + '0');
        if (c >= 'a' && c <= 'f')
            return (char)((c - 'a' + shift) % 6 + 'a');
        if (c >= 'A' && c <= 'F')
            return (char)((c - 'A' + shift) % 6 + 'A');
        return c;
    }

    static string TransformHash(string hash, int transformShift)
    {
        var result = new StringBuilder(hash.Length);
        for (int i = 0; i < hash.Length; i++)
        {
            // The shift grows with the position and restarts after transformShift characters. For
            // a 64-character digest and a transformShift of 777, the shifts run from 1 to 64.
            int shift = i % transformShift + 1;
            result.Append(ShiftHexChar(hash[i], shift));
        }
        return result.ToString();
    }

    static bool CopyToClipboard(string text)
    {
        // The console window becomes the clipboard owner, and its handle may be zero when there is
        // no console.
        if (!NativeMethods.OpenClipboard(NativeMethods.GetConsoleWindow()))
            return false;

        try
        {
            NativeMethods.EmptyClipboard();
            // Reserves two bytes per UTF-16 character plus two bytes for the terminating null.
            var allocSize = (text.Length + 1) * 2;
            var h = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, allocSize);
            if (h == IntPtr.Zero)
                return false;

            var p = NativeMethods.GlobalLock(h);
            if (p == IntPtr.Zero)
            {
                NativeMethods.GlobalFree(h);
                return false;
            }

            Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
            // Writes the terminating null character at byte offset Length*2, just past the copied
            // text.
            Marshal.WriteInt16(p, text.Length * 2, 0);
            NativeMethods.GlobalUnlock(h);

            // After a successful handover the system owns the memory, so the block is freed only
            // when SetClipboardData fails.
            var result = NativeMethods.SetClipboardData(NativeMethods.CF_UNICODETEXT, h);
            if (result == IntPtr.Zero)
            {
                NativeMethods.GlobalFree(h);
                return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs after every path that opened the clipboard, including the early returns and the
            // caught failures.
            NativeMethods.CloseClipboard();
        }
    }
}

/// <summary>
/// Win32 clipboard, global memory, console window and message box entry points used by Program.
/// </summary>
static class NativeMethods
{
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int MessageBoxW(IntPtr hWnd, string lpText, string lpCaption, uint uType);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetConsoleWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalAlloc(uint uFlags, int dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr GlobalFree(IntPtr hMem);

    /// <summary>
    /// These are the standard Win32 values for the Unicode text clipboard format, movable global
    /// memory and the error and information message box icons.
    /// </summary>
    public const uint CF_UNICODETEXT = 13;
    public const uint GMEM_MOVEABLE = 0x0002;
    public const uint MB_ICONERROR = 0x10;
    public const uint MB_ICONINFORMATION = 0x40;
}
