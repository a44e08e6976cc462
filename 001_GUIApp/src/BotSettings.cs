/*
 * Stores a bot's Discord-style settings in the current user's registry and reads and writes
 * per-server settings files written as a JavaScript module. BotSettings keeps plain values as
 * registry strings, and keeps the token encrypted with Windows DPAPI and Base64-encoded under the
 * same key. ServerSettingsFile turns a Values object into a "module.exports = { key: 'value', ...
 * }" file and parses it back line by line with a regex. Escape and Unescape have to stay in step
 * so that every value keeps to one line and survives a save and reload. CrownMissionDefaults is a
 * fixed table of mission names, each with three display strings chosen by difficulty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace GUI_App
{
    /// <summary>
    /// A fixed table of 15 named missions, each with one display string per difficulty; the strings
    /// are kept as text and are never parsed here.
    /// </summary>
    internal static class CrownMissionDefaults
    {
        /// <summary>
        /// An immutable row of the table: a name plus the Easy, Normal and Hard strings passed to
        /// the constructor.
        /// </summary>
        internal sealed class Mission
        {
            internal Mission(string name, string easy, string normal, string hard)
            {
                Name = name;
                Easy = easy;
                Normal = normal;
                Hard = hard;
            }

            public string Name { get; }
            public string Easy { get; }
            public string Normal { get; }
            public string Hard { get; }
        }

        /// <summary>
        /// The order of this array is the order callers see; the entries are built once when the
        /// class is first used.
        /// </summary>
        internal static readonly Mission[] Missions =
        {
            new Mission("Anubis",        "600.000 - 40:00", "700.000 - 40:00", "700.000 - 38:00"),
            new Mission("Black out",     "140.000 - 30:00", "150.000 - 26:00", "160.000 - 26:00"),
            new Mission("Black shark",   "278.872 - 35:12", "303.596 - 36:26", "333.955 - 42:47"),
            new Mission("Sunrise",       "96.663 - 48:05",  "155.580 - 01:31:50", "155.580 - 01:31:50"),
            new Mission("Pripyt",        "240.000 - 35:00", "250.000 - 35:00", "250.000 - 35:00"),
            new Mission("Ice Breaker",   "650.000 - 34:00", "700.000 - 34:00", "800.000 - 30:00"),
            new Mission("Earth shaker",  "1.520.000 - 40:00", "1.566.000 - 38:30", "1.513.000 - 36:00"),
            new Mission("Cyber horde",   "194.000 - 28:00", "243.000 - 28:00", "267.300 - 28:00"),
            new Mission("Blackwood",     "500.000 - 19:00", "500.000 - 19:00", "500.000 - 19:00"),
            new Mission("Villa Valhalla","900.000 - 40:00", "900.000 - 40:00", "900.000 - 40:00"),
            new Mission("Heist",         "250.000 - 23:30", "250.000 - 23:30", "250.000 - 23:30"),
            new Mission("Swarm",         "1.000.000 - 35:00", "1.000.000 - 33:00", "1.000.000 - 33:00"),
            new Mission("HQ",            "650.000 - 55:00", "750.000 - 52:00", "770.000 - 49:00"),
            new Mission("Hydra",         "450.000 - 27:00", "450.000 - 27:00", "450.000 - 27:00"),
            new Mission("Mars",          "000.000 - 00:00", "000.000 - 00:00", "000.000 - 00:00")
        };
    }

    /// <summary>
    /// Each property reads or writes the registry on every access, with no caching, so a set is
    /// visible to the next get at once.
    /// </summary>
    public static class BotSettings
    {
        /// <summary>
        /// These are registry value names under AppConfig.REGISTRY_PATH, not the settings
        /// themselves.
        /// </summary>
        private const string TokenValue = "BotToken";
        private const string ClientIdValue = "BotClientId";
        private const string OwnerIdValue = "BotOwnerId";
        private const string GuildIdValue = "BotGuildId";
        private const string GuildNameValue = "BotGuildName";

        /// <summary>
        /// The token goes through DPAPI, so it can only be read back by the same Windows user, and
        /// only on the machine that wrote it.
        /// </summary>
        public static string Token
        {
            get { return ReadProtected(TokenValue); }
            set { WriteProtected(TokenValue, value); }
        }

        /// <summary>
        /// The IDs and guild name are stored as plain registry strings.
        /// </summary>
        public static string ClientId
        {
            get { return ReadPlain(ClientIdValue); }
            set { WritePlain(ClientIdValue, value); }
        }

        public static string OwnerId
        {
            get { return ReadPlain(OwnerIdValue); }
            set { WritePlain(OwnerIdValue, value); }
        }

        public static string GuildId
        {
            get { return ReadPlain(GuildIdValue); }
            set { WritePlain(GuildIdValue, value); }
        }

        public static string GuildName
        {
            get { return ReadPlain(GuildNameValue); }
            set { WritePlain(GuildNameValue, value); }
        }

        /// <summary>
        /// Returns "" when the key is missing, the value is missing, or the read throws, so callers
        /// never see null.
        /// </summary>
        private static string ReadPlain(string name)
        {
            try
            {
                // A value of a non-string registry type fails the "as string" cast and is also
                // read as "".
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AppConfig.REGISTRY_PATH))
                    return key != null ? key.GetValue(name) as string ?? "" : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, so the first save works on a clean profile;
        /// unlike ReadPlain, exceptions here reach the caller.
        /// </summary>
        private static void WritePlain(string name, string value)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AppConfig.REGISTRY_PATH))
            {
                if (key == null)
                    return;

                // An empty or null value removes the registry value instead of storing "", and
                // DeleteValue with false does not throw when the value is already gone.
                if (string.IsNullOrEmpty(value))
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Reverses WriteProtected: reads the Base64 text, decodes it, decrypts it with DPAPI and
        /// turns the bytes into UTF-8; any failure, such as bad Base64 or data from another user,
        /// gives "".
        /// </summary>
        private static string ReadProtected(string name)
        {
            string stored = ReadPlain(name);
            if (string.IsNullOrEmpty(stored))
                return "";

            try
            {
                // The steps run in the reverse order of WriteProtected.
                return Encoding.UTF8.GetString(Unprotect(System.Convert.FromBase64String(stored)));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of the value, then Base64-encodes them so the binary result
        /// fits in a string registry value.
        /// </summary>
        private static void WriteProtected(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                WritePlain(name, "");
                return;
            }

            try
            {
                WritePlain(name, System.Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value))));
            }
            catch
            {
                // When encryption fails, the stored token is removed rather than left holding an
                // older value.
                WritePlain(name, "");
            }
        }

        /// <summary>
        /// Copies the managed bytes into unmanaged memory, because DATA_BLOB holds a pointer and a
        /// length rather than a managed array.
        /// </summary>
        private static byte[] Protect(byte[] data)
        {
            // The input buffer is freed in the outer finally even when the native call fails or
            // throws.
            System.IntPtr input = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(data, 0, input, data.Length);
                NativeMethods.DATA_BLOB inBlob = new NativeMethods.DATA_BLOB();
                inBlob.cbData = data.Length;
                inBlob.pbData = input;

                NativeMethods.DATA_BLOB outBlob;
                // With flags 0 and no extra entropy, the data is bound to the current Windows
                // user; the text argument is only a description stored inside the encrypted blob.
                if (!NativeMethods.CryptProtectData(ref inBlob, "BestDiscordBot", System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, 0, out outBlob))
                    throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                try
                {
                    byte[] result = new byte[outBlob.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                    return result;
                }
                finally
                {
                    // The output buffer is allocated by the native API, so it is freed with
                    // LocalFree after its bytes are copied out, not with FreeHGlobal.
                    NativeMethods.LocalFree(outBlob.pbData);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(input);
            }
        }

        /// <summary>
        /// Mirrors Protect; a blob that cannot be decrypted raises Win32Exception, which
        /// ReadProtected turns into "".
        /// </summary>
        private static byte[] Unprotect(byte[] data)
        {
            System.IntPtr input = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(data, 0, input, data.Length);
                NativeMethods.DATA_BLOB inBlob = new NativeMethods.DATA_BLOB();
                inBlob.cbData = data.Length;
                inBlob.pbData = input;

                NativeMethods.DATA_BLOB outBlob;
                // The description and entropy are not asked for here; decryption needs only the
                // blob and the same user context.
                if (!NativeMethods.CryptUnprotectData(ref inBlob, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, 0, out outBlob))
                    throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                try
                {
                    byte[] result = new byte[outBlob.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                    return result;
                }
                finally
                {
                    NativeMethods.LocalFree(outBlob.pbData);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(input);
            }
        }
    }

    /// <summary>
    /// A settings file holds one JavaScript object whose properties are all single-quoted strings,
    /// one property per line; that layout is what FieldRegex depends on when reading it back.
    /// </summary>
    public static class ServerSettingsFile
    {
        /// <summary>
        /// Every setting is kept as a string, with flags as "true" or "false" and lists as
        /// newline-joined text, so values pass between file and UI unconverted.
        /// </summary>
        public sealed class Values
        {
            /// <summary>
            /// These initializers are the values used when the file is missing or does not name a
            /// field.
            /// </summary>
            public string Prefix { get; set; } = "!!";
            public string ServerId { get; set; } = "";
            public string ActivationKey { get; set; } = "launcher";
            public string OwnerId { get; set; } = "";
            public string WelcomeChannelId { get; set; } = "";
            public string PrivateChannelId { get; set; } = "";
            public string GreetingEnabled { get; set; } = "true";
            public string BadWordsEnabled { get; set; } = "true";
            public string WelcomeEnabled { get; set; } = "true";
            public string AntiSpamEnabled { get; set; } = "true";
            public string LevelSystemEnabled { get; set; } = "true";
            public string AccountActivationEnabled { get; set; } = "true";
            public string AntiSpamChannels { get; set; } = "";
            public string AntiSpamMaxMessages { get; set; } = "5";
            public string AntiSpamWindowSeconds { get; set; } = "5";
            public string AntiSpamLinkThreshold { get; set; } = "2";
            public string AntiSpamTimeoutMinutes { get; set; } = "2";
            public string AntiSpamLinkTimeoutHours { get; set; } = "48";
            public string AntiSpamExemptRoles { get; set; } = "";
            public string AntiSpamExemptUsers { get; set; } = "";
            public string AntiSpamExemptManageMessages { get; set; } = "true";
            public string BadWordsContains { get; set; } = "";
            public string BadWordsExact { get; set; } = "";
            public string ChatChannels { get; set; } = "";
            public string WarfaceMissions { get; set; } = "";
            /// <summary>
            /// The per-greeting and per-command maps use ordinal keys, so ids differ by case and
            /// must match exactly.
            /// </summary>
            public Dictionary<string, string> GreetingWords { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> GreetingReplies { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> AccessRoles { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> AccessUsers { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> AccessChannels { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> AccessPublic { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> CommandEnabled { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Keeps keys that Read does not recognise, in file order and with duplicates, so that
            /// Write can append them again.
            /// </summary>
            public List<KeyValuePair<string, string>> Extra { get; } = new List<KeyValuePair<string, string>>();

            /// <summary>
            /// Fills the greeting words, greeting replies and bad-word lists from WordDefaults,
            /// joining lists with "\n"; values in the file later overwrite these.
            /// </summary>
            public Values()
            {
                foreach (WordDefaults.Greeting greeting in WordDefaults.Greetings)
                {
                    GreetingWords[greeting.Id] = string.Join("\n", greeting.Words);
                    GreetingReplies[greeting.Id] = greeting.Reply;
                }
                BadWordsContains = string.Join("\n", WordDefaults.BadWordsContains);
                BadWordsExact = string.Join("\n", WordDefaults.BadWordsExact);
            }

            public string GetGreetingWords(string greetingId)
            {
                string value;
                return GreetingWords.TryGetValue(greetingId, out value) ? value : "";
            }

            public string GetGreetingReply(string greetingId)
            {
                string value;
                return GreetingReplies.TryGetValue(greetingId, out value) ? value : "";
            }

            public void SetGreetingWords(string greetingId, string words)
            {
                GreetingWords[greetingId] = words ?? "";
            }

            public void SetGreetingReply(string greetingId, string reply)
            {
                GreetingReplies[greetingId] = reply ?? "";
            }

            public string GetAccessRoles(string commandName)
            {
                string value;
                return AccessRoles.TryGetValue(commandName, out value) ? value : "";
            }

            public string GetAccessUsers(string commandName)
            {
                string value;
                return AccessUsers.TryGetValue(commandName, out value) ? value : "";
            }

            public string GetAccessChannels(string commandName)
            {
                string value;
                return AccessChannels.TryGetValue(commandName, out value) ? value : "";
            }

            public string GetAccessPublic(string commandName)
            {
                string value;
                return AccessPublic.TryGetValue(commandName, out value) ? value : "";
            }

            /// <summary>
            /// A missing, empty or whitespace-only entry counts as "true", so a command is on
            /// unless it is set to some other value.
            /// </summary>
            public string GetCommandEnabled(string commandName)
            {
                string value;
                return CommandEnabled.TryGetValue(commandName, out value) && !string.IsNullOrWhiteSpace(value) ? value : "true";
            }

            /// <summary>
            /// A null input is stored as "true", which keeps this in line with GetCommandEnabled.
            /// </summary>
            public void SetCommandEnabled(string commandName, string isEnabled)
            {
                CommandEnabled[commandName] = isEnabled ?? "true";
            }

            /// <summary>
            /// Sets all four access fields of a command together; null inputs become "", which the
            /// getters also return for commands that have never been set.
            /// </summary>
            public void SetAccess(string commandName, string roles, string users, string channels, string isPublic)
            {
                AccessRoles[commandName] = roles ?? "";
                AccessUsers[commandName] = users ?? "";
                AccessChannels[commandName] = channels ?? "";
                AccessPublic[commandName] = isPublic ?? "";
            }
        }

        /// <summary>
        /// Example: appRoot "C:\bot" and guild "123" give "C:\bot\Server_settings\123.js".
        /// </summary>
        public static string GetPath(string appRoot, string guildId)
        {
            return Path.Combine(appRoot, "Server_settings", guildId + ".js");
        }

        /// <summary>
        /// A missing file gives a Values filled with defaults; any other read error is wrapped in
        /// IOException. Lines that do not match FieldRegex are ignored.
        /// </summary>
        public static Values Read(string path)
        {
            Values values = new Values();
            if (!File.Exists(path))
                return values;

            string content;
            // The read is done once and in full, so the parsing below works on a fixed string.
            try
            {
                content = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex) { throw new IOException("Cannot read the settings file " + path + ".", ex); }

            // When a key appears more than once, the last match wins for single fields and
            // dictionary keys, while Extra keeps every copy.
            foreach (Match match in FieldRegex.Matches(content))
            {
                string key = match.Groups[1].Value;
                // The regex captures the raw escaped text between the outer quotes; escapes are
                // undone only here.
                string value = Unescape(match.Groups[2].Value);

                switch (key)
                {
                    case "prefix": values.Prefix = value; break;
                    case "serverId": values.ServerId = value; break;
                    case "Activation_key": values.ActivationKey = value; break;
                    case "Server_bot_owner_id": values.OwnerId = value; break;
                    case "General_id": values.WelcomeChannelId = value; break;
                    case "Private_id": values.PrivateChannelId = value; break;
                    case "Greeting_enabled": values.GreetingEnabled = value; break;
                    case "BadWords_enabled": values.BadWordsEnabled = value; break;
                    case "Welcome_enabled": values.WelcomeEnabled = value; break;
                    case "AntiSpam_enabled": values.AntiSpamEnabled = value; break;
                    case "LevelSystem_enabled": values.LevelSystemEnabled = value; break;
                    case "AccountActivation_enabled": values.AccountActivationEnabled = value; break;
                    case "AntiSpam_channels": values.AntiSpamChannels = value; break;
                    case "AntiSpam_maxMessages": values.AntiSpamMaxMessages = value; break;
                    case "AntiSpam_windowSeconds": values.AntiSpamWindowSeconds = value; break;
                    case "AntiSpam_linkThreshold": values.AntiSpamLinkThreshold = value; break;
                    case "AntiSpam_timeoutMinutes": values.AntiSpamTimeoutMinutes = value; break;
                    case "AntiSpam_linkTimeoutHours": values.AntiSpamLinkTimeoutHours = value; break;
                    case "AntiSpam_exemptRoles": values.AntiSpamExemptRoles = value; break;
                    case "AntiSpam_exemptUsers": values.AntiSpamExemptUsers = value; break;
                    case "AntiSpam_exemptManageMessages": values.AntiSpamExemptManageMessages = value; break;
                    case "BadWords_contains": values.BadWordsContains = value; break;
                    case "BadWords_exact": values.BadWordsExact = value; break;
                    case "Chat_channels": values.ChatChannels = value; break;
                    case "Warface_missions": values.WarfaceMissions = value; break;
                    // The suffix checks run in order, so a key is filed under the first pattern it
                    // fits, and an unknown key falls through to Extra.
                    default:
                        // The numbers are prefix and suffix lengths: "Access_" is 7 and "_roles"
                        // is 6, so "Access_ban_roles" (16 chars) gives Substring(7, 3) = "ban";
                        // "_channels" is 9, "_public" is 7, and "_enabled" is 8, so "ban_enabled"
                        // gives "ban".
                        if (key.StartsWith("Greeting_words_", StringComparison.Ordinal))
                            values.GreetingWords[key.Substring("Greeting_words_".Length)] = value;
                        else if (key.StartsWith("Greeting_reply_", StringComparison.Ordinal))
                            values.GreetingReplies[key.Substring("Greeting_reply_".Length)] = value;
                        else if (key.StartsWith("Access_", StringComparison.Ordinal) && key.EndsWith("_roles", StringComparison.Ordinal))
                            values.AccessRoles[key.Substring(7, key.Length - 6 - 7)] = value;
                        else if (key.StartsWith("Access_", StringComparison.Ordinal) && key.EndsWith("_users", StringComparison.Ordinal))
                            values.AccessUsers[key.Substring(7, key.Length - 6 - 7)] = value;
                        else if (key.StartsWith("Access_", StringComparison.Ordinal) && key.EndsWith("_channels", StringComparison.Ordinal))
                            values.AccessChannels[key.Substring(7, key.Length - 9 - 7)] = value;
                        else if (key.StartsWith("Access_", StringComparison.Ordinal) && key.EndsWith("_public", StringComparison.Ordinal))
                            values.AccessPublic[key.Substring(7, key.Length - 7 - 7)] = value;
                        else if (key.EndsWith("_enabled", StringComparison.Ordinal) && key != "Greeting_enabled" && key != "BadWords_enabled" && key != "Welcome_enabled")
                            values.CommandEnabled[key.Substring(0, key.Length - 8)] = value;
                        else
                            values.Extra.Add(new KeyValuePair<string, string>(key, value));
                        break;
                }
            }

            return values;
        }

        /// <summary>
        /// Rebuilds the whole file from Values and overwrites it, creating the folder first when
        /// needed; fields are written in a fixed order and each is escaped onto one line.
        /// </summary>
        public static void Write(string path, Values values)
        {
            string directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created in that case.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            StringBuilder sb = new StringBuilder();
            // The output is a Node-style module, so its layout must stay one "key: 'value'," per
            // line for Read to parse it again.
            sb.AppendLine("module.exports = {");
            sb.AppendLine("  prefix: '" + Escape(values.Prefix) + "',");
            sb.AppendLine("  serverId: '" + Escape(values.ServerId) + "',");
            sb.AppendLine("  Activation_key: '" + Escape(values.ActivationKey) + "',");
            sb.AppendLine("  Server_bot_owner_id: '" + Escape(values.OwnerId) + "',");
            sb.AppendLine("  General_id: '" + Escape(values.WelcomeChannelId) + "',");
            sb.AppendLine("  Private_id: '" + Escape(values.PrivateChannelId) + "',");
            sb.AppendLine("  Greeting_enabled: '" + Escape(values.GreetingEnabled) + "',");
            sb.AppendLine("  BadWords_enabled: '" + Escape(values.BadWordsEnabled) + "',");
            sb.AppendLine("  Welcome_enabled: '" + Escape(values.WelcomeEnabled) + "',");
            sb.AppendLine("  AntiSpam_enabled: '" + Escape(values.AntiSpamEnabled) + "',");
            sb.AppendLine("  LevelSystem_enabled: '" + Escape(values.LevelSystemEnabled) + "',");
            sb.AppendLine("  AccountActivation_enabled: '" + Escape(values.AccountActivationEnabled) + "',");
            sb.AppendLine("  AntiSpam_channels: '" + Escape(values.AntiSpamChannels) + "',");
            sb.AppendLine("  AntiSpam_maxMessages: '" + Escape(values.AntiSpamMaxMessages) + "',");
            sb.AppendLine("  AntiSpam_windowSeconds: '" + Escape(values.AntiSpamWindowSeconds) + "',");
            sb.AppendLine("  AntiSpam_linkThreshold: '" + Escape(values.AntiSpamLinkThreshold) + "',");
            sb.AppendLine("  AntiSpam_timeoutMinutes: '" + Escape(values.AntiSpamTimeoutMinutes) + "',");
            sb.AppendLine("  AntiSpam_linkTimeoutHours: '" + Escape(values.AntiSpamLinkTimeoutHours) + "',");
            sb.AppendLine("  AntiSpam_exemptRoles: '" + Escape(values.AntiSpamExemptRoles) + "',");
            sb.AppendLine("  AntiSpam_exemptUsers: '" + Escape(values.AntiSpamExemptUsers) + "',");
            sb.AppendLine("  AntiSpam_exemptManageMessages: '" + Escape(values.AntiSpamExemptManageMessages) + "',");

            // Only greeting ids listed in WordDefaults.Greetings are written, so entries loaded
            // for other ids are not kept by a save.
            foreach (WordDefaults.Greeting greeting in WordDefaults.Greetings)
            {
                sb.AppendLine("  Greeting_words_" + greeting.Id + ": '" + Escape(values.GetGreetingWords(greeting.Id)) + "',");
                sb.AppendLine("  Greeting_reply_" + greeting.Id + ": '" + Escape(values.GetGreetingReply(greeting.Id)) + "',");
            }

            sb.AppendLine("  BadWords_contains: '" + Escape(values.BadWordsContains) + "',");
            sb.AppendLine("  BadWords_exact: '" + Escape(values.BadWordsExact) + "',");
            sb.AppendLine("  Chat_channels: '" + Escape(values.ChatChannels) + "',");
            // An empty mission list is left out of the file, and Read then keeps the default "".
            if (!string.IsNullOrEmpty(values.WarfaceMissions))
                sb.AppendLine("  Warface_missions: '" + Escape(values.WarfaceMissions) + "',");

            // Access and enabled keys are written for every command in CommandCatalog.All, with
            // defaults for commands never set, so the file always lists them all.
            foreach (CommandCatalog.Entry entry in CommandCatalog.All)
            {
                sb.AppendLine("  Access_" + entry.Name + "_roles: '" + Escape(values.GetAccessRoles(entry.Name)) + "',");
                sb.AppendLine("  Access_" + entry.Name + "_users: '" + Escape(values.GetAccessUsers(entry.Name)) + "',");
                sb.AppendLine("  Access_" + entry.Name + "_channels: '" + Escape(values.GetAccessChannels(entry.Name)) + "',");
                sb.AppendLine("  Access_" + entry.Name + "_public: '" + Escape(values.GetAccessPublic(entry.Name)) + "',");
                sb.AppendLine("  " + entry.Name + "_enabled: '" + Escape(values.GetCommandEnabled(entry.Name)) + "',");
            }

            // Unrecognised keys come last, in the order they were read.
            foreach (KeyValuePair<string, string> item in values.Extra)
                sb.AppendLine("  " + item.Key + ": '" + Escape(item.Value) + "',");

            sb.AppendLine("};");
            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added by later steps are not
        /// doubled again; CRLF is replaced before lone CR and LF so that it becomes one "\n", not
        /// two. Example: "it's\r\nok" becomes "it\'s\nok" as typed text, and a CRLF comes back from
        /// Unescape as a plain "\n".
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? "")
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n")
                .Replace("\r", "\\n");
        }

        /// <summary>
        /// Multiline makes ^ and $ match at each line, and "." does not cross a newline, so a value
        /// must fit on one line; the greedy (.*) runs to the last quote, which lets escaped quotes
        /// sit inside the value.
        /// </summary>
        private static readonly Regex FieldRegex = new Regex(
            @"^\s*([A-Za-z0-9_]+)\s*:\s*'(.*)'\s*,?\s*$",
            RegexOptions.Multiline);

        /// <summary>
        /// Reverses Escape one character at a time, turning \n, \r, \t, \\ and \' back into the
        /// characters they stand for.
        /// </summary>
        private static string Unescape(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // A backslash as the last character has nothing to escape and is kept as it is.
                if (ch != '\\' || i + 1 >= value.Length)
                {
                    sb.Append(ch);
                    continue;
                }

                char next = value[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    case '\'': sb.Append('\''); break;
                    // An unknown escape drops the backslash and keeps the character, so "\x"
                    // becomes "x".
                    default: sb.Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
