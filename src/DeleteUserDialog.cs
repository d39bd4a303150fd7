/*
 * Asks the user to confirm deleting a server account and collects two options. The private
 * constructor builds the warning text, two check boxes (both ticked by default) and Delete/Cancel
 * buttons, stacked top to bottom. Ask shows the form modally and returns null unless Delete was
 * pressed; otherwise it returns the two check box states.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalkTerm;

/// <summary>
/// Confirmation for deleting a user, with options: also delete their home folder, and end their
/// running programs first. Escape and the close button cancel.
/// </summary>
public sealed class DeleteUserDialog : Form
{
    /// <summary>
    /// Kept as fields because Ask reads their Checked state after ShowDialog returns.
    /// </summary>
    readonly CheckBox _home;
    readonly CheckBox _end;

    DeleteUserDialog(ServerUser user, bool onlyAdminLeft)
    {
        Text = "Delete " + user.Name + " - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // A 500-pixel maximum width with height 0 makes the auto-sized label wrap long text rather
        // than widen the form.
        var info = new Label { AutoSize = true, MaximumSize = new Size(500, 0) };
        // The full name appears only when it is non-empty. The admin sentence and the only-admin
        // warning appear only when their flags are true.
        info.Text = "Delete the account " + user.Name + (user.FullName.Length > 0 ? " (" + user.FullName + ")" : "") + " from this server?\n\n"
                    + "They won't be able to log in any more, with a password or a key."
                    + (user.IsAdmin ? " Their admin (sudo) rights go with the account." : "")
                    + (onlyAdminLeft ? "\n\nCareful: they're the only user with admin rights." : "")
                    + "\n\nThis can't be undone.";

        _home = new CheckBox { Text = "Also delete their &home folder (" + user.Home + ") and everything in it", AutoSize = true, Checked = true, MaximumSize = new Size(500, 0) };
        _end = new CheckBox { Text = "&End their running programs and log them out first", AutoSize = true, Checked = true };

        // Each button's DialogResult closes the form with that result. Ask treats only OK as a
        // confirmation.
        var ok = new Button { Text = "&Delete user", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Makes Escape act like Cancel, which gives Ask its null result.
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
        buttons.Controls.AddRange([ok, cancel]);

        var stack = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        stack.Controls.AddRange([info, _home, _end, buttons]);
        Controls.Add(stack);

        Shown += (_, _) => _home.Focus();
    }

    /// <summary>Ask before deleting a user. Null when cancelled; otherwise whether to delete the home
    /// folder and whether to end their sessions first.</summary>
    public static (bool Home, bool EndSessions)? Ask(IWin32Window owner, ServerUser user, bool onlyAdminLeft)
    {
        // The using disposes the form when Ask returns, after the check box values have been read.
        using var dialog = new DeleteUserDialog(user, onlyAdminLeft);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        return (dialog._home.Checked, dialog._end.Checked);
    }
}
