/*
 * Confirms removal of one server profile and, when that profile has a key file, offers to delete
 * the key too, naming the other servers that share it. Ask builds and shows the dialog and reads
 * the check box after it closes. The caller supplies whether a key exists and the names of the
 * other servers using it.
 */
namespace TalkTerm;

// Removal has actual consequences, so it asks rather than removing on one keypress.
public sealed class RemoveServerDialog : Form
{
	private readonly CheckBox _deleteKey = new()
	{
		AutoSize = true,
		MaximumSize = new Size(480, 0),
		Margin = new Padding(3, 10, 3, 3)
	};

	private RemoveServerDialog(ServerProfile server, bool hasKey, IReadOnlyList<string> othersUsingKey)
	{
		Text = "Remove server - TalkTerm";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		Padding = new Padding(12);

		// The note about the saved password appears only for profiles without a key.
		Label what = new()
		{
			Text = $"Remove {server.Name} ({server.User}@{server.Host}) from the server list?" +
				(hasKey ? "" : "\n\nIts saved password, if any, is removed too."),
			AutoSize = true,
			MaximumSize = new Size(480, 0)
		};
		_deleteKey.Text = $"Also &delete its SSH key from this PC ({Path.GetFileName(server.KeyFile)})";
		// For example, othersUsingKey ["Web", "Db"] gives "Web, Db also use this key", while
		// ["Web"] gives "uses".
		Label caution = new()
		{
			Text = othersUsingKey.Count > 0
				? $"Careful: {string.Join(", ", othersUsingKey)} also {(othersUsingKey.Count == 1 ? "uses" : "use")} this key, and would switch to password login. TalkTerm offers to back it up first."
				: "No other server uses this key. TalkTerm offers to back it up first.",
			AutoSize = true,
			MaximumSize = new Size(480, 0),
			Margin = new Padding(20, 0, 3, 3)
		};
		Button remove = new() { Text = "&Remove", AutoSize = true, DialogResult = DialogResult.OK };
		Button cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
		AcceptButton = remove;
		CancelButton = cancel;

		FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
		buttons.Controls.AddRange([remove, cancel]);
		FlowLayoutPanel flow = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown };
		flow.Controls.Add(what);
		// The check box and its caution are added only when hasKey is true. Otherwise the box is
		// never shown, stays unchecked, and OK returns false.
		if (hasKey)
			flow.Controls.AddRange([_deleteKey, caution]);
		flow.Controls.Add(buttons);
		Controls.Add(flow);
		// Focus starts on Remove, which is also the accept button, so Enter confirms at once.
		Shown += (_, _) => remove.Focus();
	}

	// Null when cancelled; otherwise whether to delete the key.
	public static bool? Ask(IWin32Window owner, ServerProfile server, bool hasKey, IReadOnlyList<string> othersUsingKey)
	{
		using RemoveServerDialog dialog = new(server, hasKey, othersUsingKey);
		return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._deleteKey.Checked : null;
	}
}
