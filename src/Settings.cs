using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalkTerm;

/// <summary>Saves and loads the settings files (servers, host keys and preferences).</summary>
public static class Settings
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Only preferences use string enums; servers and host keys have no enums.
    /// </summary>
    static readonly JsonSerializerOptions JsonEnums = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkTerm");
    static string ServersFile => Path.Combine(Dir, "servers.json");
    static string HostKeysFile => Path.Combine(Dir, "hostkeys.json");
    static string PreferencesFile => Path.Combine(Dir, "preferences.json");

    public static string DefaultKeyFile => Path.Combine(KeyTools.SshDir, "id_ed25519");

    public static List<ServerProfile> LoadServers()
    {
        try
        {
            return File.Exists(ServersFile)
                ? JsonSerializer.Deserialize<List<ServerProfile>>(File.ReadAllText(ServersFile)) ?? new()
                : new();
        }
        catch (Exception) { return new(); }
    }

    public static void SaveServers(List<ServerProfile> servers)
    {
        // The folder may not exist on first run; each save creates it before writing.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(ServersFile, JsonSerializer.Serialize(servers, Json));
    }

    public static Dictionary<string, string> LoadHostKeys()
    {
        try
        {
            return File.Exists(HostKeysFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(HostKeysFile)) ?? new()
                : new();
        }
        catch (Exception) { return new(); }
    }

    public static void SaveHostKeys(Dictionary<string, string> keys)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(HostKeysFile, JsonSerializer.Serialize(keys, Json));
    }

    public static Preferences LoadPreferences()
    {
        try
        {
            return File.Exists(PreferencesFile)
                ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PreferencesFile), JsonEnums) ?? new()
                : new();
        }
        catch (Exception) { return new(); }
    }

    public static void SavePreferences(Preferences prefs)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(prefs, JsonEnums));
    }
}
