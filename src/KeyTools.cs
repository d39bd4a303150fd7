namespace TalkTerm;

/// <summary>The SSH keys on this PC, in the user's .ssh folder.</summary>
public static class KeyTools
{
    public static string SshDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

    /// <summary>The private key files that have a .pub beside them, as full paths.</summary>
    public static List<string> ListKeys()
    {
        if (!Directory.Exists(SshDir)) return [];
        return Directory.GetFiles(SshDir)
            .Where(f => !f.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) && File.Exists(f + ".pub"))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The key a new server should use: the default key file, else the first listed, else null.</summary>
    public static string? FindKey() =>
        File.Exists(Settings.DefaultKeyFile) ? Settings.DefaultKeyFile : ListKeys().FirstOrDefault();
}
