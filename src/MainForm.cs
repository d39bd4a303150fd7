/*
 * A two-view SSH client window: the server list panel, and a terminal panel that either shows a
 * read-only Output box with a command box or a single terminal box. Connect builds an SshSession
 * off the UI thread, and its Output and Closed events are marshalled back with BeginInvoke. There
 * they reach Feed or Disconnect only while that session is still _session. Feed passes text to the
 * Terminal, then refreshes the Output box's unfinished line, the terminal box and the
 * OutputReader, and restarts the quiet timer. _session, _terminal and _reader are set together in
 * Connected and cleared together in Disconnect, and most commands check _session first. Menu
 * commands call the dialogs, KeyTools and Settings, and save preferences or servers after each
 * change.
 */
using Renci.SshNet.Common;

namespace TalkTerm;

/// <summary>
/// TalkTerm's main window: the server list, and the terminal once connected.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>The open main window, for the crash handler in Program.</summary>
    public static MainForm? Current { get; private set; }

    /// <summary>
    /// Replaced whole by ShowSettings and changed in place elsewhere; OutputReader is given a
    /// lambda rather than this object so it always reads the current preferences.
    /// </summary>
    private Preferences _prefs = Settings.LoadPreferences();
    /// <summary>
    /// Kept in the same order as _serverList's items (ReloadServers adds them in order), so
    /// EditServer and RemoveServer can use the list's SelectedIndex to index this list.
    /// </summary>
    private List<ServerProfile> _servers = Settings.LoadServers();

    private readonly ListBox _serverList = new() { Dock = DockStyle.Fill, AccessibleName = "Servers", IntegralHeight = false };
    private readonly Panel _serverPanel = new() { Dock = DockStyle.Fill };

    // The novice terminal: what the server prints, read-only, and a box for commands.
    private readonly Panel _terminalPanel = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Panel _novicePanel = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// MaxLength is raised because a TextBox otherwise limits typed and pasted text, and a long
    /// session can pass that.
    /// </summary>
    private readonly TextBox _output = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        WordWrap = false, MaxLength = int.MaxValue, BackColor = SystemColors.Window,
        Font = new Font(FontFamily.GenericMonospace, 10f), AccessibleName = "Output",
    };
    private readonly TextBox _command = new() { Dock = DockStyle.Fill, AccessibleName = "Command" };
    /// <summary>The unfinished line shown at the end of the Output box.</summary>
    private string _shownLine = "";

    // The advanced terminal, and full-screen programs in either mode: every key goes to the server.
    private readonly TerminalBox _screenBox = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        WordWrap = false, MaxLength = int.MaxValue, BackColor = SystemColors.Window, Visible = false,
        Font = new Font(FontFamily.GenericMonospace, 10f), AccessibleName = "Terminal",
    };
    /// <summary>
    /// Committed lines, at most 1000; UpdateScreen rebuilds the line-mode terminal box from them.
    /// </summary>
    private readonly List<string> _history = [];
    /// <summary>
    /// While true, the terminal box isn't refreshed and no keys are sent, so its text holds still
    /// to be read; Ctrl+Shift+F11 toggles it.
    /// </summary>
    private bool _review;
    private OutputReader? _reader;
    /// <summary>
    /// Restarted by every Feed and stopped by its own first tick, so it fires once output has been
    /// quiet for 400 ms: chunks at 0, 200 and 500 ms give one tick at 900 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _quiet = new() { Interval = 400 };

    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Only the displayed shortcut: Enter is handled in the server list's KeyDown, not by the menu.
    /// </summary>
    private readonly ToolStripMenuItem _connectItem = new("&Connect") { ShortcutKeyDisplayString = "Enter" };
    private readonly ToolStripMenuItem _disconnectItem = new("&Disconnect") { ShortcutKeys = Keys.Control | Keys.Shift | Keys.D, Enabled = false };

    private readonly ToolStripMenuItem _nanoItem = new("Edit a file with &nano...");
    private readonly ToolStripMenuItem _filesMenu = new("Server fi&les");
    /// <summary>
    /// Shown only while the window is hidden in the tray, so the window can always be brought back.
    /// </summary>
    private readonly NotifyIcon _tray = new() { Text = "TalkTerm", Icon = SystemIcons.Application };
    /// <summary>
    /// Set by File, Exit and by Install so OnClosing skips the close-button preference and really
    /// closes.
    /// </summary>
    private bool _exiting;
    /// <summary>The shell's working directory as it reports it (OSC 7).</summary>
    private string? _cwd;

    private SshSession? _session;
    private Terminal? _terminal;
    /// <summary>
    /// Set while Connect awaits, so a second Enter or double-click can't start a second connection.
    /// </summary>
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
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, TabIndex = 2 };
        buttons.Controls.AddRange([add, edit, remove]);
        // A label's access key moves to the next control in tab order: each label comes before what it names.
        _serverList.TabIndex = 1;
        // With docking, the Fill control is added first so the Top label and the Bottom buttons,
        // added after it, take their edges before it fills what is left.
        _serverPanel.Controls.Add(_serverList);
        _serverPanel.Controls.Add(new Label { Text = "Ser&vers:", Dock = DockStyle.Top, AutoSize = true, TabIndex = 0 });
        _serverPanel.Controls.Add(buttons);
        _serverList.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the Enter from going on to the list after it has started
            // Connect.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Connect(); }
            // The Applications key opens the list's menu at the selected server (Mono doesn't).
            else if ((e.KeyCode == Keys.Apps || e.KeyData == (Keys.Shift | Keys.F10)) && _serverList.SelectedIndex >= 0)
            {
                e.SuppressKeyPress = true;
                // Opened at the selected item's rectangle rather than at the mouse, so a keyboard
                // user sees it beside the server.
                _serverList.ContextMenuStrip?.Show(_serverList, _serverList.GetItemRectangle(_serverList.SelectedIndex).Location);
            }
        };
        _serverList.DoubleClick += (_, _) => Connect();
        var serverMenu = new ContextMenuStrip();
        serverMenu.Items.Add(new ToolStripMenuItem("&Forget saved password", null, (_, _) => ForgetPassword()));
        _serverList.ContextMenuStrip = serverMenu;

        var commandRow = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2, TabIndex = 2 };
        commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        commandRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        commandRow.Controls.Add(new Label { Text = "Co&mmand:", AutoSize = true, Anchor = AnchorStyles.Left });
        commandRow.Controls.Add(_command);
        _command.KeyDown += (_, e) =>
        {
            // Enter sends the whole line. The edit command is caught here and never reaches the
            // server: "edit notes.txt" opens notes.txt, "edit" alone gives "", and "editor" gives
            // null and is sent as typed.
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            string line = _command.Text;
            _command.Clear();
            if (EditCommands.EditTarget(line) is { } file) Edit(file);
            else SendCommand(line);
        };
        _output.TabIndex = 1;
        _novicePanel.Controls.Add(_output);
        _novicePanel.Controls.Add(new Label { Text = "&Output:", Dock = DockStyle.Top, AutoSize = true, TabIndex = 0 });
        _novicePanel.Controls.Add(commandRow);
        _terminalPanel.Controls.Add(_novicePanel);
        _terminalPanel.Controls.Add(_screenBox);
        // Runs from ProcessCmdKey, ahead of the box's own handling, so Enter, arrows, Tab and
        // Ctrl+letter go to the server; printable characters come through KeyPress below.
        _screenBox.KeyHandler = TerminalKey;
        _screenBox.KeyPress += (_, e) =>
        {
            // Handled stops the read-only box from acting on the key. Characters below space and
            // DEL are left out here because TerminalKey sends those keys itself.
            e.Handled = true;
            if (!_review && e.KeyChar >= ' ' && e.KeyChar != (char)127) _session?.Send(e.KeyChar.ToString());
        };
        // The timer stops itself, so one quiet period gives one Pause.
        _quiet.Tick += (_, _) => { _quiet.Stop(); _reader?.Pause(); };

        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("&File");
        _nanoItem.Click += (_, _) => EditWithNano();
        file.DropDownItems.AddRange([
            new ToolStripMenuItem("&Settings...", null, (_, _) => ShowSettings()),
            _nanoItem,
            new ToolStripMenuItem("&Hide in system tray", null, (_, _) => HideToTray()) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.H },
            new ToolStripSeparator(),
            new ToolStripMenuItem("E&xit", null, (_, _) => { _exiting = true; Close(); }),
        ]);
        menu.Items.Add(file);
        var server = new ToolStripMenuItem("&Server");
        _connectItem.Click += (_, _) => Connect();
        // With no session Disconnect returns at once, so the empty reason is never used.
        _disconnectItem.Click += (_, _) => Disconnect(_session is null ? "" : $"Disconnected from {_session.Profile.Name}.");
        server.DropDownItems.AddRange([
            _connectItem, _disconnectItem, new ToolStripSeparator(),
            new ToolStripMenuItem("&Users on the server...", null, (_, _) => ShowUsers()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Create an SSH &key", null, (_, _) => CreateKey()) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.K },
            new ToolStripMenuItem("&Back up an SSH key...", null, (_, _) => BackUpKey(null)),
            new ToolStripMenuItem("Res&tore an SSH key from a backup...", null, (_, _) => RestoreKey()),
        ]);
        menu.Items.Add(server);
        menu.Items.Add(_filesMenu);
        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.AddRange([
            new ToolStripMenuItem("&Check for updates...", null, async (_, _) => await CheckForUpdatesAsync(atStart: false)),
            new ToolStripMenuItem("Send &feedback...", null, (_, _) => ShowFeedback(FeedbackKind.Suggestion)),
            new ToolStripMenuItem("&About TalkTerm", null, (_, _) => AboutDialog.ShowAbout(this)),
        ]);
        menu.Items.Add(help);
        // Sets the nano item's and Server files menu's visibility and builds the file items before
        // the window is first shown.
        ApplyMenus();

        // Enter on the icon in the tray comes as a click.
        _tray.Click += (_, _) => ShowFromTray();
        _tray.DoubleClick += (_, _) => ShowFromTray();
        // Minimizing with the tray preference set hides the window instead; ShowFromTray undoes
        // the minimized state.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized && _prefs.MinimizeToTray) HideToTray(); };
        var status = new StatusStrip();
        status.Items.Add(_status);

        // The two Fill panels are added before the Bottom status strip and the Top menu, so those
        // take their edges first; only one of the panels is visible at a time.
        Controls.Add(_terminalPanel);
        Controls.Add(_serverPanel);
        Controls.Add(status);
        Controls.Add(menu);
        MainMenuStrip = menu;

        // Selects the first server when the list isn't empty.
        ReloadServers(0);
        Sounds.EnsureDefaultPack();
        // The start-up update check is awaited in an async handler, so the window is already
        // usable while it runs.
        Shown += async (_, _) =>
        {
            _serverList.Focus();
            if (_prefs.CheckForUpdates) await CheckForUpdatesAsync(atStart: true);
        };
        FormClosing += OnClosing;
        // Disposing the icon removes it from the notification area. Current is cleared only if it
        // still points at this window.
        FormClosed += (_, _) => { _tray.Dispose(); if (Current == this) Current = null; };
    }

    /// <summary>
    /// The close button follows Preferences.CloseButton: ask, hide in the tray, or exit. File, Exit
    /// always exits. Exiting disconnects first.
    /// </summary>
    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Only the close button, with _exiting unset, follows the preference; other close reasons
        // and File, Exit go straight to the disconnect.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            var action = _prefs.CloseButton;
            if (action == CloseAction.Ask)
            {
                // A cancelled choice dialog cancels the close.
                if (CloseChoiceDialog.Ask(this) is not { } choice) { e.Cancel = true; return; }
                action = choice.Action;
                if (choice.Remember)
                {
                    _prefs.CloseButton = action;
                    Settings.SavePreferences(_prefs);
                }
            }
            // Tray cancels the close, so the session stays connected behind the hidden window.
            if (action == CloseAction.Tray)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
        }
        // Returns at once when not connected.
        Disconnect("");
    }

    private void HideToTray()
    {
        _tray.Visible = true;
        Hide();
    }

    private void ShowFromTray()
    {
        Show();
        // The window may have been hidden while minimized by the Resize handler, so it is restored
        // as well as shown.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        _tray.Visible = false;
        Activate();
    }

    // ---- Settings and the menus they change ---------------------------------

    private void ShowSettings()
    {
        // Null when the dialog was cancelled; nothing is saved then.
        if (SettingsDialog.Show(this, _prefs) is not { } changed) return;
        _prefs = changed;
        Settings.SavePreferences(_prefs);
        ApplyMenus();
        // Applies a changed Advanced terminal choice to a live session; with no terminal it
        // returns at once.
        ShowTerminalView();
    }

    /// <summary>The nano item and the Server files menu, as the preferences have them.</summary>
    private void ApplyMenus()
    {
        _nanoItem.Visible = _prefs.NanoMenuItem;
        _filesMenu.Visible = _prefs.ServerFilesMenu;
        // Cleared first so each call rebuilds the items instead of adding duplicates.
        _filesMenu.DropDownItems.Clear();
        // Each handler captures its own entry and reads UseSudo when clicked. & is doubled so a
        // path with & shows it instead of making an access key: "a&b" is shown as a&&b.
        foreach (var f in _prefs.ServerFiles)
            _filesMenu.DropDownItems.Add(new ToolStripMenuItem(f.ToString().Replace("&", "&&"), null,
                (_, _) => SendToShell(EditCommands.ServerFile(f.Path, _prefs.UseSudo))));
    }

    /// <summary>The session, or null after saying that this needs a connection.</summary>
    private SshSession? Connection()
    {
        if (_session is null) MessageBox.Show(this, "Connect to a server first.", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return _session;
    }

    /// <summary>Types a command into the shell, when connected.</summary>
    private void SendToShell(string command)
    {
        if (Connection() is not null) SendCommand(command);
    }

    private void EditWithNano()
    {
        if (Connection() is null) return;
        // Null when the dialog was cancelled.
        if (NanoDialog.Ask(this, _prefs.UseSudo) is { } answer) SendCommand(EditCommands.Nano(answer.Path, answer.Sudo));
    }

    /// <summary>
    /// The edit command: the file over SFTP in the accessible editor, or nano, as the preferences
    /// say. A relative name is taken from the shell's working directory, else the home folder.
    /// </summary>
    private async void Edit(string name)
    {
        if (_session is not { } session) return;
        // Comes from "edit" with no file name.
        if (name.Length == 0) { Tell("Type edit and a file name, for example edit notes.txt."); return; }
        // The nano choice sends the name unresolved and without sudo, so the shell takes a
        // relative name from its own working directory.
        if (_prefs.EditCommand == EditCommandTarget.Nano) { SendCommand(EditCommands.Nano(name, false)); return; }
        // _cwd is copied before Task.Run so the worker uses the value of this moment, not a later
        // DirectoryChanged update.
        string? cwd = _cwd, path = null;
        byte[]? content;
        try
        {
            // SFTP starts in the home folder.
            (path, content) = await Task.Run(() =>
            {
                // Resolve gets SFTP's starting directory as home. For notes.txt: with _cwd
                // "/srv/app" the path is /srv/app/notes.txt; with _cwd null and home /home/u it is
                // /home/u/notes.txt.
                var sftp = session.GetSftp();
                string p = EditCommands.Resolve(name, cwd, sftp.WorkingDirectory);
                // content is null for a path that doesn't exist yet, and EditorForm is given that
                // null.
                return (p, sftp.Exists(p) ? sftp.ReadAllBytes(p) : null);
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Edit");
            ShowError($"Could not open {name}:\n{ex.Message}");
            return;
        }
        // A file that can't be decoded as text throws DecoderFallbackException from the editor,
        // which is reported instead of crashing.
        try
        {
            using var editor = new EditorForm(session, path, content);
            editor.ShowDialog(this);
        }
        catch (System.Text.DecoderFallbackException)
        {
            ShowError($"{path} isn't a text file TalkTerm can edit. Use nano for it.");
        }
        // Focus goes back to the command box after the editor closes or fails.
        _command.Focus();
    }

    /// <summary>
    /// By default a message interrupts whatever is being spoken.
    /// </summary>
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
        // Does nothing when already connected, connecting, or no server is selected.
        if (_session is not null || _connecting || SelectedServer is not { } server) return;
        // A key-file server never reads the credential store. saved records that the password came
        // from the store, so a refusal can replace it.
        bool useKey = !string.IsNullOrWhiteSpace(server.KeyFile);
        string? password = useKey ? null : CredentialStore.Read(server.CredentialTarget);
        bool remember = false, saved = password is not null;
        _connecting = true;
        try
        {
            // Loops only after a refused password; every other path returns.
            while (true)
            {
                if (!useKey && password is null)
                {
                    // The Remember box starts as remember, which is ticked after a refused saved
                    // password.
                    var answer = PasswordDialog.Ask(this, $"Password for {server.User}@{server.Host}:", remember);
                    if (answer is null) { Tell("Not connected."); return; }
                    (password, remember) = (answer.Value.Password, answer.Value.Remember);
                }
                Tell($"Connecting to {server.Name}...");
                // The Terminal is 24 rows by 80 columns, the same size passed to session.Connect
                // below as columns then rows.
                var terminal = new Terminal(24, 80);
                SshSession? session = null;
                // Output that comes before Connected has run is kept for it.
                var early = new System.Text.StringBuilder();
                try
                {
                    // A key file that can't be loaded throws here, and is answered as any other connect error.
                    session = new SshSession(server, password, AskHostKey);
                    // Events come on a session thread; BeginInvoke runs them on the UI thread, and
                    // only for this session once it is current.
                    session.Output += text => BeginInvoke(new Action(() =>
                    {
                        if (_session == session) Feed(text);
                        else if (_session is null) early.Append(text);
                    }));
                    // A Closed from a session that is no longer current is ignored, so it can't
                    // end a newer connection.
                    session.Closed += reason => BeginInvoke(new Action(() => { if (_session == session) Disconnect(reason); }));
                    // Connect runs off the UI thread; AskHostKey uses Invoke to ask the user on
                    // the UI thread meanwhile.
                    await Task.Run(() => session.Connect(80, 24));
                }
                catch (SshAuthenticationException)
                {
                    session?.Dispose();
                    if (useKey) { ShowError($"{server.Name} refused the key {server.KeyFile}."); return; }
                    ShowError($"{server.Name} refused the password. Type it again.");
                    // A refused saved password: the new one replaces it unless the box is unticked.
                    if (saved) (remember, saved) = (true, false);
                    password = null;
                    continue;
                }
                catch (Exception ex)
                {
                    session?.Dispose();
                    Log.Error(ex, "Connect");
                    ShowError($"Could not connect to {server.Name}:\n{ex.Message}");
                    return;
                }
                // Saved only after the server accepted it. remember is only ever true on the
                // password path, where password is set.
                if (remember) CredentialStore.Save(server.CredentialTarget, server.User, password!);
                Connected(session, terminal);
                Feed(early.ToString());
                return;
            }
        }
        finally { _connecting = false; }
    }

    private void ShowError(string text)
    {
        // The status bar gets one line; the message box keeps the line breaks.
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

    /// <summary>
    /// Setting _session also makes later Output events go straight to Feed instead of the early
    /// buffer.
    /// </summary>
    private void Connected(SshSession session, Terminal terminal)
    {
        _session = session;
        _terminal = terminal;
        // The committed line replaces the unfinished one and ends with CRLF, so the Output box
        // keeps it and the next line starts after it. At 1001 lines the oldest is removed.
        terminal.LineCommitted += line =>
        {
            ShowCurrentLine(line + "\r\n");
            _shownLine = "";
            _history.Add(line);
            if (_history.Count > 1000) _history.RemoveAt(0);
        };
        // Entering or leaving a full-screen program switches between the novice boxes and the
        // terminal box.
        terminal.AltScreenChanged += _ => ShowTerminalView();
        terminal.DirectoryChanged += dir => _cwd = dir;
        // Clears the previous session's directory until the new shell reports one.
        _cwd = null;
        _reader = new OutputReader(terminal, () => _prefs);
        _reader.Speak += (text, interrupt) => Say(text, interrupt);
        // Clears the previous session's text, history and review state.
        _output.Clear();
        _shownLine = "";
        _history.Clear();
        _review = false;
        _serverPanel.Visible = false;
        _terminalPanel.Visible = true;
        ShowTerminalView();
        _connectItem.Enabled = false;
        _disconnectItem.Enabled = true;
        Text = $"{session.Profile.Name} - TalkTerm";
        Sounds.Play(_prefs.SoundPack, SoundEvent.Connect, _prefs.SoundVolume);
        Tell($"Connected to {session.Profile.Name}");
    }

    /// <summary>Session output, on the UI thread: into the Terminal, the view and the reading rules.</summary>
    private void Feed(string text)
    {
        // After Disconnect _terminal is null, so text that arrives late is dropped.
        if (_terminal is null) return;
        _terminal.Feed(text);
        // A full-screen program shows only in the terminal box, not as an unfinished line in the
        // Output box.
        if (!_terminal.AltScreen) ShowCurrentLine(_terminal.CurrentLine);
        UpdateScreen();
        _reader?.OutputArrived();
        // Stop then Start restarts the 400 ms count from this chunk.
        _quiet.Stop();
        _quiet.Start();
    }

    /// <summary>The Output box: the line the server is still writing (the prompt, or a question), replaced as it changes.</summary>
    private void ShowCurrentLine(string text)
    {
        // Unchanged text leaves the box alone.
        if (text == _shownLine) return;
        // The Output box always ends with _shownLine, so its last _shownLine.Length characters are
        // replaced: "a\r\n$ ls" with _shownLine "$ ls" replaces characters 3 to 7. After a commit
        // _shownLine is "", so the next text is appended.
        _output.Select(_output.TextLength - _shownLine.Length, _shownLine.Length);
        _output.SelectedText = text;
        _shownLine = text;
    }

    /// <summary>
    /// The novice boxes, or the terminal box: for the advanced terminal, and in either mode while a
    /// full-screen program runs. Follows the preference at connect and whenever it changes.
    /// </summary>
    private void ShowTerminalView()
    {
        if (_terminal is null) return;
        // The terminal box is used for the advanced terminal, and in either mode while a
        // full-screen program runs.
        bool box = _prefs.AdvancedTerminal || _terminal.AltScreen;
        _novicePanel.Visible = !box;
        _screenBox.Visible = box;
        // force redraws the grid even when ScreenDirty is clear, since the box may have been
        // hidden while it changed.
        UpdateScreen(force: true);
        if (box) _screenBox.Focus(); else _command.Focus();
    }

    /// <summary>The terminal box: the screen grid while a full-screen program runs, else the lines and the line being edited.</summary>
    private void UpdateScreen(bool force = false)
    {
        // Skipped while hidden or in review, so review text isn't overwritten under the reader.
        if (_terminal is not { } t || !_screenBox.Visible || _review) return;
        if (t.AltScreen)
        {
            // An unchanged grid isn't redrawn unless forced; the flag is cleared before reading
            // the screen.
            if (!t.ScreenDirty && !force) return;
            t.ScreenDirty = false;
            var (text, caret) = t.GetScreen();
            _screenBox.Text = text;
            _screenBox.Select(caret, 0);
            return;
        }
        // Line mode rebuilds the text from the history plus the line being edited. History
        // ["a","bc"] gives before "a\r\nbc\r\n", 7 characters; CurrentLine "$ x" with LineCursor 5
        // puts the caret at 7 + min(5, 3) = 10.
        string before = _history.Count > 0 ? string.Join("\r\n", _history) + "\r\n" : "";
        _screenBox.Text = before + t.CurrentLine;
        _screenBox.Select(before.Length + Math.Min(t.LineCursor, t.CurrentLine.Length), 0);
        _screenBox.ScrollToCaret();
    }

    /// <summary>A key in the terminal box: true when it was sent to the server or used here.</summary>
    private bool TerminalKey(Keys key)
    {
        // Checked before the review test below, so review can always be turned off again.
        if (key == (Keys.Control | Keys.Shift | Keys.F11))
        {
            _review = !_review;
            Say(_review ? "Review on" : "Review off");
            if (!_review) UpdateScreen(force: true);
            return true;
        }
        // Copies the selection, or else the whole line the caret is on.
        if (key == (Keys.Control | Keys.Shift | Keys.C))
        {
            string text = _screenBox.SelectionLength > 0 ? _screenBox.SelectedText
                : _screenBox.Lines.ElementAtOrDefault(_screenBox.GetLineFromCharIndex(_screenBox.SelectionStart)) ?? "";
            if (text.Length > 0) Clipboard.SetText(text);
            Say(text.Length > 0 ? "Copied" : "Nothing to copy");
            return true;
        }
        // In review, when not connected, or with Alt, the key is left to the box and the form, so
        // menu access keys still work.
        if (_review || _session is null || (key & Keys.Alt) != 0) return false;
        string? send = XtermKey(key);
        // Plain characters return null here and are sent from KeyPress instead.
        if (send is null) return false;
        _session.Send(send);
        return true;
    }

    /// <summary>What an xterm sends for a key that isn't a plain character; null for plain characters.</summary>
    public static string? XtermKey(Keys key)
    {
        // Ctrl+letter without Shift becomes a control character: Ctrl+C is C - A + 1 = 3, so
        // "\x03". Ctrl+Shift is left for TalkTerm's own shortcuts.
        Keys code = key & Keys.KeyCode;
        if ((key & Keys.Control) != 0 && (key & Keys.Shift) == 0 && code >= Keys.A && code <= Keys.Z)
            return ((char)(code - Keys.A + 1)).ToString();
        // Any modifier other than Shift gives null; Shift+Up sends the same as Up, while Ctrl+Up
        // sends nothing.
        if ((key & Keys.Modifiers & ~Keys.Shift) != 0) return null;
        return code switch
        {
            Keys.Enter => "\r",
            Keys.Tab => "\t",
            Keys.Back => "\x7f",
            Keys.Escape => "\x1b",
            Keys.Up => "\x1b[A",
            Keys.Down => "\x1b[B",
            Keys.Right => "\x1b[C",
            Keys.Left => "\x1b[D",
            Keys.Home => "\x1b[H",
            Keys.End => "\x1b[F",
            Keys.Insert => "\x1b[2~",
            Keys.Delete => "\x1b[3~",
            Keys.PageUp => "\x1b[5~",
            Keys.PageDown => "\x1b[6~",
            _ => null,
        };
    }

    /// <summary>A text box whose keys go to the server before the form or the box use them.</summary>
    private sealed class TerminalBox : TextBox
    {
        /// <summary>
        /// Returns true when the key was used; set by MainForm.
        /// </summary>
        public Func<Keys, bool>? KeyHandler;

        /// <summary>
        /// Only while visible. A handled key stops there; otherwise the normal processing runs, so
        /// other shortcuts still work.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
            (Visible && KeyHandler?.Invoke(keyData) == true) || base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Sends a line typed in the command box, and Enter.</summary>
    private void SendCommand(string text) => _session?.Send(text + "\r");

    /// <summary>Ends the session, says why, and goes back to the server list.</summary>
    private void Disconnect(string reason)
    {
        // Returns at once when not connected, so repeated calls do nothing.
        if (_session is not { } session) return;
        // Fields are cleared before Dispose, so Output and Closed callbacks still queued by
        // BeginInvoke find _session different and do nothing.
        _session = null;
        _terminal = null;
        _reader = null;
        _quiet.Stop();
        session.Dispose();
        Sounds.Play(_prefs.SoundPack, SoundEvent.Disconnect, _prefs.SoundVolume);
        _terminalPanel.Visible = false;
        _serverPanel.Visible = true;
        _connectItem.Enabled = true;
        _disconnectItem.Enabled = false;
        Text = "TalkTerm";
        // An empty reason disconnects silently.
        if (reason.Length > 0) Tell(reason);
        _serverList.Focus();
    }

    private void ForgetPassword()
    {
        if (SelectedServer is not { } server) return;
        // True only when a stored password was deleted; the message says which.
        string said = CredentialStore.Delete(server.CredentialTarget)
            ? $"TalkTerm forgot the saved password for {server.Name}."
            : $"There was no saved password for {server.Name}.";
        _status.Text = said;
        MessageBox.Show(this, said, "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private ServerProfile? SelectedServer => _serverList.SelectedItem as ServerProfile;

    private void ReloadServers(int select)
    {
        _serverList.Items.Clear();
        foreach (var s in _servers) _serverList.Items.Add(s);
        // The index is clamped: removing the last of three servers passes 2, and with two left it
        // selects index 1. An empty list selects nothing.
        if (_serverList.Items.Count > 0)
            _serverList.SelectedIndex = Math.Clamp(select, 0, _serverList.Items.Count - 1);
    }

    private void AddServer()
    {
        var made = ServerDialog.Show(this, null);
        if (made is null) return;
        _servers.Add(made);
        Settings.SaveServers(_servers);
        // The new server is last, so it is selected.
        ReloadServers(_servers.Count - 1);
        _serverList.Focus();
    }

    private void EditServer()
    {
        // The index is read before the dialog so the changed profile replaces the one at the same
        // position.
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
        // Other servers using the same key file; always empty for a password server because hasKey
        // is false.
        var others = _servers.Where(s => s != server && hasKey && s.KeyFile == server.KeyFile).Select(s => s.Name).ToList();
        // Null cancels the removal; true means also delete the key.
        var deleteKey = RemoveServerDialog.Ask(this, server, hasKey, others);
        if (deleteKey is null) return;
        // A password server's stored password is deleted with it; key servers skip this.
        if (!hasKey) CredentialStore.Delete(server.CredentialTarget);
        if (deleteKey == true)
        {
            // The backup is offered first; the servers that shared the key switch to password login.
            if (MessageBox.Show(this, $"Back up the key {server.KeyFile} before deleting it?", "TalkTerm",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && !BackUpKey(server.KeyFile)) return;
            string key = server.KeyFile;
            KeyTools.DeleteKey(key);
            // This matches the removed server too; the others switch to password login because
            // their KeyFile is cleared.
            foreach (var other in _servers.Where(s => s.KeyFile == key)) other.KeyFile = "";
            Log.Info("Deleted an SSH key from this PC.");
        }
        _servers.Remove(server);
        Settings.SaveServers(_servers);
        ReloadServers(index);
        _serverList.Focus();
    }

    // ---- Users on the server and SSH keys ----------------------------------

    private void ShowUsers()
    {
        if (Connection() is not { } session) return;
        // Does nothing more when the window returns false.
        if (!ServerUsersWindow.Show(this, new ServerAdmin(session))) return;
        // The key TalkTerm logged in with is gone from the server: password login from now on.
        var server = session.Profile;
        // KeyFile is cleared on the connected profile and the server list is saved.
        server.KeyFile = "";
        Settings.SaveServers(_servers);
        Disconnect($"The key TalkTerm logged in with was deleted from {server.Name}, so it now logs in with {server.User}'s password. Connect again to type it.");
        // Disconnect's Tell has just put the reason in the status bar, and the message box repeats
        // it.
        MessageBox.Show(this, _status.Text, "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void CreateKey()
    {
        try
        {
            // Throws when a key is already at the default path; that message is shown as the
            // error.
            string path = KeyTools.CreateKey();
            Log.Info("Created an SSH key.");
            MessageBox.Show(this, $"Created a new SSH key at {path}, with its public half in {path}.pub. New servers use it.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CreateKey");
            ShowError(ex.Message);
        }
    }

    /// <summary>Backs up a key (picked when none is given) to a file the user chooses. True when it was saved.</summary>
    private bool BackUpKey(string? key)
    {
        // A null key means ask which one; cancelling the picker returns false.
        key ??= KeyPickerDialog.Pick(this, "Back up a key", "&Key to back up:");
        if (key is null) return false;
        // An empty passphrase means a plain copy.
        if (BackupPassphraseDialog.Ask(this) is not { } passphrase) return false;
        using var dialog = new SaveFileDialog { Title = "Save the key backup", FileName = Path.GetFileName(key), OverwritePrompt = true };
        // Every cancel returns false, which makes RemoveServer stop before deleting the key.
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        try
        {
            KeyTools.Backup(key, dialog.FileName, passphrase);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackUpKey");
            ShowError("Could not back up the key:\n" + ex.Message);
            return false;
        }
        Tell($"Saved the backup of {Path.GetFileName(key)} to {dialog.FileName}" + (passphrase.Length > 0 ? ", protected by its passphrase." : ", without a passphrase."));
        return true;
    }

    private void RestoreKey()
    {
        using var dialog = new OpenFileDialog { Title = "Choose the key backup" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string passphrase = "";
        // The empty passphrase is tried first, so a backup without one is restored without a
        // prompt.
        if (!KeyTools.Opens(dialog.FileName, ""))
        {
            string prompt = "Passphrase of the backup:";
            // Asks until a passphrase opens the backup or the dialog is cancelled.
            while (true)
            {
                if (PasswordDialog.AskOnce(this, "Restore a key", prompt) is not { } typed) return;
                if (KeyTools.Opens(dialog.FileName, typed)) { passphrase = typed; break; }
                prompt = "That passphrase doesn't open the backup. Type it again:";
                Say(prompt);
            }
        }
        try
        {
            // Restore throws when a key with that file name already exists, and that message is
            // shown.
            string path = KeyTools.Restore(dialog.FileName, passphrase);
            Log.Info("Restored an SSH key.");
            MessageBox.Show(this, $"Restored the key to {path}.", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RestoreKey");
            ShowError(ex.Message);
        }
    }

    /// <summary>After a crash: offers to send a problem report with the error through the feedback form.</summary>
    public void OfferErrorReport(Exception ex)
    {
        // Only Yes opens the feedback form, with the full exception text.
        if (MessageBox.Show(this,
                "Sorry, something went wrong in TalkTerm:\n" + ex.Message + "\n\nWould you like to send a problem report to Syrono?",
                "TalkTerm", MessageBoxButtons.YesNo, MessageBoxIcon.Error) != DialogResult.Yes) return;
        ShowFeedback(FeedbackKind.Problem, ex.ToString());
    }

    /// <summary>The feedback form, prefilled with the name and email it last sent, which it saves.</summary>
    private void ShowFeedback(FeedbackKind kind, string error = "")
    {
        // Null when the form was closed without sending; otherwise the name and email it sent are
        // kept for next time.
        if (FeedbackDialog.Show(this, kind, _prefs.FeedbackName, _prefs.FeedbackEmail, error) is not { } sent) return;
        (_prefs.FeedbackName, _prefs.FeedbackEmail) = sent;
        Settings.SavePreferences(_prefs);
    }

    // ---- Updates -----------------------------------------------------------

    /// <summary>
    /// Checks the update site off the UI thread. At start a skipped version isn't offered and
    /// nothing is said when there's no update; from the Help menu it always says what it found.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool atStart)
    {
        UpdateInfo? info;
        try
        {
            // At start the skipped version is passed so it isn't offered; from the menu "" passes
            // nothing as skipped.
            info = await Task.Run(() => Updater.CheckAsync(atStart ? _prefs.SkippedVersion : ""));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update check");
            // A failed check is logged; only the menu command shows it.
            if (!atStart) ShowError("Could not check for updates:\n" + UpdateErrors.Friendly(ex));
            return;
        }
        // Null means no version to offer.
        if (info is null)
        {
            if (!atStart) MessageBox.Show(this, $"You have the newest version, TalkTerm {Updater.CurrentDisplay}.", "TalkTerm",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Skip is offered only at start; other choices change nothing.
        switch (UpdateAvailableDialog.Ask(this, info, _session is not null, offerSkip: atStart))
        {
            case UpdateChoice.Skip:
                _prefs.SkippedVersion = info.Version;
                Settings.SavePreferences(_prefs);
                break;
            case UpdateChoice.Install:
                Install(info);
                break;
        }
    }

    /// <summary>Downloads the update, starts its installer, and closes TalkTerm (disconnecting first).</summary>
    private void Install(UpdateInfo info)
    {
        // Null when the download was cancelled or failed.
        if (UpdateDownloadDialog.Download(this, info) is not { } path) return;
        try
        {
            // UseShellExecute lets the system open the downloaded installer file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Install");
            ShowError("Could not start the update:\n" + UpdateErrors.Friendly(ex));
            return;
        }
        Log.Info($"Installing TalkTerm {info.Version}.");
        // _exiting skips the tray preference in OnClosing, which then disconnects before the
        // window closes.
        _exiting = true;
        Close();
    }
}
