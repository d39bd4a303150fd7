/*
 * Modal password prompt with two entry points. AskOnce hides the remember box and returns just the
 * text, while Ask shows the box and returns the text with the remember choice as a PasswordAnswer.
 * OK goes through OnOkClick, which makes the person confirm saving before the dialog closes.
 * Neither path checks the password itself, so an empty one is returned as is.
 */
using System.Windows.Forms;

namespace TalkTerm;

/// <summary>The password that was typed, and whether to remember it.</summary>
public readonly record struct PasswordAnswer(string Password, bool Remember);

/// <summary>Asks for an SSH password or key passphrase.</summary>
public sealed class PasswordDialog : Form
{
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, Width = 300 };
    private readonly CheckBox _remember = new() { Text = "&Remember this password on this PC", AutoSize = true };

    /// <summary>
    /// When offerRemember is false, the checkbox is left out of the layout but still holds the
    /// remember value.
    /// </summary>
    private PasswordDialog(string prompt, bool remember, bool offerRemember = true)
    {
        Text = "Password - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var label = new Label { Text = prompt, AutoSize = true };
        _password.AccessibleName = prompt;
        _remember.Checked = remember;

        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        ok.Click += OnOkClick;
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.AddRange([ok, cancel]);

        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        Control[] offered = offerRemember
            ? [label, _password, _remember, buttons]
            : [label, _password, buttons];
        layout.Controls.AddRange(offered);
        Controls.Add(layout);
    }

    /// <summary>One password, asked for every time: unlocking a backup or an encrypted key.</summary>
    public static string? AskOnce(IWin32Window? owner, string title, string prompt)
    {
        // The initializer runs after the constructor, so this title replaces the default one.
        using var dialog = new PasswordDialog(prompt, remember: false, offerRemember: false) { Text = title + " - TalkTerm" };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._password.Text : null;
    }

    /// <summary>Null when the person cancels.</summary>
    public static PasswordAnswer? Ask(IWin32Window? owner, string prompt, bool remember = false)
    {
        using var dialog = new PasswordDialog(prompt, remember);
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? new PasswordAnswer(dialog._password.Text, dialog._remember.Checked)
            : null;
    }

    private void OnOkClick(object? sender, System.EventArgs e)
    {
        // AskOnce passes false and never shows the box, so only Ask reaches this prompt.
        if (_remember.Checked)
        {
            // The password goes in Windows Credential Manager.
            var reply = MessageBox.Show(this,
                "Save this password on this PC?\n\n" +
                "It is kept in Windows Credential Manager, encrypted with your Windows login. " +
                "Anyone who can sign in to this Windows account will be able to connect to this " +
                "server without typing it.\n\nOnly do this on your own PC. You can remove it " +
                "later from the server list: press the Applications key on the server and " +
                "choose Forget saved password.",
                "Save password - TalkTerm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // Declining unticks the box and keeps the dialog open. The person presses OK again to
            // continue without saving.
            if (reply != DialogResult.Yes)
            {
                _remember.Checked = false;
                _remember.Focus();
                return;
            }
        }
        DialogResult = DialogResult.OK;
    }
}
