/*
 * Copies the HashCheck program into an empty folder and runs it there, expecting exit code 1 when
 * the checked files are either absent or replaced with other content.
 */
using System.Diagnostics;
using Xunit;

namespace GUI_App.Tests;

public class HashCheckTests
{
    static readonly string[] CheckedFiles = { "GUI_App.exe", "AppValidate.exe", "GUI_App.dll" };

    /// <summary>
    /// The launcher and its runtime files are copied beside the folder's contents so the program
    /// runs from that folder; the launcher name has ".exe" only on Windows.
    /// </summary>
    static int RunFrom(string folder)
    {
        string launcher = OperatingSystem.IsWindows() ? "HashCheck.exe" : "HashCheck";
        foreach (var name in new[] { launcher, "HashCheck.dll", "HashCheck.runtimeconfig.json", "HashCheck.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));

        var start = new ProcessStartInfo(Path.Combine(folder, launcher)) { RedirectStandardInput = true, UseShellExecute = false };
        using var process = Process.Start(start)!;
        // The 30-second limit makes a hang fail the test instead of blocking the run.
        Assert.True(process.WaitForExit(30000));
        return process.ExitCode;
    }

    [Fact]
    public void Fails_when_the_checked_files_are_missing_or_differ()
    {
        using var missing = new TempFolder();
        Assert.Equal(1, RunFrom(missing.Path));

        using var changed = new TempFolder();
        foreach (var name in CheckedFiles)
            File.WriteAllText(Path.Combine(changed.Path, name), "not the vendor's build");
        Assert.Equal(1, RunFrom(changed.Path));
    }
}
