/*
 * Shows every account on a server in a four-column list. Each command acts on the first selected
 * row: view that user's login keys, remove their admin rights, or delete them. Each server call
 * runs through Busy with a status message, and a false result ends the action without changes.
 * After a change, LoadAsync fetches the whole list again and restores the selection by position.
 * Show opens the window modally and reports whether the keys window removed a login key.
 */
namespace TalkTerm;

/// <summary>
/// The Users window: everyone with an account on the server, with a way to
/// remove their admin rights or delete them, and to see their login keys.
/// </summary>
public sealed class ServerUsersWindow : AdminWindow
{
    /// <summary>
    /// The last fetched list, used for the spoken summary and for counting admins before a delete.
    /// </summary>
    private List<ServerUser> _users = [];

    /// <summary>True when the keys window opened from here reported that a login key was removed.</summary>
    public bool RemovedLoginKey { get; private set; }

    private ServerUsersWindow(ServerAdmin admin)
        : base(admin, "Users on the server")
    {
        List.AccessibleName = "Users";
        List.Columns.Add("User", 140);
        List.Columns.Add("Full name", 170);
        List.Columns.Add("Admin (sudo)", 110);
        List.Columns.Add("Home folder", 230);

        Info.Text = $"People with accounts on this server. You're logged in as {admin.LoginUser}. " +
            "Changing other users needs admin rights; TalkTerm asks for your sudo password when needed and doesn't save it.";

        var viewKeys = Btn("View &keys...", ViewKeysAsync);
        var removeAdmin = Btn("Remove &admin rights...", RemoveAdminAsync);
        var delete = Btn("&Delete user...", DeleteAsync);
        var refresh = Btn("&Refresh", LoadAsync);
        Build("&Users:", viewKeys, removeAdmin, delete, refresh);

        // Delete deletes the selected user; Enter shows their keys.
        List.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                // Stops the key from also getting the list's own handling.
                e.SuppressKeyPress = true;
                await DeleteAsync();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await ViewKeysAsync();
            }
        };
        // Marks Enter as an input key so it reaches the list's KeyDown handler instead of being
        // used as a dialog key.
        List.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };

        // Load once the window is showing, rather than while the constructor
        // is still running, because the list is fetched over SSH.
        Shown += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Null when nothing is selected or the row's Tag isn't a ServerUser.
    /// </summary>
    private ServerUser? Selected => List.SelectedItems.Count > 0
        ? List.SelectedItems[0].Tag as ServerUser
        : null;

    private async Task LoadAsync()
    {
        // Restoring the selection by position means that after a deletion the same index lands on
        // the next user. An empty selection falls back to row 0.
        var keep = List.SelectedIndices.Count > 0 ? List.SelectedIndices[0] : 0;
        List<ServerUser>? users = null;
        // On failure the old rows and _users stay as they were.
        if (!await Busy("Getting the user list...", () => users = Admin.ListUsers()))
        {
            List.Focus();
            return;
        }

        // Relies on Busy having run the lambda, which sets users, whenever it returns true.
        _users = users!;
        List.BeginUpdate();
        List.Items.Clear();
        foreach (var u in _users)
        {
            // The "(you)" mark is display-only; actions compare against the Tag's Name.
            var item = new ListViewItem(u.Name == Admin.LoginUser ? u.Name + " (you)" : u.Name) { Tag = u };
            item.SubItems.AddRange([u.FullName, u.IsAdmin ? "Yes" : "No", u.Home]);
            List.Items.Add(item);
        }
        List.EndUpdate();
        SelectRow(keep);
        List.Focus();

        var admins = _users.Count(u => u.IsAdmin);
        // For example, 3 users with 1 admin gives "3 users, 1 with admin rights."
        Say($"{_users.Count} {(_users.Count == 1 ? "user" : "users")}, {admins} with admin rights.");
    }

    private async Task ViewKeysAsync()
    {
        if (Selected is not { } u) return;
        // Once set, this stays true for the life of the window, so a removal on any visit is
        // reported.
        if (ServerKeysWindow.Show(this, Admin, u.Name)) RemovedLoginKey = true;
        List.Focus();
        // Keeps the async Task signature the other handlers share, although the keys window is
        // shown synchronously.
        await Task.CompletedTask;
    }

    private async Task RemoveAdminAsync()
    {
        if (Selected is not { } u) return;
        if (!u.IsAdmin)
        {
            MessageBox.Show(this, $"{u.Name} doesn't have admin rights.", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (u.Name == Admin.LoginUser)
        {
            MessageBox.Show(this, "That's you. TalkTerm won't take away your own admin rights, so you can't lock yourself out.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var ok = MessageBox.Show(this,
            $"Take away {u.Name}'s admin rights?\n\nThey'll be removed from: {string.Join(", ", u.AdminGroups)}. " +
            "They can still log in, but can't use sudo. Anything already running as root isn't stopped.",
            "Remove admin rights - TalkTerm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        // No is the default button, so only an explicit Yes continues.
        if (ok != DialogResult.Yes) return;

        if (!await Busy($"Removing {u.Name}'s admin rights...", () => Admin.RemoveAdmin(u))) return;
        Log.Info("Removed a user's admin rights.");
        await LoadAsync();
        Say($"{u.Name} no longer has admin rights.");
    }

    private async Task DeleteAsync()
    {
        if (Selected is not { } u) return;
        if (u.Name == Admin.LoginUser)
        {
            MessageBox.Show(this, "That's the account you're logged in with. TalkTerm won't delete it.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The warning is shown only when this user is an admin, they are the sole admin in the
        // cached list, and the login isn't root. With two admins, there is no warning.
        var onlyAdmin = u.IsAdmin && _users.Count(x => x.IsAdmin) == 1 && Admin.LoginUser != "root";
        var choice = DeleteUserDialog.Ask(this, u, onlyAdmin);
        if (choice is null) return;
        var (home, running) = choice.Value;

        // Taken before the reload. Selected being non-null guarantees that a selected index
        // exists.
        var index = List.SelectedIndices[0];
        var notes = "";
        // notes gets the text DeleteUser returns, which is shown below the confirmation when it is
        // non-empty.
        if (!await Busy($"Deleting {u.Name}...", () => notes = Admin.DeleteUser(u, home, running))) return;
        Log.Info("Deleted a user on a server.");
        await LoadAsync();
        SelectRow(index);

        // For example: "bob is deleted, with their home folder."
        var message = $"{u.Name} is deleted{(home ? ", with their home folder" : "")}.";
        Say(message);
        MessageBox.Show(this, message + (notes.Length > 0 ? "\n\nThe server said:\n" + notes : ""),
            "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static bool Show(IWin32Window owner, ServerAdmin admin)
    {
        using var window = new ServerUsersWindow(admin);
        window.ShowDialog(owner);
        // Read after ShowDialog returns and before the using disposes the window.
        return window.RemovedLoginKey;
    }
}
