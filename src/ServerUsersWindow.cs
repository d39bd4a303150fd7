using System.Windows.Forms;

namespace TalkTerm;

/// <summary>
/// Manage the users with accounts on the server: list them, remove admin (sudo) rights, delete
/// accounts, and show a user's SSH keys.
/// </summary>
public sealed class ServerUsersWindow : AdminWindow
{
    /// <summary>Did this get rid of our own login user's only key, so the caller should log out.</summary>
    public bool RemovedLoginKey { get; private set; }

    List<ServerUser> _users = new();

    /// <summary>
    /// Private; callers go through Show, which reports RemovedLoginKey once the dialog closes.
    /// </summary>
    ServerUsersWindow(ServerAdmin admin) : base(admin, "Users on the server")
    {
        List.AccessibleName = "Users";
        List.Columns.Add("User", 140);
        List.Columns.Add("Full name", 170);
        List.Columns.Add("Admin (sudo)", 110);
        List.Columns.Add("Home folder", 230);
        Info.Text = "People with accounts on this server. You're logged in as " + admin.LoginUser
                    + ". Changing other users needs admin rights; TalkTerm asks for your sudo password when needed and doesn't save it.";

        var keysBtn = Btn("View &keys...", ViewKeysAsync);
        var adminBtn = Btn("Remove &admin rights...", RemoveAdminAsync);
        var deleteBtn = Btn("&Delete user...", DeleteAsync);
        var refreshBtn = Btn("&Refresh", LoadAsync);
        Build("&Users:", [keysBtn, adminBtn, deleteBtn, refreshBtn]);

        List.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; await DeleteAsync(); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ViewKeysAsync(); }
        };
        // Marking Enter as an input key lets it reach the KeyDown handler above rather than being
        // handled as a dialog key.
        List.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };

        Shown += async (_, _) => await LoadAsync();
    }

    ServerUser? Selected => List.SelectedItems.Count > 0 ? List.SelectedItems[0].Tag as ServerUser : null;

    async Task LoadAsync()
    {
        // Remember the selected row so a refresh keeps the user's place; with nothing selected,
        // start at the first row.
        var keep = List.SelectedIndices.Count > 0 ? List.SelectedIndices[0] : 0;
        List<ServerUser>? users = null;
        // users is only assigned inside the lambda, so it's used only when Busy reports success.
        // On failure the old list stays as it was.
        if (!await Busy("Getting the user list...", () => { users = Admin.ListUsers(); })) { List.Focus(); return; }
        _users = users!;
        List.BeginUpdate();
        List.Items.Clear();
        foreach (var u in _users)
        {
            // "(you)" is display text only; Tag holds the ServerUser, so nothing reads the name
            // back from the row.
            var item = new ListViewItem(u.Name == Admin.LoginUser ? u.Name + " (you)" : u.Name) { Tag = u };
            item.SubItems.AddRange(new[] { u.FullName, u.IsAdmin ? "Yes" : "No", u.Home });
            List.Items.Add(item);
        }
        List.EndUpdate();
        SelectRow(keep);
        List.Focus();
        var admins = _users.Count(u => u.IsAdmin);
        Say($"{_users.Count} {(_users.Count == 1 ? "user" : "users")}, {admins} with admin rights.");
    }

    async Task ViewKeysAsync()
    {
        var u = Selected;
        if (u is null) return;
        // Once set, RemovedLoginKey is never cleared, so a later key view can't undo the request
        // to log out.
        if (ServerKeysWindow.Show(this, Admin, u.Name)) RemovedLoginKey = true;
        List.Focus();
        await Task.CompletedTask;
    }

    async Task RemoveAdminAsync()
    {
        var u = Selected;
        if (u is null) return;
        if (!u.IsAdmin) { MessageBox.Show(this, u.Name + " doesn't have admin rights.", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (u.Name == Admin.LoginUser)
        {
            MessageBox.Show(this, "That's you. TalkTerm won't take away your own admin rights, so you can't lock yourself out.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this,
                $"Take away {u.Name}'s admin rights?\n\nThey'll be removed from: {string.Join(", ", u.AdminGroups)}. " +
                "They can still log in, but can't use sudo. Anything already running as root isn't stopped.",
                "Remove admin rights - TalkTerm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes) return;
        // On failure Busy returns false, so the list isn't reloaded and nothing is announced.
        if (!await Busy("Removing " + u.Name + "'s admin rights...", () => Admin.RemoveAdmin(u))) return;
        Log.Info("Removed a user's admin rights.");
        await LoadAsync();
        Say(u.Name + " no longer has admin rights.");
    }

    async Task DeleteAsync()
    {
        var u = Selected;
        if (u is null) return;
        if (u.Name == Admin.LoginUser)
        {
            MessageBox.Show(this, "That's the account you're logged in with. TalkTerm won't delete it.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var choice = DeleteUserDialog.Ask(this, u,
            onlyAdminLeft: u.IsAdmin && _users.Count(x => x.IsAdmin) == 1 && Admin.LoginUser != "root");
        if (choice is null) return;
        // Read before LoadAsync rebuilds the list. Selected was non-null, so there is a selected
        // index. Reselecting the same index lands on the row that followed the deleted user.
        var index = List.SelectedIndices[0];
        var notes = "";
        // notes stays "" if DeleteUser isn't reached, and the server's text is shown only when it
        // is non-empty.
        if (!await Busy("Deleting " + u.Name + "...", () => notes = Admin.DeleteUser(u, choice.Value.Home, choice.Value.EndSessions))) return;
        Log.Info("Deleted a user on a server.");
        await LoadAsync();
        SelectRow(index);
        var said = u.Name + " is deleted" + (choice.Value.Home ? ", with their home folder" : "") + ".";
        Say(said);
        MessageBox.Show(this, said + (notes.Length > 0 ? "\n\nThe server said:\n" + notes : ""), "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Open the users window; true means the caller should log out (we deleted our own login user's last key).</summary>
    public static bool Show(IWin32Window owner, ServerAdmin admin)
    {
        using var w = new ServerUsersWindow(admin);
        w.ShowDialog(owner);
        return w.RemovedLoginKey;
    }
}
