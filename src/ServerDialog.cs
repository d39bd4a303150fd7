/*
 * Edits an existing server profile or creates a new one. Show copies a profile into the fields and
 * runs the dialog modally. On OK it builds a fresh profile from the trimmed fields; on cancel it
 * returns null. The Log in with list decides whether the key-file box and Browse button are
 * enabled and whether the key path is kept in the result. OK closes the dialog only after its
 * checks pass.
 */
namespace TalkTerm;

public sealed class ServerDialog : Form
{
	private const string PasswordChoice = "Password (asked when you connect, unless you choose to remember it)";
	private const string KeyChoice = "SSH key file";

	private readonly TextBox _name = new() { Width = 300, AccessibleName = "Name" };
	private readonly TextBox _host = new() { Width = 300, AccessibleName = "Host name or IP address" };
	private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Value = 22, Width = 100, AccessibleName = "Port" };
	private readonly TextBox _user = new() { Width = 300, AccessibleName = "User name" };
	private readonly ComboBox _login = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, AccessibleName = "Log in with" };
	private readonly TextBox _keyFile = new() { Width = 300, AccessibleName = KeyChoice };
	private readonly Button _browse = new() { Text = "&Browse for key file...", AutoSize = true };

	/// <summary>
	/// True only when the key choice is selected; the list holds just the two choice strings.
	/// </summary>
	private bool UseKey => (string)_login.SelectedItem == KeyChoice;

	private ServerDialog(ServerProfile p, bool isNew)
	{
		Text = (isNew ? "Add server" : "Edit server") + " - TalkTerm";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		Padding = new Padding(12);
		_name.Text = p.Name;
		_host.Text = p.Host;
		// Clamping keeps an out-of-range stored port from throwing, since NumericUpDown rejects
		// values outside 1 to 65535; for example, a stored 0 shows as 1.
		_port.Value = Math.Clamp(p.Port, 1, 65535);
		_user.Text = p.User;
		// An empty key path is prefilled with a key found on this PC, or else the default path, so
		// switching to key login already has a path in the box.
		_keyFile.Text = string.IsNullOrWhiteSpace(p.KeyFile) ? (KeyTools.FindKey() ?? Settings.DefaultKeyFile) : p.KeyFile;
		_login.Items.AddRange([PasswordChoice, KeyChoice]);

		// Adding a server uses a key already found on this PC; editing keeps the
		// login method it was created with.
		bool key = isNew ? KeyTools.FindKey() is not null : !string.IsNullOrWhiteSpace(p.KeyFile);
		_login.SelectedItem = key ? KeyChoice : PasswordChoice;
		_login.SelectedIndexChanged += (_, _) => UpdateKeyControls();
		// Called once directly because SelectedItem was set before the handler was attached.
		UpdateKeyControls();
		_browse.Click += (_, _) =>
		{
			using OpenFileDialog dialog = new()
			{
				Title = "Choose SSH key file",
				FileName = _keyFile.Text
			};
			if (dialog.ShowDialog(this) == DialogResult.OK)
				_keyFile.Text = dialog.FileName;
		};

		// OK has no DialogResult of its own, so the dialog stays open when a check fails; setting
		// DialogResult in the handler is what closes it.
		Button ok = new() { Text = "OK", AutoSize = true };
		Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
		ok.Click += (_, _) =>
		{
			if (_name.Text.Trim().Length == 0 || _host.Text.Trim().Length == 0 || _user.Text.Trim().Length == 0)
			{
				MessageBox.Show(this, "Name, host and user name are required.", "TalkTerm",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// The key file is checked only under key login. Under password login a missing file
			// doesn't matter, and Result drops the path.
			if (UseKey && !File.Exists(_keyFile.Text.Trim()))
			{
				MessageBox.Show(this, "That key file does not exist. Choose Password in the Log in with list, or browse for your key file.", "TalkTerm",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			DialogResult = DialogResult.OK;
		};
		AcceptButton = ok;
		CancelButton = cancel;

		// Controls fill the two columns left to right, so each Row puts a label beside its field.
		// The empty Label keeps Browse in the second column, and the button panel spans both
		// columns.
		TableLayoutPanel grid = new() { AutoSize = true, ColumnCount = 2 };
		static void Row(string label, Control c, TableLayoutPanel grid)
		{
			grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
			grid.Controls.Add(c);
		}
		Row("&Name:", _name, grid);
		Row("&Host:", _host, grid);
		Row("P&ort:", _port, grid);
		Row("&User:", _user, grid);
		Row("&Log in with:", _login, grid);
		Row("&Key file:", _keyFile, grid);
		grid.Controls.Add(new Label());
		grid.Controls.Add(_browse);
		FlowLayoutPanel buttons = new() { AutoSize = true };
		buttons.Controls.AddRange([ok, cancel]);
		grid.Controls.Add(buttons);
		grid.SetColumnSpan(buttons, 2);
		Controls.Add(grid);
	}

	private void UpdateKeyControls()
	{
		_keyFile.Enabled = UseKey;
		_browse.Enabled = UseKey;
	}

	/// <summary>
	/// A new profile is built on each read; only these five values are set from the fields, and
	/// everything else keeps the new profile's defaults.
	/// </summary>
	private ServerProfile Result => new()
	{
		Name = _name.Text.Trim(),
		Host = _host.Text.Trim(),
		Port = (int)_port.Value,
		User = _user.Text.Trim(),
		KeyFile = UseKey ? _keyFile.Text.Trim() : ""
	};

	// Returns null when cancelled.
	public static ServerProfile? Show(IWin32Window owner, ServerProfile? existing)
	{
		using ServerDialog dialog = new(existing ?? new ServerProfile(), existing is null);
		return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result : null;
	}
}
