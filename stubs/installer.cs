// Stand-in for TalkTerm's Windows installer (TalkTerm-setup.exe), which the update site serves. It
// installs nothing: it records that it ran, and with which arguments, in the user's
// ~/.local/share/talkterm-stubs/installer.log.
using System;
using System.IO;

static class Installer
{
    static void Main(string[] args)
    {
        string dir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".local/share/talkterm-stubs");
        Directory.CreateDirectory(dir);
        File.AppendAllText(Path.Combine(dir, "installer.log"),
            DateTime.Now.ToString("s") + " TalkTerm-setup.exe ran with arguments: [" + string.Join(" ", args) + "]\n");
    }
}
