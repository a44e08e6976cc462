/*
 * Builds JSON commands and sends each one over a local named pipe to a separate service process,
 * returning that service's JSON reply. Every public helper fills a JObject with a "command" name
 * and fixed context fields, such as the validation file name, the registry path and VM flag from
 * AppConfig, and version strings. It then passes the object through SendCommandAsync. That method
 * opens a fresh connection for each call, writes the whole command, reads until the service closes
 * its side, and parses the reply. No state is shared between calls, and errors during connecting,
 * sending, reading or parsing come back as a JObject with "success" false instead of as
 * exceptions.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace GUI_App
{
    /// <summary>
    /// Client for communicating with AppValidateService via Named Pipe
    /// </summary>
    public class PipeClient
    {
        /// <summary>
        /// Send a JSON command to AppValidateService and get response
        /// </summary>
        public static async Task<JObject> SendCommandAsync(JObject command)
        {
            // Ensure support_email is in the command
            if (command["support_email"] == null)
            {
                // The key is added only when it is missing from the command, so a caller that set
                // its own value keeps it.
                command["support_email"] = "support@file-manager.example";
            }

            try
            {
                // "." targets the local machine, and InOut is needed because the same connection
                // carries the command out and the reply back. The service must have created a pipe
                // with exactly this name.
                using var client = new NamedPipeClientStream(".", "AppValidate_Pelnetia File Manager", PipeDirection.InOut);
                
                // The wait is 5000 ms; on expiry ConnectAsync throws TimeoutException, which the
                // catch below turns into an error reply.
                await client.ConnectAsync(5000); // 5 second timeout
                
                // Send command
                string commandJson = command.ToString();
                // The command goes out as raw UTF-8 bytes with no length prefix or terminator
                // appended.
                byte[] commandBytes = Encoding.UTF8.GetBytes(commandJson);
                await client.WriteAsync(commandBytes, 0, commandBytes.Length);
                
                // Read response
                using var reader = new StreamReader(client);
                // ReadToEndAsync returns only once the service stops writing and closes its end,
                // so the whole reply is read as a single JSON document.
                string responseJson = await reader.ReadToEndAsync();
                
                // An empty or non-JSON reply makes Parse throw, and that also ends up in the catch
                // as an error object.
                return JObject.Parse(responseJson);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[PipeClient] Error: {ex.Message}");
                // Every failure has this same shape, so callers should test "success" rather than
                // expect exceptions.
                return new JObject 
                { 
                    ["success"] = false, 
                    ["error"] = $"Cannot connect to AppValidate: {ex.Message}" 
                };
            }
        }

        /// <summary>
        /// Show the initializing popup (displayed until first validation completes)
        /// </summary>
        public static async Task<JObject> ShowInitializingAsync(IntPtr parentHwnd)
        {
            // IntPtr.ToString sends the handle as decimal text because JSON has no pointer type; a
            // zero handle is sent as "0".
            var command = new JObject
            {
                ["command"] = "show_initializing",
                ["parent_hwnd"] = parentHwnd.ToString(),
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Hide the initializing popup
        /// </summary>
        public static async Task<JObject> HideInitializingAsync()
        {
            // Only the command name is sent; no validation context travels with this request.
            var command = new JObject
            {
                ["command"] = "hide_initializing"
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Show terms and privacy policy popup
        /// </summary>
        public static async Task<JObject> ShowTermsAndPrivacyAsync(string termsInfo)
        {
            // The terms text is sent along with the same validation file, registry path, VM flag
            // and required version that the activation commands carry.
            var command = new JObject
            {
                ["command"] = "show_terms_privacy",
                ["terms_info"] = termsInfo,
                ["validation_file"] = "Pelnetia_File_Manager.json",
                ["registry_path"] = AppConfig.REGISTRY_PATH,
                ["allow_vm"] = AppConfig.AllowVM,
                ["required_app_version"] = "1.0.0.0"
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Check if terms have been accepted
        /// </summary>
        public static async Task<JObject> CheckTermsAcceptedAsync()
        {
            var command = new JObject
            {
                ["command"] = "check_terms_accepted",
                ["registry_path"] = AppConfig.REGISTRY_PATH
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Check activation and trial status
        /// </summary>
        public static async Task<JObject> CheckActivationAndTrialAsync()
        {
            // transform_shift is fixed at 3 here and in the payment, activation-code and
            // offline-activation commands, so these four must be changed together.
            var command = new JObject
            {
                ["command"] = "check_activation_and_trial",
                ["validation_file"] = "Pelnetia_File_Manager.json",
                ["registry_path"] = AppConfig.REGISTRY_PATH,
                ["transform_shift"] = 3,
                ["allow_vm"] = AppConfig.AllowVM,
                ["required_app_version"] = "1.0.0.0"
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Create user and start trial
        /// </summary>
        public static async Task<JObject> CreateUserAsync(string username)
        {
            // Unlike the other licensing commands, this one sends no registry_path.
            var command = new JObject
            {
                ["command"] = "create_user",
                ["username"] = username,
                ["validation_file"] = "Pelnetia_File_Manager.json",
                ["allow_vm"] = AppConfig.AllowVM,
                ["required_app_version"] = "1.0.0.0"
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Process payment and generate activation code
        /// </summary>
        public static async Task<JObject> ProcessPaymentAsync(IntPtr parentHwnd)
        {
            // The success and cancel URLs are read from AppConfig at the moment of each call, not
            // cached.
            var command = new JObject
            {
                ["command"] = "process_payment",
                ["parent_hwnd"] = parentHwnd.ToString(),
                ["validation_file"] = "Pelnetia_File_Manager.json",
                ["registry_path"] = AppConfig.REGISTRY_PATH,
                ["transform_shift"] = 3,
                ["success_url"] = AppConfig.GetSuccessUrl(),
                ["cancel_url"] = AppConfig.GetCancelUrl(),
                ["allow_vm"] = AppConfig.AllowVM,
                ["required_app_version"] = "1.0.0.0"
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Validate activation code
        /// </summary>
        public static async Task<JObject> ValidateActivationCodeAsync(string activationCode)
        {
            var command = new JObject
            {
                ["command"] = "validate_activation_code",
                ["activation_code"] = activationCode,
                ["validation_file"] = "Pelnetia_File_Manager.json",
                ["registry_path"] = AppConfig.REGISTRY_PATH,
                ["transform_shift"] = 3,
                ["allow_vm"] = AppConfig.AllowVM,
                ["required_app_version"] = "1.0.0.0"
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Show offline activation dialog
        /// </summary>
        public static async Task<JObject> ShowOfflineActivationDialogAsync(IntPtr parentHwnd)
        {
            var command = new JObject
            {
                ["command"] = "show_offline_activation",
                ["parent_hwnd"] = parentHwnd.ToString(),
                ["registry_path"] = AppConfig.REGISTRY_PATH,
                ["transform_shift"] = 3,
                ["validation_file"] = "Pelnetia_File_Manager.json",
                ["success_url"] = AppConfig.GetSuccessUrl(),
                ["cancel_url"] = AppConfig.GetCancelUrl(),
                ["allow_vm"] = AppConfig.AllowVM,
                ["required_app_version"] = "1.0.0.0"
            };
            
            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Check for updates
        /// </summary>
        public static async Task<JObject> CheckForUpdatesAsync()
        {
            // This command sends optional_app_version where the others send required_app_version.
            var command = new JObject
            {
                ["command"] = "check_for_updates",
                ["validation_file"] = "Pelnetia_File_Manager.json",
                ["optional_app_version"] = "1.0.0.0"
            };

            return await SendCommandAsync(command);
        }

        /// <summary>
        /// Shutdown the service
        /// </summary>
        public static async Task ShutdownAsync()
        {
            var command = new JObject
            {
                ["command"] = "shutdown"
            };
            
            // The reply is discarded, and because SendCommandAsync never throws on pipe errors,
            // this completes even when the service is not running.
            await SendCommandAsync(command);
        }
    }
}
