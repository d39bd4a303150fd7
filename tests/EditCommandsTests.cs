using Xunit;

namespace TalkTerm.Tests;

public class EditCommandsTests
{
    [Fact]
    public void NanoAndServerFileCommandsQuoteThePath()
    {
        Assert.Equal("nano '/home/ann/it'\\''s.txt'", EditCommands.Nano("/home/ann/it's.txt", false));
        Assert.Equal("sudo nano '/etc/hosts'", EditCommands.Nano("/etc/hosts", true));
        Assert.Equal("sudo nano '/etc/ssh/sshd_config'", EditCommands.ServerFile("/etc/ssh/sshd_config", true));
        Assert.Equal("sudo nano /etc/netplan/*.yaml", EditCommands.ServerFile("/etc/netplan/*.yaml", true));
        Assert.Equal("EDITOR=nano crontab -e", EditCommands.ServerFile("crontab", false));
    }

    [Fact]
    public void TheEditCommandFindsItsFileFromTheWorkingDirectory()
    {
        Assert.Null(EditCommands.EditTarget("editor notes"));
        Assert.Null(EditCommands.EditTarget("ls"));
        Assert.Equal("", EditCommands.EditTarget(" edit "));
        Assert.Equal("my notes.txt", EditCommands.EditTarget("edit  my notes.txt"));
        Assert.Equal("/srv/app/notes.txt", EditCommands.Resolve("notes.txt", "/srv/app/", "/home/ann"));
        Assert.Equal("/home/ann/notes.txt", EditCommands.Resolve("notes.txt", null, "/home/ann"));
        Assert.Equal("/home/ann/a/b", EditCommands.Resolve("~/a/b", "/srv", "/home/ann"));
        Assert.Equal("/etc/hosts", EditCommands.Resolve("/etc/hosts", "/srv", "/home/ann"));
    }
}
