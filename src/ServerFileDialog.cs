/*
 * A modal dialog for entering the name and server path of one file. Show builds it, filled from an
 * existing entry or blank, and returns a new ServerFile with both values trimmed, or null when the
 * dialog is cancelled.
 */
namespace TalkTerm;

using System.Windows.Forms;

/// <summary>Add or edit one file the user wants to pull from the server.</summary>
public sealed class ServerFileDialog : Form
{
    private readonly TextBox _name = new() { Width = 400, AccessibleName = "Name" };
    private readonly TextBox _path = new() { Width = 400, AccessibleName = "Path on the server" };

    /// <summary>
    /// isNew only picks the title; f supplies the starting text and is never written to.
    /// </summary>
    private ServerFileDialog(ServerFile f, bool isNew)
    {
        Text = (isNew ? "Add server file" : "Edit server file") + " - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _name.Text = f.Name;
        _path.Text = f.Path;

        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // OK has no preset DialogResult, so this check runs before the form closes; setting
        // DialogResult is what closes it.
        ok.Click += (_, _) =>
        {
            // Text made only of spaces counts as empty.
            if (_name.Text.Trim().Length == 0 || _path.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "Enter a name and a path.", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
        };
        // Enter clicks OK and runs the same check; Escape cancels.
        AcceptButton = ok;
        CancelButton = cancel;

        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        grid.Controls.Add(new Label { Text = "&Name:", AutoSize = true, Anchor = AnchorStyles.Left });
        grid.Controls.Add(_name);
        grid.Controls.Add(new Label { Text = "&Path:", AutoSize = true, Anchor = AnchorStyles.Left });
        grid.Controls.Add(_path);
        // An empty cell keeps the hint in the second column, under the text boxes.
        grid.Controls.Add(new Label());
        grid.Controls.Add(new Label { Text = "For example /etc/ssh/sshd_config. Use crontab for scheduled tasks.", AutoSize = true });
        var bottom = new FlowLayoutPanel { AutoSize = true };
        bottom.Controls.AddRange([ok, cancel]);
        grid.Controls.Add(bottom); grid.SetColumnSpan(bottom, 2);
        Controls.Add(grid);
    }

    /// <summary>Returns the edited file, or null when the user cancels.</summary>
    public static ServerFile? Show(IWin32Window owner, ServerFile? existing)
    {
        using var dlg = new ServerFileDialog(existing ?? new(), isNew: existing is null);
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
        // A fresh object is returned and the existing one is left unchanged, so the caller must
        // store the result itself.
        return new ServerFile { Name = dlg._name.Text.Trim(), Path = dlg._path.Text.Trim() };
    }
}
