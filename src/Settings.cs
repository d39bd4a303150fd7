using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalkTerm;

/// <summary>
/// Reads and writes TalkTerm's settings in %AppData%\TalkTerm:
/// servers.json holds the server list, preferences.json holds program
/// settings, and hostkeys.json holds the SSH host keys.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Resolves to the TalkTerm folder under the roaming AppData of the current Windows user.
    /// </summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkTerm");

    private static string ServersFile => Path.Combine(Dir, "servers.json");
    private static string HostKeysFile => Path.Combine(Dir, "hostkeys.json");
    private static string PreferencesFile => Path.Combine(Dir, "preferences.json");

    /// <summary>Default private key path in the SSH folder.</summary>
    public static string DefaultKeyFile => Path.Combine(KeyTools.SshDir, "id_ed25519");

    /// <summary>
    /// Servers and host keys use the default options, so any enums there would be written as
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    // Preferences store enum values as names rather than numbers, so a
    // hand-edited file stays readable.
    private static readonly JsonSerializerOptions JsonEnums = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static List<ServerProfile> LoadServers()
    {
        try
        {
            // A missing file, unreadable JSON or a literal null all end in an empty list, never an
            // exception.
            if (File.Exists(ServersFile))
                return JsonSerializer.Deserialize<List<ServerProfile>>(File.ReadAllText(ServersFile)) ?? [];
        }
        catch (Exception) { /* Start with an empty list. */ }
        return [];
    }

    public static void SaveServers(List<ServerProfile> servers)
    {
        // Creates the folder on the first save; it does nothing if the folder already exists.
        Directory.CreateDirectory(Dir);
        // The whole file is rewritten from the list passed in, so servers left out of it are
        // dropped.
        File.WriteAllText(ServersFile, JsonSerializer.Serialize(servers, Json));
    }

    /// <summary>
    /// The SSH host keys TalkTerm has accepted, by host.
    /// </summary>
    public static Dictionary<string, string> LoadHostKeys()
    {
        try
        {
            // Keys map host to the stored key text. A missing file means no host is known yet.
            if (File.Exists(HostKeysFile))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(HostKeysFile)) ?? [];
        }
        // A damaged file is not taken as "none known": a changed key would then pass as new, and
        // the next save would drop every other record. The check fails and the file stays as it is.
        catch (Exception ex) { throw new IOException("The saved server keys in " + HostKeysFile + " could not be read: " + ex.Message, ex); }
        return [];
    }

    public static void SaveHostKeys(Dictionary<string, string> keys)
    {
        Directory.CreateDirectory(Dir);
        // Replaces the whole file with the dictionary passed in.
        File.WriteAllText(HostKeysFile, JsonSerializer.Serialize(keys, Json));
    }

    public static Preferences LoadPreferences()
    {
        try
        {
            // Settings missing from the file keep the defaults set up by the Preferences
            // constructor.
            if (File.Exists(PreferencesFile))
                return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PreferencesFile), JsonEnums) ?? new Preferences();
        }
        catch (Exception) { /* Fall back to defaults rather than refuse to start. */ }
        return new Preferences();
    }

    public static void SavePreferences(Preferences prefs)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(PreferencesFile, JsonSerializer.Serialize(prefs, JsonEnums));
    }
}
