/*
 * Tests SshSession against the local server: password and key logins, host-key trust, one-off
 * commands with Run, SFTP, and the Closed event. Session output arrives on another thread, so the
 * terminal is fed and its committed lines are read under the same lock.
 */
using Renci.SshNet.Common;
using Xunit;

namespace TalkTerm.Tests;

public class SshTests
{
    [Fact]
    public void PasswordLoginRunsACommandWhoseLineTerminalCommits()
    {
        var terminal = new Terminal(24, 80);
        var lines = new List<string>();
        terminal.LineCommitted += lines.Add;
        using var session = new SshSession(Server.Profile(), Server.Password, (_, _, _) => true);
        session.Output += text => { lock (terminal) terminal.Feed(text); };
        session.Connect(80, 24);
        // The shell joins the empty quotes, so a committed line equal to hello can only be the
        // command's output, never its echo.
        session.Send("echo hel''lo\r");
        Server.WaitFor(() => { lock (terminal) return lines.Contains("hello"); });
    }

    [Fact]
    public void KeyLoginNeedsNoPassword()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string key = Path.Combine(dir, "id_ed25519");
        // Adds a freshly made passwordless key to tester's authorized_keys, so Connect can log in
        // with no password.
        Server.Sh($"ssh-keygen -q -t ed25519 -N '' -f {key} && mkdir -p ~tester/.ssh && cat {key}.pub >> ~tester/.ssh/authorized_keys && chown -R tester ~tester/.ssh");
        using var session = Server.Connect(Server.Profile(keyFile: key), password: null);
        Assert.Equal("tester", session.Run("whoami").Out.Trim());
    }

    [Fact]
    public void HostKeyIsStoredOnFirstTrust_AndAChangedOneIsRefused()
    {
        Settings.SaveHostKeys([]);
        string? firstKnown = "unset";
        using (var first = new SshSession(Server.Profile(), Server.Password, (_, _, known) => { firstKnown = known; return true; }))
            first.Connect(80, 24);
        // With no stored keys the callback gets null for the known fingerprint. Accepting stores
        // the host's SHA256 fingerprint under [host]:port.
        Assert.Null(firstKnown);
        string stored = Settings.LoadHostKeys()["[127.0.0.1]:2222"];
        Assert.StartsWith("SHA256:", stored);

        Settings.SaveHostKeys(new() { ["[127.0.0.1]:2222"] = "SHA256:an-older-key" });
        string? shownOld = null;
        using var second = new SshSession(Server.Profile(), Server.Password, (_, _, known) => { shownOld = known; return false; });
        // When the stored fingerprint differs, the callback sees the old one. Refusing makes
        // Connect throw an SshException and leaves the stored key unchanged.
        Assert.ThrowsAny<SshException>(() => second.Connect(80, 24));
        Assert.Equal("SHA256:an-older-key", shownOld);
        Assert.Equal("SHA256:an-older-key", Settings.LoadHostKeys()["[127.0.0.1]:2222"]);

        // A damaged file (a cut-off write) doesn't make the server new: nothing is asked and the file stays.
        string file = Path.Combine(Settings.Dir, "hostkeys.json"), damaged = "{\"[127.0.0.1]:2222\": \"SHA256:an-ol";
        File.WriteAllText(file, damaged);
        bool asked = false;
        using var third = new SshSession(Server.Profile(), Server.Password, (_, _, _) => asked = true);
        // The damaged file makes Connect throw IOException before the callback is ever called, and
        // the file is left as it was.
        Assert.Throws<IOException>(() => third.Connect(80, 24));
        Assert.False(asked);
        Assert.Equal(damaged, File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public void RunGivesExitCodeOutputAndError_AndTakesInput_AndSftpWritesAndReads()
    {
        using var session = Server.Connect();
        // The input is piped to cat's standard input, and standard output and standard error come
        // back separately with the exit code.
        var (code, output, error) = session.Run("cat; echo oops >&2; exit 3", "piped in");
        Assert.Equal((3, "piped in", "oops\n"), (code, output, error));

        var sftp = session.GetSftp();
        sftp.WriteAllText("/tmp/talkterm-sftp-test.txt", "über\n");
        Assert.Equal("über\n", session.GetSftp().ReadAllText("/tmp/talkterm-sftp-test.txt"));
        // Run on a session that was never connected throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new SshSession(Server.Profile(), "x", (_, _, _) => true).Run("true"));
    }

    [Fact]
    public void ClosedIsRaisedOnceWhenTheServerEndsTheSession()
    {
        using var session = Server.Connect();
        var reasons = new List<string>();
        session.Closed += reasons.Add;
        session.Send("exit\r");
        Server.WaitFor(() => reasons.Count > 0);
        // The half-second wait gives a second Closed event time to arrive before the test checks
        // there was exactly one.
        Thread.Sleep(500);
        Assert.Equal("The session ended.", Assert.Single(reasons));
        Assert.False(session.IsConnected);
    }
}
