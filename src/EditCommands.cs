namespace TalkTerm;

/// <summary>
/// The shell commands that open server files, and the edit command's file name and path: the parts
/// of the File and Server files menus and the edit command that aren't forms.
/// </summary>
public static class EditCommands
{
    /// <summary>Single quotes for the shell: each ' inside becomes '\''.</summary>
    public static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>"Edit a file with nano": nano 'FILE', or sudo nano 'FILE'.</summary>
    public static string Nano(string path, bool sudo) => (sudo ? "sudo " : "") + "nano " + Quote(path);

    /// <summary>
    /// A Server files menu item: the file in nano; a path with * opens every file it matches, so the
    /// shell must expand it and it isn't quoted; crontab opens crontab -e (in nano).
    /// </summary>
    public static string ServerFile(string path, bool sudo) =>
        path == "crontab" ? (sudo ? "sudo " : "") + "EDITOR=nano crontab -e"
        : path.Contains('*') ? (sudo ? "sudo " : "") + "nano " + path
        : Nano(path, sudo);

    /// <summary>For a line typed in the command box: null when it isn't the edit command, "" for edit alone, else the file name.</summary>
    public static string? EditTarget(string line)
    {
        string t = line.Trim();
        if (t == "edit") return "";
        return t.StartsWith("edit ") ? t[5..].Trim() : null;
    }

    /// <summary>Where a file named in the edit command is: absolute, from home (~/), or from the working directory, else home.</summary>
    public static string Resolve(string name, string? workingDirectory, string home)
    {
        if (name.StartsWith('/')) return name;
        if (name == "~") return home;
        if (name.StartsWith("~/")) return home.TrimEnd('/') + name[1..];
        return (workingDirectory ?? home).TrimEnd('/') + "/" + name;
    }
}
