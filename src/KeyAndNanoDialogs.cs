/*
 * Three modal WinForms dialogs share one pattern: a private constructor builds an auto-sized fixed
 * dialog from stacked flow panels, and a static method shows it. That method reads the controls
 * after the dialog closes and returns null on cancel. The key picker closes through its OK button
 * or a double-click. The passphrase and nano dialogs leave OK without a DialogResult, so their
 * click handlers can check input and keep the form open by returning early.
 */
using System.Windows.Forms;

namespace TalkTerm;

/// <summary>Chooses one of the keys on this PC.</summary>
public sealed class KeyPickerDialog : Form
{
    private readonly ListBox _keys;

    /// <summary>
    /// Expects at least one key, since the first item is selected up front. Pick only builds the
    /// dialog when there are two or more.
    /// </summary>
    private KeyPickerDialog(string title, string prompt, List<string> keys)
    {
        Text = title + " - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _keys = new ListBox { Width = 460, Height = 140, AccessibleName = "SSH keys on this PC" };
        foreach (string key in keys) _keys.Items.Add(key);
        // Starting with a selection means the cast in Pick does not meet a missing item when OK is
        // pressed straight away.
        _keys.SelectedIndex = 0;
        _keys.DoubleClick += OnKeysDoubleClick;

        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([ok, cancel]);
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        layout.Controls.AddRange([new Label { Text = prompt, AutoSize = true }, _keys, buttons]);
        Controls.Add(layout);
    }

    /// <summary>Null when the person cancels or there are no keys to show.</summary>
    public static string? Pick(IWin32Window? owner, string title, string prompt)
    {
        var keys = KeyTools.ListKeys();
        if (keys.Count == 0)
        {
            MessageBox.Show(owner, "There are no SSH keys on this PC yet. Press Ctrl+Shift+K to create one.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        // A single key is returned without showing the dialog.
        if (keys.Count == 1) return keys[0];
        using var dialog = new KeyPickerDialog(title, prompt, keys);
        // OK and Cancel close the dialog through their DialogResult. Any result but OK, including
        // closing the window, returns null.
        return dialog.ShowDialog(owner) == DialogResult.OK ? (string)dialog._keys.SelectedItem! : null;
    }

    /// <summary>
    /// Setting DialogResult on a modal form closes it, so a double-click acts like OK.
    /// </summary>
    private void OnKeysDoubleClick(object? sender, System.EventArgs e) => DialogResult = DialogResult.OK;
}

/// <summary>Asks for a passphrase to protect a key backup.</summary>
public sealed class BackupPassphraseDialog : Form
{
    private readonly TextBox _pass = new() { UseSystemPasswordChar = true, Width = 320, AccessibleName = "Passphrase" };
    private readonly TextBox _confirm = new() { UseSystemPasswordChar = true, Width = 320, AccessibleName = "Type the passphrase again" };

    private BackupPassphraseDialog()
    {
        Text = "Protect the backup - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // This button has no DialogResult, because OnOkClick sets it only after every check
        // passes.
        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += OnOkClick;
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([ok, cancel]);
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        layout.Controls.AddRange([
            new Label
            {
                Text = "Choose a passphrase to protect the backup (recommended). You'll need it to restore the key on another computer. Leave both boxes empty for no passphrase.",
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(420, 0),
            },
            new Label { Text = "&Passphrase:", AutoSize = true }, _pass,
            new Label { Text = "Type it &again:", AutoSize = true }, _confirm,
            buttons,
        ]);
        Controls.Add(layout);
    }

    public static string? Ask(IWin32Window? owner)
    {
        using var dialog = new BackupPassphraseDialog();
        // An empty string means the person chose no passphrase, while null means they cancelled.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._pass.Text : null;
    }

    private void OnOkClick(object? sender, System.EventArgs e)
    {
        // On a mismatch both boxes are cleared so the passphrase is typed fresh twice.
        if (_pass.Text != _confirm.Text)
        {
            MessageBox.Show(this, "The two passphrases are different. Type them again.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _pass.Clear();
            _confirm.Clear();
            _pass.Focus();
            return;
        }
        // Rejects lengths 1 to 4: "abcd" fails, "abcde" passes, and an empty passphrase goes on to
        // the next check.
        if (_pass.Text.Length > 0 && _pass.Text.Length < 5)
        {
            MessageBox.Show(this, "Use at least 5 characters, or leave both boxes empty for no passphrase.",
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _pass.Focus();
            return;
        }
        // An empty passphrase needs an explicit Yes. No is the default button, so pressing Enter
        // keeps the dialog open.
        if (_pass.Text.Length == 0 && MessageBox.Show(this,
                "Save the backup without a passphrase?\n\nAnyone who gets the backup, for example by finding the USB drive, could log in to your servers with it.",
                "TalkTerm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            _pass.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
    }
}

/// <summary>Asks which file to open in nano on a server.</summary>
public sealed class NanoDialog : Form
{
    private readonly TextBox _path = new() { Width = 400, AccessibleName = "File to open in nano" };
    private readonly CheckBox _sudo = new() { Text = "Open with &sudo (for system files; the server may ask for your password)", AutoSize = true };

    private NanoDialog(bool sudo)
    {
        Text = "Edit a file with nano - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // The caller supplies the starting state of the sudo box.
        _sudo.Checked = sudo;

        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += OnOkClick;
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([ok, cancel]);
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        layout.Controls.AddRange([new Label { Text = "&File to open, for example /etc/hosts or notes.txt:", AutoSize = true }, _path, _sudo, buttons]);
        Controls.Add(layout);
    }

    /// <summary>Null when the person cancels.</summary>
    public static (string Path, bool Sudo)? Ask(IWin32Window? owner, bool sudo)
    {
        using var dialog = new NanoDialog(sudo);
        // The path comes back trimmed, so "  notes.txt " gives "notes.txt".
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? (dialog._path.Text.Trim(), dialog._sudo.Checked)
            : null;
    }

    private void OnOkClick(object? sender, System.EventArgs e)
    {
        // A blank or whitespace-only path leaves the dialog open with focus on the box.
        if (_path.Text.Trim().Length == 0)
        {
            _path.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
