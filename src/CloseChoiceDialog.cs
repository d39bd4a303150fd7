/*
 * Asks, in a modal dialog, whether closing the main window should hide TalkTerm in the system tray
 * or exit it, and whether to keep that answer. Ask builds the dialog, shows it over the owner, and
 * reads the two radio buttons and the check box once it closes.
 */
namespace TalkTerm;

public sealed class CloseChoiceDialog : Form
{
	private readonly RadioButton _tray;
	private readonly RadioButton _exit;
	private readonly CheckBox _remember;

	private CloseChoiceDialog()
	{
		Text = "Close TalkTerm";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		Padding = new Padding(12);

		_tray = new RadioButton { Text = "&Hide TalkTerm in the system tray", AutoSize = true, Checked = true };
		_exit = new RadioButton { Text = "&Exit TalkTerm", AutoSize = true };
		_remember = new CheckBox { Text = "&Remember my choice and don't ask again", AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
		GroupBox group = new() { Text = "What would you like to do?", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
		FlowLayoutPanel radios = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
		// Both radio buttons sit in one panel, which makes them a single group where checking one
		// clears the other. Tray starts checked, so pressing OK without changing anything means
		// Tray.
		radios.Controls.AddRange([_tray, _exit]);
		group.Controls.Add(radios);

		Button ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
		Button cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
		AcceptButton = ok;
		CancelButton = cancel;
		FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
		buttons.Controls.AddRange([ok, cancel]);

		FlowLayoutPanel flow = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown };
		flow.Controls.AddRange([group, _remember, buttons]);
		Controls.Add(flow);

		// Once the dialog is visible, focus goes to the checked radio button, so the first arrow
		// keys act on the choice rather than on a button.
		Shown += (_, _) => _tray.Focus();
	}

	// Null when cancelled; otherwise what the window's close button should do now, plus
	// whether to remember the choice.
	public static (CloseAction Action, bool Remember)? Ask(IWin32Window owner)
	{
		using CloseChoiceDialog dialog = new();
		// The controls are read before the using block disposes the dialog. Cancel, Escape and the
		// title-bar close all give a result other than OK, so each of them returns null.
		return dialog.ShowDialog(owner) == DialogResult.OK
			? (dialog._exit.Checked ? CloseAction.Exit : CloseAction.Tray, dialog._remember.Checked)
			: null;
	}
}
