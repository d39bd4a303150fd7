using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalkTerm;

/// <summary>A saved server. The password isn't stored here - it lives in Windows Credential Manager.</summary>
public sealed class ServerProfile
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "root";
    public string KeyFile { get; set; } = "";

    /// <summary>Where this profile's saved password lives.</summary>
    [JsonIgnore]
    public string CredentialTarget => $"TalkTerm:{User}@{Host}:{Port}";

    public override string ToString() => Name;
}

/// <summary>A file you can open from the TalkTerm menu. Name is what the menu shows.</summary>
public sealed class ServerFile
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";

    public override string ToString() => Name + ": " + Path;
}

/// <summary>App-wide preferences.</summary>
public sealed class Preferences
{
    /// <summary>What happens when a new screenful of text arrives.</summary>
    public ReadingMode Reading { get; set; } = ReadingMode.Smart;

    public bool ReadShortcutsOnOpen { get; set; }

    public EditCommandTarget EditCommand { get; set; }

    public bool AdvancedTerminal { get; set; }

    public bool MinimizeToTray { get; set; }

    public CloseAction CloseButton { get; set; }

    /// <summary>
    /// Builds a fresh list on each call, so no two Preferences share the same defaults.
    /// </summary>
    public static List<ServerFile> DefaultServerFiles() =>
    [
        new ServerFile { Name = "SSH server settings", Path = "/etc/ssh/sshd_config" },
        new ServerFile { Name = "Host name", Path = "/etc/hostname" },
        new ServerFile { Name = "Hosts file", Path = "/etc/hosts" },
        new ServerFile { Name = "Network settings (Netplan)", Path = "/etc/netplan/*.yaml" },
        new ServerFile { Name = "DNS settings", Path = "/etc/systemd/resolved.conf" },
        new ServerFile { Name = "Firewall defaults (UFW)", Path = "/etc/default/ufw" },
        new ServerFile { Name = "Web server site (nginx)", Path = "/etc/nginx/sites-available/default" },
        new ServerFile { Name = "Web server settings (Apache)", Path = "/etc/apache2/apache2.conf" },
        new ServerFile { Name = "Scheduled tasks (crontab)", Path = "crontab" },
    ];

    /// <summary>A separate copy, made by a round trip through JSON.</summary>
    public Preferences Clone() => JsonSerializer.Deserialize<Preferences>(JsonSerializer.Serialize(this)) ?? new Preferences();

    public bool AnnounceOutput { get; set; } = true;

    public int ProgressStep { get; set; } = 1;

    public bool NanoMenuItem { get; set; } = true;

    public bool ServerFilesMenu { get; set; } = true;

    public bool UseSudo { get; set; } = true;

    public bool ReadScreenMessages { get; set; } = true;

    public bool ReadFileNameOnOpen { get; set; } = true;

    public List<ServerFile> ServerFiles { get; set; } = DefaultServerFiles();

    /// <summary>The installed pack's name, or "Default" for the sounds that have always shipped with TalkTerm.</summary>
    public string SoundPack { get; set; } = "Default";

    /// <summary>0-100.</summary>
    public int SoundVolume { get; set; } = 100;

    public bool CheckForUpdates { get; set; } = true;

    public string SkippedVersion { get; set; } = "";

    public string FeedbackName { get; set; } = "";

    public string FeedbackEmail { get; set; } = "";
}

/// <summary>
/// preferences.json stores these by name, so renaming a member makes the saved file fail to load
/// and every preference falls back to its default.
/// </summary>
public enum ReadingMode
{
    Smart,
    LastLine,
    Everything,
}

/// <summary>Where the edit command opens a file: TalkTerm's accessible editor or nano.</summary>
public enum EditCommandTarget
{
    AccessibleEditor,
    Nano,
}

/// <summary>What the window's close button does: ask, hide in the tray, or exit.</summary>
public enum CloseAction
{
    Ask,
    Tray,
    Exit,
}
