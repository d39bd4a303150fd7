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

    /// <summary>Makes an ed25519 key pair at Settings.DefaultKeyFile, never over a key that is there. Returns its path.</summary>
    public static string CreateKey()
    {
        string path = Settings.DefaultKeyFile;
        if (File.Exists(path) || File.Exists(path + ".pub"))
            throw new InvalidOperationException($"There's already a key at {path}. TalkTerm won't replace it.");
        Directory.CreateDirectory(SshDir);
        Keygen($"-q -t ed25519 -N \"\" -C {Arg("TalkTerm on " + Environment.MachineName)} -f {Arg(path)}");
        return path;
    }

    /// <summary>Copies a private key to a backup file, encrypted with the passphrase, or plain when it is empty.</summary>
    public static void Backup(string key, string backup, string passphrase)
    {
        File.Copy(key, backup, overwrite: true);
        Protect(backup);
        if (passphrase.Length > 0)
        {
            try { Keygen($"-q -p -P \"\" -N {Arg(passphrase)} -f {Arg(backup)}"); }
            catch (Exception) { File.Delete(backup); throw; }
        }
    }

    /// <summary>Whether the passphrase opens the key file ("" for a key that has none).</summary>
    public static bool Opens(string keyFile, string passphrase)
    {
        try { Keygen($"-y -P {Arg(passphrase)} -f {Arg(keyFile)}"); return true; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Puts a backup into SshDir under its file name, never over a key that is there, without its
    /// passphrase so TalkTerm can log in with it, and makes its .pub. Returns the key's path.
    /// </summary>
    public static string Restore(string backup, string passphrase)
    {
        string path = Path.Combine(SshDir, Path.GetFileName(backup));
        if (File.Exists(path) || File.Exists(path + ".pub"))
            throw new InvalidOperationException($"There's already a key at {path}. TalkTerm won't replace it.");
        Directory.CreateDirectory(SshDir);
        File.Copy(backup, path);
        try
        {
            Protect(path);
            if (passphrase.Length > 0) Keygen($"-q -p -P {Arg(passphrase)} -N \"\" -f {Arg(path)}");
            File.WriteAllText(path + ".pub", Keygen($"-y -f {Arg(path)}"));
        }
        catch (Exception)
        {
            File.Delete(path);
            File.Delete(path + ".pub");
            throw;
        }
        return path;
    }

    /// <summary>Deletes a key and its .pub.</summary>
    public static void DeleteKey(string key)
    {
        File.Delete(key);
        File.Delete(key + ".pub");
    }

    private static string Arg(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Runs the machine's ssh-keygen (OpenSSH client); its output, or InvalidOperationException with what it said.</summary>
    private static string Keygen(string arguments) => Run("ssh-keygen", arguments);

    /// <summary>A key file must be readable by its owner alone, or ssh-keygen refuses it (Windows' user folder already is).</summary>
    private static void Protect(string path)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix) Run("chmod", "600 " + Arg(path));
    }

    private static string Run(string program, string arguments)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true,
        })!;
        p.StandardInput.Close();
        var error = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{program} failed: {error.Result.Trim()}");
        return output;
    }
}
