/*
 * Runs the Python site script as a child process serving HTTPS on local port 443. The constructor
 * waits until a TCP connection to that port succeeds. Disposing kills the process and waits for it
 * to exit, so each test gets a fresh server with its own version and feedback setting.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace TalkTerm.Tests;

/// <summary>The stand-in site (stubs/site.py), started and stopped by its process for a test; test.sh has run its setup.</summary>
sealed class Site : IDisposable
{
    /// <summary>
    /// The script folder is resolved from the test assembly's folder by going up two levels.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Site).Assembly.Location)!, "../../stubs"));
    /// <summary>
    /// A temporary folder unique to this run, where the site writes what it receives, such as
    /// feedback.jsonl.
    /// </summary>
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "talkterm-site-" + Guid.NewGuid().ToString("N"));
    private readonly Process _process;

    public Site(string version = "9.9.0", bool noFeedback = false)
    {
        _process = Process.Start(new ProcessStartInfo("python3",
            $"site.py --version {version} --setup TalkTerm-setup.exe --data {Data} " +
            "--cert /var/lib/talkterm-site/site.crt --key /var/lib/talkterm-site/site.key" + (noFeedback ? " --no-feedback" : ""))
        { WorkingDirectory = Stubs, UseShellExecute = false })!;
        Server.WaitFor(() =>
        {
            // A refused connection means the server isn't listening yet; WaitFor's limit ends the
            // wait if it never starts.
            try { using var tcp = new TcpClient("127.0.0.1", 443); return true; }
            catch (SocketException) { return false; }
        });
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
