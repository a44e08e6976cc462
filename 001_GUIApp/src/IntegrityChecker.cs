using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace GUI_App;

/// <summary>
/// Launches HashCheck.exe to verify file integrity before validation starts.
/// </summary>
public class IntegrityChecker
{
    /// <summary>
    /// Set to true to enable hash checking, false to disable.
    /// </summary>
    private static readonly bool ENABLE_HASH_CHECK = true;

    #region Public Methods

    /// <summary>
    /// Runs HashCheck.exe and waits asynchronously for it to finish.
    /// Skips silently (returns true) when validation is disabled or ENABLE_HASH_CHECK is false.
    /// </summary>
    /// <returns>True if validation completed successfully or was skipped, false otherwise.</returns>
    public static async Task<bool> LaunchIntegrityCheckerAsync()
    {
        // Entire validation system at module level gate
        if (!AppConfig.EnableValidation)
        {
            return true;
        }

        if (!ENABLE_HASH_CHECK)
            return true;

        try
        {
            // Get the directory where the current executable is located
            string? exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string hashCheckPath = Path.Combine(exeDir ?? "", "HashCheck.exe");

            // Check if HashCheck.exe exists
            if (!File.Exists(hashCheckPath))
            {
                return false; // HashCheck.exe not found
            }

            // Create process start info
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = hashCheckPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden, // Run hidden - console only
                WorkingDirectory = exeDir
            };

            // Start the process and wait for it to exit
            using (Process? process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return false; // Failed to start process
                }

                // Wait asynchronously for process to complete
                await process.WaitForExitAsync();

                // Return true if exit code is 0 (success)
                return process.ExitCode == 0;
            }
        }
        catch (Exception)
        {
            // If anything goes wrong, fail-safe: don't run the app
            return false;
        }
    }

    #endregion
}
