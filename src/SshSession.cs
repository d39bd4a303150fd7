namespace TalkTerm;

using Renci.SshNet;
using Renci.SshNet.Common;

/// <summary>
/// One SSH connection with a terminal channel, plus SFTP on a side connection for
/// downloading individual files (that needs no free shell).
/// </summary>
public sealed class SshSession : IDisposable
{
    public ServerProfile Profile { get; }
    public event Action<string>? Output;
    public event Action<string>? Closed;

    /// <summary>
    /// Returns true to accept a host key that is not yet stored or does not match the
    /// stored one (TOFU).
    /// </summary>
    public delegate bool HostKeyCheck(string hostId, string fingerprint, string? knownFingerprint);

    private readonly ConnectionInfo _info;
    private readonly HostKeyCheck _hostKeyCheck;
    private SshClient? _client;
    private ShellStream? _shell;
    private SftpClient? _sftp;
    private volatile bool _closing;
    private readonly object _closeLock = new();

    public SshSession(ServerProfile profile, string? password, HostKeyCheck hostKeyCheck)
    {
        Profile = profile;
        _hostKeyCheck = hostKeyCheck;
        var methods = new List<AuthenticationMethod>();
        // A key file that does not exist is skipped without an error.
        if (!string.IsNullOrWhiteSpace(profile.KeyFile) && File.Exists(profile.KeyFile))
            methods.Add(new PrivateKeyAuthenticationMethod(profile.User, new PrivateKeyFile(profile.KeyFile)));
        // Keyboard-interactive answers every prompt with the same password.
        if (password is not null)
        {
            methods.Add(new PasswordAuthenticationMethod(profile.User, password));
            // Many Debian/Ubuntu servers only offer keyboard-interactive.
            var ki = new KeyboardInteractiveAuthenticationMethod(profile.User);
            ki.AuthenticationPrompt += (_, e) =>
            {
                foreach (var prompt in e.Prompts) prompt.Response = password;
            };
            methods.Add(ki);
        }
        _info = new ConnectionInfo(profile.Host, profile.Port, profile.User, [.. methods])
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// For example "[srv]:2222". The port is part of the id, so each port keeps its own key.
    /// </summary>
    private string HostId => $"[{Profile.Host}]:{Profile.Port}";

    private void OnHostKey(object? sender, HostKeyEventArgs e)
    {
        var fp = "SHA256:" + e.FingerPrintSHA256;
        // Keys are reloaded on every check, so the SFTP connection sees a key the shell connection
        // has just saved.
        var known = Settings.LoadHostKeys();
        known.TryGetValue(HostId, out var old);
        if (old == fp) { e.CanTrust = true; return; }
        // old is null for a host never seen. A key is stored only when accepted.
        bool ok = _hostKeyCheck(HostId, fp, old);
        e.CanTrust = ok;
        if (ok) { known[HostId] = fp; Settings.SaveHostKeys(known); }
    }

    public void Connect(int cols, int rows)
    {
        _client = new SshClient(_info);
        _client.HostKeyReceived += OnHostKey;
        _client.ErrorOccurred += (_, e) => Close("Connection error: " + e.Exception.Message);
        _client.Connect();
        _shell = _client.CreateShellStream("xterm", (uint)cols, (uint)rows, 0, 0, 65536);
        new Thread(ReadLoop) { IsBackground = true, Name = "TalkTerm shell reader" }.Start();
    }

    private void ReadLoop()
    {
        // Decoder, not GetString per chunk: a multi-byte UTF-8 character can split
        // across chunks, and the decoder holds the partial bytes.
        var decoder = new System.Text.UTF8Encoding(false).GetDecoder();
        var buf = new byte[16 * 1024];
        // The extra room is for characters completed from bytes held over from the previous chunk.
        var chars = new char[buf.Length + 4];
        try
        {
            while (!_closing && _shell is not null)
            {
                int n = _shell.Read(buf, 0, buf.Length);
                // A read of zero means the stream has ended.
                if (n <= 0) break;
                int c = decoder.GetChars(buf, 0, n, chars, 0);
                if (c > 0) Output?.Invoke(new string(chars, 0, c));
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SshException or IOException) { }
        // After Dispose, _closing is already set, so this raises no Closed event.
        Close("The session ended.");
    }

    public bool IsConnected => (_client?.IsConnected ?? false) && !_closing;

    public void Send(string text)
    {
        if (_shell is null || _closing) return;
        _shell.Write(text);
        _shell.Flush();
    }

    /// <summary>
    /// Runs one command without a shell, so nothing is typed into the user's screen.
    /// Throws InvalidOperationException when not connected.
    /// </summary>
    public (int Code, string Out, string Err) Run(string command, string? input = null)
    {
        var client = _client;
        if (client is null || !client.IsConnected) throw new InvalidOperationException("Not connected.");
        using var cmd = client.CreateCommand(command);
        cmd.CommandTimeout = TimeSpan.FromSeconds(60);
        // The input is written after the command starts, and the stream is disposed before waiting
        // for the end.
        var pending = cmd.BeginExecute();
        if (input is not null)
        {
            using var stream = cmd.CreateInputStream();
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            stream.Write(bytes, 0, bytes.Length);
        }
        cmd.EndExecute(pending);
        // A missing exit status is reported as -1.
        return (cmd.ExitStatus ?? -1, cmd.Result, cmd.Error);
    }

    public SftpClient GetSftp()
    {
        // SFTP runs on its own connection with the same host key check, and is reconnected when it
        // has dropped.
        if (_sftp is { IsConnected: true }) return _sftp;
        _sftp?.Dispose();
        _sftp = new SftpClient(_info);
        _sftp.HostKeyReceived += OnHostKey;
        _sftp.Connect();
        return _sftp;
    }

    private void Close(string reason)
    {
        // After the first call, later calls return without raising Closed. The reader and the
        // library's error thread can both get here, so the check and the set are one step.
        lock (_closeLock) { if (_closing) return; _closing = true; }
        Closed?.Invoke(reason);
    }

    public void Dispose()
    {
        // Set first so that Send and the reader stop, and the reader's Close raises nothing.
        _closing = true;
        // Each teardown step can fail on its own; one throwing must not leave the
        // rest running on a connection the user believes is closed.
        try { _shell?.Dispose(); } catch { }
        try { _sftp?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }
    }
}
