using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Threading.Tasks;

namespace GUI_App;

/// <summary>
/// Manages the AppValidate.exe background service lifecycle.
/// Handles starting, monitoring, and cleanup of the license validation service.
/// </summary>
public class AppValidateManager
{
    #region Fields

    private static Process? appValidateProcess;

    #endregion

    #region Public Static Methods

    /// <summary>
    /// Starts AppValidate.exe as a background service.
    /// Returns true if it started successfully, or if validation is disabled in AppConfig.
    /// </summary>
    public static async Task<bool> StartAppValidateAsync()
    {
        if (!AppConfig.EnableValidation)
            return true;

        try
        {
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var appValidatePath = Path.Combine(exeDir ?? "", "AppValidate.exe");

            if (!File.Exists(appValidatePath))
            {
                ThemedMessageBox.Show("Failed to start AppValidate.exe!\nMake sure AppValidate.exe is in the same folder.", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            appValidateProcess = Process.Start(new ProcessStartInfo
            {
                FileName = appValidatePath,
                Arguments = $"--service --app=\"{AppConfig.APP_NAME}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            await Task.Delay(2000);
            return true;
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show($"Failed to start AppValidate: {ex.Message}", "Error",
                          MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Stops the AppValidate.exe process cleanly. No-op when validation is disabled.
    /// </summary>
    public static async Task StopAppValidateAsync()
    {
        if (!AppConfig.EnableValidation)
            return;

        var process = appValidateProcess;
        appValidateProcess = null;
        if (process == null)
            return;

        try
        {
            if (!process.HasExited)
            {
                try
                {
                    await Task.WhenAny(PipeClient.ShutdownAsync(), Task.Delay(1500));
                }
                catch { }

                if (!process.HasExited)
                {
                    var exited = process.WaitForExit(500);

                    if (!exited)
                    {
                        process.Kill(true);
                    }
                }
            }
        }
        catch { }
        finally
        {
            try { process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Synchronous wrapper — used by synchronous shutdown paths.
    /// </summary>
    public static void StopAppValidate()
    {
        try
        {
            Task.Run(() => StopAppValidateAsync()).Wait(3000);
        }
        catch { }
    }

    #endregion
}
