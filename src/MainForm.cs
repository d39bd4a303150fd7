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
        Controls.Add(_serverPanel);

        ReloadServers(0);
        Shown += (_, _) => _serverList.Focus();
        FormClosed += (_, _) => { if (Current == this) Current = null; };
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
