/*
 * Connects tests to the local SSH server as the tester account and runs shell commands on the test
 * machine itself. Connect accepts every host key and opens an 80 by 24 session. WaitFor polls its
 * condition every 50 ms and throws TimeoutException after the limit, 10 seconds unless another is
 * given.
 */
using System.Diagnostics;

namespace TalkTerm.Tests;

/// <summary>The local sshd that test.sh starts (127.0.0.1:2222, tester / talkterm).</summary>
static class Server
{
    public const string Password = "talkterm";

    /// <summary>
    /// An empty keyFile leaves login to the password.
    /// </summary>
    public static ServerProfile Profile(string user = "tester", string keyFile = "") =>
        new() { Name = "Local", Host = "127.0.0.1", Port = 2222, User = user, KeyFile = keyFile };

    public static SshSession Connect(ServerProfile? profile = null, string? password = Password)
    {
        var session = new SshSession(profile ?? Profile(), password, (_, _, _) => true);
        session.Connect(80, 24);
        return session;
    }

    public static void WaitFor(Func<bool> done, int ms = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > ms) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    /// <summary>Runs a program on this machine (the tests run as root, like the server setup).</summary>
    public static string Sh(string script)
    {
        // The script runs under /bin/sh -c inside double quotes, with its own double quotes
        // backslash-escaped. Only standard output is captured, and it is read to the end before
        // WaitForExit.
        using var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + script.Replace("\"", "\\\"") + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
