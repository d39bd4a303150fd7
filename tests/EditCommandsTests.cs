/*
 * Checks the command strings EditCommands builds for nano and for known server files, and how it
 * finds the file named after edit and resolves it against the shell's working directory. It also
 * checks that EditorForm saves over SFTP. The save test uses a real session and pumps Windows
 * Forms messages itself while it waits.
 */
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TalkTerm.Tests;

public class EditCommandsTests
{
    [Fact]
    public void NanoAndServerFileCommandsQuoteThePath()
    {
        // Paths are single-quoted, and each embedded quote becomes '\'' so the shell rejoins it. A
        // path with a wildcard stays unquoted so the shell can expand it, and crontab opens
        // through crontab -e with nano as the editor.
        Assert.Equal("nano '/home/ann/it'\\''s.txt'", EditCommands.Nano("/home/ann/it's.txt", false));
        Assert.Equal("sudo nano '/etc/hosts'", EditCommands.Nano("/etc/hosts", true));
        Assert.Equal("sudo nano '/etc/ssh/sshd_config'", EditCommands.ServerFile("/etc/ssh/sshd_config", true));
        Assert.Equal("sudo nano /etc/netplan/*.yaml", EditCommands.ServerFile("/etc/netplan/*.yaml", true));
        Assert.Equal("EDITOR=nano crontab -e", EditCommands.ServerFile("crontab", false));
    }

    [Fact]
    public void TheEditCommandFindsItsFileFromTheWorkingDirectory()
    {
        // Only the word edit alone or followed by a space counts, so editor doesn't. Surrounding
        // spaces are trimmed, a bare edit gives an empty name, and inner spaces in the name are
        // kept.
        Assert.Null(EditCommands.EditTarget("editor notes"));
        Assert.Null(EditCommands.EditTarget("ls"));
        Assert.Equal("", EditCommands.EditTarget(" edit "));
        Assert.Equal("my notes.txt", EditCommands.EditTarget("edit  my notes.txt"));
        // A relative name joins the working directory without doubling its trailing slash, and
        // falls back to the home directory when there is none. ~/ maps to home, and absolute paths
        // stay as they are.
        Assert.Equal("/srv/app/notes.txt", EditCommands.Resolve("notes.txt", "/srv/app/", "/home/ann"));
        Assert.Equal("/home/ann/notes.txt", EditCommands.Resolve("notes.txt", null, "/home/ann"));
        Assert.Equal("/home/ann/a/b", EditCommands.Resolve("~/a/b", "/srv", "/home/ann"));
        Assert.Equal("/etc/hosts", EditCommands.Resolve("/etc/hosts", "/srv", "/home/ann"));
    }

    [Fact]
    public void TheEditorSavesToTheServer_AndTextTypedDuringTheUploadStaysUnsaved()
    {
        // The window's message loop runs the save's continuation, as under Application.Run.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var session = Server.Connect();
        using var form = new EditorForm(session, "/tmp/talkterm-editor-test.txt", Encoding.UTF8.GetBytes("one\r\n"));
        var editor = form.Controls.OfType<TextBox>().Single();
        var status = form.Controls.OfType<StatusStrip>().Single().Items[0];
        var file = (ToolStripMenuItem)form.Controls.OfType<MenuStrip>().Single().Items[0];
        editor.AppendText("two");
        // The first File menu item is Save, and the text appended after the click is still in the
        // box while the upload runs.
        file.DropDownItems[0].PerformClick();
        editor.AppendText(" three");
        // DoEvents lets the message loop run the save's continuation, which sets the status text.
        Server.WaitFor(() => { Application.DoEvents(); return status.Text.StartsWith("Saved"); });
        Assert.Equal("one\r\ntwo", session.GetSftp().ReadAllText("/tmp/talkterm-editor-test.txt"));
        // The saved file lacks the later text, so the title keeps its leading * to mark unsaved
        // changes.
        Assert.StartsWith("*/tmp/talkterm-editor-test.txt", form.Text);
    }
}
