using Renci.SshNet.Common;

namespace TalkTerm;

/// <summary>
/// TalkTerm's main window: the server list, and the terminal once connected.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>The open main window, for the crash handler in Program.</summary>
    public static MainForm? Current { get; private set; }

    private Preferences _prefs = Settings.LoadPreferences();
    private List<ServerProfile> _servers = Settings.LoadServers();

    private readonly ListBox _serverList = new() { Dock = DockStyle.Fill, AccessibleName = "Servers", IntegralHeight = false };
    private readonly Panel _serverPanel = new() { Dock = DockStyle.Fill };

    // The novice terminal: what the server prints, read-only, and a box for commands.
    private readonly Panel _terminalPanel = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly TextBox _output = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        WordWrap = false, MaxLength = int.MaxValue, BackColor = SystemColors.Window,
        Font = new Font(FontFamily.GenericMonospace, 10f), AccessibleName = "Output",
    };
    private readonly TextBox _command = new() { Dock = DockStyle.Fill, AccessibleName = "Command" };

    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripMenuItem _connectItem = new("&Connect") { ShortcutKeyDisplayString = "Enter" };
    private readonly ToolStripMenuItem _disconnectItem = new("&Disconnect") { ShortcutKeys = Keys.Control | Keys.D, Enabled = false };

    private SshSession? _session;
    private Terminal? _terminal;
    private bool _connecting;

    public MainForm()
    {
        Current = this;
        Text = "TalkTerm";
        Width = 800;
        Height = 560;
        StartPosition = FormStartPosition.CenterScreen;

        var add = new Button { Text = "&Add server...", AutoSize = true };
        var edit = new Button { Text = "&Edit server...", AutoSize = true };
        var remove = new Button { Text = "&Remove server...", AutoSize = true };
        add.Click += (_, _) => AddServer();
        edit.Click += (_, _) => EditServer();
        remove.Click += (_, _) => RemoveServer();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.AddRange([add, edit, remove]);
        _serverPanel.Controls.Add(_serverList);
        _serverPanel.Controls.Add(new Label { Text = "&Servers:", Dock = DockStyle.Top, AutoSize = true });
        _serverPanel.Controls.Add(buttons);
        _serverList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Connect(); }
            // The Applications key opens the list's menu at the selected server (Mono doesn't).
            else if ((e.KeyCode == Keys.Apps || e.KeyData == (Keys.Shift | Keys.F10)) && _serverList.SelectedIndex >= 0)
            {
                e.SuppressKeyPress = true;
                _serverList.ContextMenuStrip?.Show(_serverList, _serverList.GetItemRectangle(_serverList.SelectedIndex).Location);
            }
        };
        _serverList.DoubleClick += (_, _) => Connect();
        var serverMenu = new ContextMenuStrip();
        serverMenu.Items.Add(new ToolStripMenuItem("&Forget saved password", null, (_, _) => ForgetPassword()));
        _serverList.ContextMenuStrip = serverMenu;

        var commandRow = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2 };
        commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        commandRow.Controls.Add(new Label { Text = "Co&mmand:", AutoSize = true, Anchor = AnchorStyles.Left });
        commandRow.Controls.Add(_command);
        _command.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            SendCommand(_command.Text);
            _command.Clear();
        };
        _terminalPanel.Controls.Add(_output);
        _terminalPanel.Controls.Add(new Label { Text = "&Output:", Dock = DockStyle.Top, AutoSize = true });
        _terminalPanel.Controls.Add(commandRow);

        var menu = new MenuStrip();
        var server = new ToolStripMenuItem("&Server");
        _connectItem.Click += (_, _) => Connect();
        _disconnectItem.Click += (_, _) => Disconnect(_session is null ? "" : $"Disconnected from {_session.Profile.Name}.");
        server.DropDownItems.AddRange([_connectItem, _disconnectItem]);
        menu.Items.Add(server);
        var status = new StatusStrip();
        status.Items.Add(_status);

        Controls.Add(_terminalPanel);
        Controls.Add(_serverPanel);
        Controls.Add(status);
        Controls.Add(menu);
        MainMenuStrip = menu;

        ReloadServers(0);
        Sounds.EnsureDefaultPack();
        Shown += (_, _) => _serverList.Focus();
        FormClosing += (_, _) => Disconnect("");
        FormClosed += (_, _) => { if (Current == this) Current = null; };
    }

    private void Say(string text, bool interrupt = true) => ScreenReader.Speak(this, text, interrupt);

    /// <summary>Shows a message in the status bar and speaks it.</summary>
    private void Tell(string text)
    {
        _status.Text = text;
        Say(text);
    }

    // ---- Connecting ----------------------------------------------------------

    /// <summary>
    /// Connects to the selected server off the UI thread: with its key file, else the saved
    /// password, else one asked for. A refused password is asked for again.
    /// </summary>
    private async void Connect()
    {
        if (_session is not null || _connecting || SelectedServer is not { } server) return;
        bool useKey = !string.IsNullOrWhiteSpace(server.KeyFile);
        string? password = useKey ? null : CredentialStore.Read(server.CredentialTarget);
        bool remember = false;
        _connecting = true;
        try
        {
            while (true)
            {
                if (!useKey && password is null)
                {
                    var answer = PasswordDialog.Ask(this, $"Password for {server.User}@{server.Host}:");
                    if (answer is null) { Tell("Not connected."); return; }
                    (password, remember) = (answer.Value.Password, answer.Value.Remember);
                }
                Tell($"Connecting to {server.Name}...");
                var terminal = new Terminal(24, 80);
                var session = new SshSession(server, password, AskHostKey);
                session.Output += text => BeginInvoke(new Action(() => { if (_session == session) terminal.Feed(text); }));
                session.Closed += reason => BeginInvoke(new Action(() => { if (_session == session) Disconnect(reason); }));
                try
                {
                    await Task.Run(() => session.Connect(80, 24));
                }
                catch (SshAuthenticationException)
                {
                    session.Dispose();
                    if (useKey) { ShowError($"{server.Name} refused the key {server.KeyFile}."); return; }
                    ShowError($"{server.Name} refused the password. Type it again.");
                    password = null;
                    continue;
                }
                catch (Exception ex)
                {
                    session.Dispose();
                    Log.Error(ex, "Connect");
                    ShowError($"Could not connect to {server.Name}:\n{ex.Message}");
                    return;
                }
                if (remember) CredentialStore.Save(server.CredentialTarget, server.User, password!);
                Connected(session, terminal);
                return;
            }
        }
        finally { _connecting = false; }
    }

    private void ShowError(string text)
    {
        Tell(text.Replace("\n", " "));
        MessageBox.Show(this, text, "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>SshSession's host key check, answered by the user on the UI thread.</summary>
    private bool AskHostKey(string hostId, string fingerprint, string? known) =>
        (bool)Invoke(new Func<bool>(() => known is null
            ? MessageBox.Show(this,
                $"TalkTerm hasn't connected to {hostId} before. Its key fingerprint is:\n\n{fingerprint}\n\n" +
                "Trust this server and connect?", "New server - TalkTerm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
            : MessageBox.Show(this,
                $"Warning: the key of {hostId} has changed since TalkTerm last connected.\n\n" +
                $"Stored key: {known}\nNew key: {fingerprint}\n\n" +
                "This can mean someone is listening in on the connection, or that the server was reinstalled. Connect anyway?",
                "Server key changed - TalkTerm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes));

    private void Connected(SshSession session, Terminal terminal)
    {
        _session = session;
        _terminal = terminal;
        terminal.LineCommitted += line => _output.AppendText(line + "\r\n");
        _output.Clear();
        _serverPanel.Visible = false;
        _terminalPanel.Visible = true;
        _connectItem.Enabled = false;
        _disconnectItem.Enabled = true;
        Text = $"{session.Profile.Name} - TalkTerm";
        Sounds.Play(_prefs.SoundPack, SoundEvent.Connect, _prefs.SoundVolume);
        Tell($"Connected to {session.Profile.Name}");
        _command.Focus();
    }

    /// <summary>Sends a line typed in the command box, and Enter.</summary>
    private void SendCommand(string text) => _session?.Send(text + "\r");

    /// <summary>Ends the session, says why, and goes back to the server list.</summary>
    private void Disconnect(string reason)
    {
        if (_session is not { } session) return;
        _session = null;
        _terminal = null;
        session.Dispose();
        Sounds.Play(_prefs.SoundPack, SoundEvent.Disconnect, _prefs.SoundVolume);
        _terminalPanel.Visible = false;
        _serverPanel.Visible = true;
        _connectItem.Enabled = true;
        _disconnectItem.Enabled = false;
        Text = "TalkTerm";
        if (reason.Length > 0) Tell(reason);
        _serverList.Focus();
    }

    private void ForgetPassword()
    {
        if (SelectedServer is not { } server) return;
        string said = CredentialStore.Delete(server.CredentialTarget)
            ? $"TalkTerm forgot the saved password for {server.Name}."
            : $"There was no saved password for {server.Name}.";
        _status.Text = said;
        MessageBox.Show(this, said, "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private ServerProfile? SelectedServer => _serverList.SelectedItem as ServerProfile;

    private void ReloadServers(int select)
    {
        _serverList.Items.Clear();
        foreach (var s in _servers) _serverList.Items.Add(s);
        if (_serverList.Items.Count > 0)
            _serverList.SelectedIndex = Math.Clamp(select, 0, _serverList.Items.Count - 1);
    }

    private void AddServer()
    {
        var made = ServerDialog.Show(this, null);
        if (made is null) return;
        _servers.Add(made);
        Settings.SaveServers(_servers);
        ReloadServers(_servers.Count - 1);
        _serverList.Focus();
    }

    private void EditServer()
    {
        int index = _serverList.SelectedIndex;
        if (SelectedServer is not { } server) return;
        var changed = ServerDialog.Show(this, server);
        if (changed is null) return;
        _servers[index] = changed;
        Settings.SaveServers(_servers);
        ReloadServers(index);
        _serverList.Focus();
    }

    private void RemoveServer()
    {
        int index = _serverList.SelectedIndex;
        if (SelectedServer is not { } server) return;
        bool hasKey = !string.IsNullOrWhiteSpace(server.KeyFile);
        var others = _servers.Where(s => s != server && hasKey && s.KeyFile == server.KeyFile).Select(s => s.Name).ToList();
        var deleteKey = RemoveServerDialog.Ask(this, server, hasKey, others);
        if (deleteKey is null) return;
        if (!hasKey) CredentialStore.Delete(server.CredentialTarget);
        _servers.Remove(server);
        Settings.SaveServers(_servers);
        ReloadServers(index);
        _serverList.Focus();
    }

    /// <summary>After a crash: offers to send a problem report with the error through the feedback form.</summary>
    public void OfferErrorReport(Exception ex)
    {
        if (MessageBox.Show(this,
                "Sorry, something went wrong in TalkTerm:\n" + ex.Message + "\n\nWould you like to send a problem report to Syrono?",
                "TalkTerm", MessageBoxButtons.YesNo, MessageBoxIcon.Error) != DialogResult.Yes) return;
        var sent = FeedbackDialog.Show(this, FeedbackKind.Problem, _prefs.FeedbackName, _prefs.FeedbackEmail, ex.ToString());
        if (sent is null) return;
        (_prefs.FeedbackName, _prefs.FeedbackEmail) = sent.Value;
        Settings.SavePreferences(_prefs);
    }
}
