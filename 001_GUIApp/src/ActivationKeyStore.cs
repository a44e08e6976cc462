/*
 * Keeps activation codes in the current user's registry: one string value per guild, named by the
 * trimmed guild id, under an ActivationKeys subkey of the configured path, plus a single
 * ActivationCode value on the path itself. UseForGuild copies a guild's code into that single
 * value. Forget removes a guild's entry and clears the single value if it still holds that code.
 * Registry failures are caught, so reads fall back to an empty string or dictionary and writes do
 * nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GUI_App;

public static class ActivationKeyStore
{
    public const string KeysSubKeyName = "ActivationKeys";
    const string ActivationCodeValueName = "ActivationCode";

    public static string Get(string guildId)
        => Get(AppConfig.REGISTRY_PATH, guildId);

    public static bool Has(string guildId)
        => !string.IsNullOrWhiteSpace(Get(guildId));

    public static void Set(string guildId, string activationCode)
        => Set(AppConfig.REGISTRY_PATH, guildId, activationCode);

    /// <summary>
    /// Each access reopens the registry and rebuilds the whole dictionary through ReadAll.
    /// </summary>
    public static int Count => ReadAll(AppConfig.REGISTRY_PATH).Count;
    public static bool HasKeys => Count > 0;

    /// <summary>
    /// Reads the single ActivationCode value on the path itself, not the ActivationKeys subkey.
    /// </summary>
    public static string LegacyCode => ReadActivationCode(AppConfig.REGISTRY_PATH);

    public static IReadOnlyDictionary<string, string> ReadAll()
        => ReadAll(AppConfig.REGISTRY_PATH);

    public static void UseForGuild(string guildId)
        => UseForGuild(AppConfig.REGISTRY_PATH, guildId);

    public static string Get(string registryPath, string guildId)
    {
        if (string.IsNullOrWhiteSpace(registryPath) || string.IsNullOrWhiteSpace(guildId))
            return "";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeysPath(registryPath));
            // A missing subkey, a missing value or a non-string value gives an empty string. The
            // stored text is returned untrimmed.
            return key?.GetValue(guildId.Trim()) as string ?? "";
        }
        catch { return ""; }
    }

    public static void Set(string registryPath, string guildId, string activationCode)
    {
        // Blank input makes this a no-op, so an empty code is never written. An existing code for
        // the same trimmed id is overwritten.
        if (string.IsNullOrWhiteSpace(registryPath) || string.IsNullOrWhiteSpace(guildId) || string.IsNullOrWhiteSpace(activationCode))
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeysPath(registryPath));
            key?.SetValue(guildId.Trim(), activationCode.Trim(), RegistryValueKind.String);
        }
        catch { }
    }

    public static IReadOnlyDictionary<string, string> ReadAll(string registryPath)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(registryPath))
            return result;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeysPath(registryPath));
            if (key is null)
                return result;

            foreach (var name in key.GetValueNames())
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                // Non-string kinds such as DWORD values are skipped. Names are trimmed, so names
                // that differ only by surrounding spaces fall into one key, and the last one
                // enumerated wins.
                if (key.GetValue(name) is not string code || string.IsNullOrWhiteSpace(code))
                    continue;
                result[name.Trim()] = code.Trim();
            }
        }
        catch { }
        return result;
    }

    public static string ReadActivationCode(string registryPath)
    {
        if (string.IsNullOrWhiteSpace(registryPath))
            return "";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(registryPath);
            return key?.GetValue(ActivationCodeValueName) as string ?? "";
        }
        catch { return ""; }
    }

    public static void Forget(string guildId)
        => Forget(AppConfig.REGISTRY_PATH, guildId);

    public static void Forget(string registryPath, string guildId)
    {
        if (string.IsNullOrWhiteSpace(registryPath) || string.IsNullOrWhiteSpace(guildId))
            return;

        // Looked up first so that nothing is deleted, not even the single value, when the guild
        // has no code.
        var removedCode = Get(registryPath, guildId);
        if (string.IsNullOrWhiteSpace(removedCode))
            return;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeysPath(registryPath), writable: true);
            key?.DeleteValue(guildId.Trim(), throwOnMissingValue: false);
        }
        catch { }

        // Ordinal comparison, so a single value that holds another guild's code is left in place.
        var fallbackCode = ReadActivationCode(registryPath);
        if (string.Equals(fallbackCode, removedCode, StringComparison.Ordinal))
            DeleteActivationCode(registryPath);
    }

    public static void UseForGuild(string registryPath, string guildId)
    {
        if (string.IsNullOrWhiteSpace(registryPath) || string.IsNullOrWhiteSpace(guildId))
            return;

        var keys = ReadAll(registryPath);
        if (keys.TryGetValue(guildId.Trim(), out var activationCode) && !string.IsNullOrWhiteSpace(activationCode))
        {
            WriteActivationCode(registryPath, activationCode);
            return;
        }

        // If this guild has no code but other guilds do, the single value is cleared. With no
        // guild codes at all, it is left unchanged.
        if (keys.Count > 0)
            DeleteActivationCode(registryPath);
    }

    static void WriteActivationCode(string registryPath, string activationCode)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(registryPath);
            key?.SetValue(ActivationCodeValueName, activationCode, RegistryValueKind.String);
        }
        catch { }
    }

    static void DeleteActivationCode(string registryPath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(registryPath, writable: true);
            key?.DeleteValue(ActivationCodeValueName, throwOnMissingValue: false);
        }
        catch { }
    }

    static string KeysPath(string registryPath)
        => registryPath.TrimEnd('\\') + "\\" + KeysSubKeyName;
}
