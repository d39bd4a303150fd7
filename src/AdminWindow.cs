using System.Drawing;
using System.Windows.Forms;

namespace TalkTerm;

/// <summary>
/// Base for the server admin windows: an info label, a list, a row of
/// buttons ending in Close, and running work in the background while saying
/// what's happening and reporting errors.
/// </summary>
public abstract class AdminWindow : Form
{
    protected readonly ServerAdmin Admin;
    protected readonly ListView List = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false,
        HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
        Width = 680, Height = 260,
    };
    protected readonly Label Info = new()
    { AutoSize = true, MaximumSize = new Size(680, 0) };

    private readonly List<Button> _buttons = [];
    private bool _busy;

    protected AdminWindow(ServerAdmin admin, string title)
    {
        Admin = admin;
        Text = title + " - TalkTerm";

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // The prompt is asked for from the background thread of Busy, so it is passed to the UI
        // thread with Invoke and waits for the answer.
        admin.AskPassword = prompt =>
            (string?)Invoke(new Func<string?>(() => PasswordDialog.AskOnce(this, "Admin password", prompt)));
        // Closing is refused while work runs, so the background work never finishes against a
        // disposed window.
        FormClosing += (_, e) => { if (_busy) e.Cancel = true; };
    }

    /// <summary>
    /// A button that runs something in the background and takes part in the
    /// busy state automatically just from being made here.
    /// </summary>
    protected Button Btn(string text, Func<Task> click)
    {
        var b = new Button { Text = text, AutoSize = true };
        // Exceptions are caught inside Busy, so an async void handler here does not crash the
        // process.
        b.Click += async (_, _) => await click();
        _buttons.Add(b);
        return b;
    }

    /// <summary>
    /// The standard layout: a label, the list, and the given buttons with
    /// Close as the cancel button.
    /// </summary>
    protected void Build(string listLabel, params Control[] buttons)
    {
        var close = new Button
        {
            Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true,
        };
        CancelButton = close;

        var row = new FlowLayoutPanel { AutoSize = true };
        row.Controls.AddRange(buttons);
        row.Controls.Add(close);

        // One stacked panel holding everything, so the auto-sizing form
        // grows to fit it.
        var page = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        page.Controls.AddRange(
        [
            Info,
            new Label { Text = listLabel, AutoSize = true, Margin = new Padding(3, 10, 3, 0) },
            List, row,
        ]);
        Controls.Add(page);

        // Marks Delete as an input key for the list, so its KeyDown handler receives it.
        List.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) e.IsInputKey = true; };
    }

    /// <summary>Speaks something without it waiting to be read - for results and errors.</summary>
    protected void Say(string text) => ScreenReader.Speak(this, text, true);

    /// <summary>
    /// Runs one piece of work in the background with the buttons disabled,
    /// saying what's being done first. Returns false when nothing got done:
    /// the window was already busy, the work was cancelled, or it raised an
    /// error (shown here).
    /// </summary>
    protected async Task<bool> Busy(string working, Action work)
    {
        // A second start while busy, from a key press or a button, is ignored rather than queued.
        if (_busy) return false;
        _busy = true;
        foreach (var b in _buttons) b.Enabled = false;
        UseWaitCursor = true;
        Say(working);
        try
        {
            // Work runs off the UI thread; anything it touches on the window must go through
            // Invoke, as the password prompt does.
            await Task.Run(work);
            return true;
        }
        catch (OperationCanceledException)
        {
            Say("Cancelled.");
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Busy");
            MessageBox.Show(this, ex.Message, "TalkTerm",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally
        {
            UseWaitCursor = false;
            foreach (var b in _buttons) b.Enabled = true;
            _busy = false;
        }
    }

    /// <summary>
    /// Selects a row and gives it keyboard focus, for putting the cursor back
    /// where it was after a delete - the index is clamped to the list.
    /// </summary>
    protected void SelectRow(int index)
    {
        if (List.Items.Count == 0) return;
        // Clamped so a deleted last row puts the cursor on the new last row; an empty list selects
        // nothing.
        var item = List.Items[Math.Clamp(index, 0, List.Items.Count - 1)];
        item.Selected = item.Focused = true;
        item.EnsureVisible();
    }
}

/// <summary>
/// Lists the SSH keys allowed to log in as one account on the server, and
/// deletes them.
/// </summary>
public sealed class ServerKeysWindow : AdminWindow
{
    private readonly string _user;

    /// <summary>
    /// True after the key TalkTerm was logging in with has been deleted.
    /// </summary>
    public bool RemovedLoginKey { get; private set; }

    private List<AuthorizedKey> _keys = [];

    private ServerKeysWindow(ServerAdmin admin, string user) : base(admin, "SSH keys for " + user)
    {
        _user = user;
        List.AccessibleName = "SSH keys allowed to log in as " + user;
        List.Columns.Add("Name (comment)", 220);
        List.Columns.Add("Type", 100);
        List.Columns.Add("Note", 190);
        List.Columns.Add("Fingerprint", 160);
        Info.Text = "These keys can log in to this server as " + user +
                   ". Deleting a key stops whoever has it from logging in with it. " +
                   "Press Delete to delete the selected key.";

        var deleteKey = Btn("&Delete key...", DeleteSelectedAsync);
        var refreshBtn = Btn("&Refresh", LoadAsync);

        Build("&Keys:", deleteKey, refreshBtn);

        List.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                e.SuppressKeyPress = true;
                await DeleteSelectedAsync();
            }
        };
        // Loaded once the window is showing, so it draws while the list is
        // fetched.
        Shown += async (_, _) => await LoadAsync();
    }

    // -------------------------------------------------------------------
    //  Keys
    // -------------------------------------------------------------------

    private async Task LoadAsync()
    {
        // The selected row is kept so a refresh returns the cursor to the same position.
        var keep = List.SelectedIndices.Count > 0 ? List.SelectedIndices[0] : 0;
        // Assigned inside Busy and read after - hence a captured local.

        List<AuthorizedKey>? keys = null;
        if (!await Busy("Getting the key list...",
                        () => keys = Admin.ListKeys(_user)))
        { List.Focus(); return; }

        // Reached only when Busy returned true, which means the work ran and set keys.
        _keys = keys!;

        List.BeginUpdate();
        List.Items.Clear();
        foreach (var k in _keys)
        {
            var item = new ListViewItem(k.Comment.Length > 0 ? k.Comment : "(no name)") { Tag = k };
            item.SubItems.AddRange([k.Type, k.Note, k.Fingerprint]);
            List.Items.Add(item);
        }
        List.EndUpdate();

        SelectRow(keep);
        List.Focus();
        Say(_keys.Count switch { 0 => "No SSH keys can log in as " + _user + ".",
                                 1 => "1 key.", _ => $"{_keys.Count} keys." });
    }

    private async Task DeleteSelectedAsync()
    {
        if (List.SelectedItems.Count == 0 || List.SelectedItems[0].Tag is not AuthorizedKey k) return;

        var name = k.Comment.Length > 0 ? k.Comment : k.Fingerprint;
        // The note text set in ListKeys is what marks the login key.
        var isLogin = k.Note.StartsWith("The key you're logged in with");

        var warn = isLogin
            ? "This is the key TalkTerm is logged in with. After deleting it, " +
              "TalkTerm will log in to this server with " + _user + "'s password. " +
              "If password login is turned off on this server, you could lock yourself out.\n\n"
            : _keys.Count == 1
                ? $"This is the only key for {_user}, so {_user} will need a password to log in.\n\n"
                : "";

        if (MessageBox.Show(this,
                $"Delete this key from the server?\n\n{name}\n{k.Type} {k.Fingerprint}\n\n" +
                $"{warn}Whoever has this key won't be able to log in with it as {_user} any more.",
                "Delete key - TalkTerm", MessageBoxButtons.YesNo,
                isLogin ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        var index = List.SelectedIndices[0];   // where the cursor goes back to afterwards
        if (!await Busy("Deleting the key...",
                        () => Admin.RemoveKeys(_user, [k])))
            return;

        if (isLogin) RemovedLoginKey = true;
        Log.Info("Removed an SSH key from a server.");
        // LoadAsync reselects the old row, and SelectRow then moves it to the deleted key's
        // position.
        await LoadAsync();
        SelectRow(index);
        // Spoken after the load's own count announcement and interrupts it.
        Say($"Deleted the key {name}. {List.Items.Count} left.");
    }

    // -------------------------------------------------------------------

    /// <summary>
    /// Opens the window on an account and waits until it's closed. Returns
    /// whether the key TalkTerm logged in with was deleted.
    /// </summary>
    public static bool Show(IWin32Window owner, ServerAdmin admin, string user)
    {
        using var w = new ServerKeysWindow(admin, user);
        w.ShowDialog(owner);
        return w.RemovedLoginKey;
    }
}
