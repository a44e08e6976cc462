/*
 * Starts AppValidate in service mode and talks to it through PipeClient, whose replies are read as
 * keyed values with "success" and "error". The service refuses both activation requests and exits
 * with code 0 after ShutdownAsync. With no service running, the client returns a failure reply
 * instead of throwing.
 */
using System.Diagnostics;
using Xunit;

namespace GUI_App.Tests;

public class PipeClientTests
{
    /// <summary>
    /// The returned process is owned by the caller, which disposes it and kills it if needed.
    /// </summary>
    static Process StartService()
    {
        string launcher = OperatingSystem.IsWindows() ? "AppValidate.exe" : "AppValidate";
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, launcher)) { UseShellExecute = false };
        start.ArgumentList.Add("--service");
        start.ArgumentList.Add("--app=" + AppConfig.APP_NAME);
        return Process.Start(start)!;
    }

    [Fact]
    public async Task The_stand_in_refuses_activation_and_ends_on_shutdown()
    {
        using var service = StartService();
        try
        {
            var check = await PipeClient.CheckActivationAndTrialAsync();
            Assert.False((bool)check["success"]!);
            Assert.StartsWith("Refused", (string?)check["error"]);

            // A zero handle is passed as the window argument.
            var offline = await PipeClient.ShowOfflineActivationDialogAsync(IntPtr.Zero);
            Assert.False((bool)offline["success"]!);
            Assert.StartsWith("Refused", (string?)offline["error"]);
            Assert.Null(offline["activation_code"]);

            await PipeClient.ShutdownAsync();
            Assert.True(service.WaitForExit(5000));
            Assert.Equal(0, service.ExitCode);
        }
        finally
        {
            // This runs even when an assertion fails, so the service process is not left running.
            if (!service.HasExited)
                service.Kill();
        }
    }

    [Fact]
    public async Task Reports_that_it_cannot_connect_when_no_service_runs()
    {
        // The reply carries an error only while no AppValidate service is up; the other test shuts
        // down or kills its own service.
        var reply = await PipeClient.CheckTermsAcceptedAsync();
        Assert.False((bool)reply["success"]!);
        Assert.StartsWith("Cannot connect to AppValidate", (string?)reply["error"]);
    }
}
