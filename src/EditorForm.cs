/*
 * Loads a remote file's bytes into a multiline text box and writes them back through the session's
 * SFTP client, keeping the file's byte order mark and its line-ending style. The constructor
 * records both from the loaded bytes, and SaveAsync rebuilds the bytes from them. _dirty is set by
 * typing and cleared by a successful save; it drives the title's star and decides whether closing
 * asks to save.
 */
using System.Text;

namespace TalkTerm;

// Edits one remote file over TalkTerm's own SFTP connection, so saving neither asks for the
// password again nor needs any setup on the server. A plain text box is all a screen reader
// needs - the whole file is its content.
public sealed class EditorForm : Form
{
	private readonly SshSession _session;
	private readonly string _path;
	/// <summary>
	/// _crlf and _bom are fixed at load and reapplied on every save. For a new file (null content)
	/// both stay false, so it is saved as UTF-8 with LF endings and no BOM.
	/// </summary>
	private readonly bool _crlf;
	private readonly bool _bom;
	private readonly TextBox _editor;
	private bool _dirty;
	private readonly ToolStripStatusLabel _status = new();

	public EditorForm(SshSession session, string path, byte[]? content)
	{
		_session = session;
		_path = path;
		string text = "";
		if (content is not null)
		{
			_bom = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF;
			// The decoder is built to throw on invalid UTF-8 instead of substituting characters,
			// so bytes that aren't UTF-8 make the constructor throw rather than open.
			text = new UTF8Encoding(false, true).GetString(content, _bom ? 3 : 0, content.Length - (_bom ? 3 : 0));
			// A single CRLF anywhere makes the whole file count as CRLF, so it is saved with CRLF
			// on every line.
			_crlf = text.Contains("\r\n");
		}

		// The text box breaks lines only at CRLF, so CRLF is first turned into LF and then every
		// LF into CRLF. For example, both "a\nb" and "a\r\nb" become "a\r\nb", with no doubled CR.
		_editor = new TextBox
		{
			Multiline = true,
			AcceptsReturn = true,
			AcceptsTab = true,
			WordWrap = false,
			ScrollBars = ScrollBars.Both,
			Dock = DockStyle.Fill,
			Font = new Font("Consolas", 11f),
			MaxLength = int.MaxValue,
			AccessibleName = "Editing " + path,
			Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n")
		};
		// This handler is attached after Text is set, so loading the file doesn't mark it dirty.
		// Only the first change updates the title.
		_editor.TextChanged += (_, _) => { if (!_dirty) { _dirty = true; UpdateTitle(); } };

		MenuStrip menu = new();
		ToolStripMenuItem fileMenu = new("&File");
		fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Save to server", null, async (_, _) => await SaveAsync()) { ShortcutKeys = Keys.Control | Keys.S });
		fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Close", null, (_, _) => Close()) { ShortcutKeyDisplayString = "Esc" });
		ToolStripMenuItem editMenu = new("&Edit");
		editMenu.DropDownItems.Add(new ToolStripMenuItem("&Go to line...", null, (_, _) => GoToLine()) { ShortcutKeys = Keys.Control | Keys.G });
		menu.Items.AddRange([fileMenu, editMenu]);

		StatusStrip status = new();
		status.Items.Add(_status);
		_status.Text = content is null ? "New file. Ctrl+S saves it to the server." : "Ctrl+S saves to the server. Escape closes.";

		// The Fill-docked editor is added first so that the status and menu strips, added after
		// it, claim their edges before it takes the remaining space.
		Controls.Add(_editor);
		Controls.Add(status);
		Controls.Add(menu);
		MainMenuStrip = menu;
		Width = 900;
		Height = 650;
		StartPosition = FormStartPosition.CenterParent;
		UpdateTitle();
		Shown += (_, _) => { _editor.Select(0, 0); _editor.Focus(); };
	}

	private void UpdateTitle() => Text = (_dirty ? "*" : "") + _path + " - " + _session.Profile.Name + " - TalkTerm editor";

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Escape is caught here, before the text box can use it, so it closes the editor from
		// anywhere; the close still goes through OnFormClosing's save prompt.
		if (keyData == Keys.Escape)
		{
			Close();
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}

	private async Task<bool> SaveAsync()
	{
		string saving = _editor.Text;
		// Line endings are normalised to LF and turned back into CRLF only for a CRLF file. For
		// example, box text "a\r\nb" is saved as "a\nb" for an LF file.
		string body = _editor.Text.Replace("\r\n", "\n");
		if (_crlf) body = body.Replace("\n", "\r\n");
		byte[] bytes = Encoding.UTF8.GetBytes(body);
		if (_bom) bytes = new List<byte> { 0xEF, 0xBB, 0xBF }.Concat(bytes).ToArray();
		_status.Text = "Saving...";
		try
		{
			// The write runs on a worker thread, so the window keeps responding. The code after
			// the await resumes on the UI thread, where the controls are updated.
			await Task.Run(() => _session.GetSftp().WriteAllBytes(_path, bytes));
		}
		catch (Exception ex)
		{
			_status.Text = "Save failed.";
			MessageBox.Show(this, "Could not save " + _path + ":\n" + ex.Message,
				"TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return false;
		}
		// Text typed while the upload ran isn't on the server yet, so it keeps the file dirty.
		_dirty = _editor.Text != saving;
		UpdateTitle();
		_status.Text = "Saved " + _path + ".";
		Announce("Saved " + Path.GetFileName(_path));
		return true;
	}

	private void GoToLine()
	{
		if (!int.TryParse(InputBox("Go to line number:", "Go to line"), out int line) || line < 1)
			return;
		line = Math.Min(line, Math.Max(_editor.Lines.Length, 1));
		int index = _editor.GetFirstCharIndexFromLine(line - 1);
		// An index of -1 means no such line. Otherwise the caret moves to the line's start and the
		// box scrolls it into view.
		if (index >= 0) { _editor.Select(index, 0); _editor.ScrollToCaret(); }
	}

	private string? InputBox(string prompt, string title)
	{
		using Form form = new()
		{
			Text = title,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			StartPosition = FormStartPosition.CenterParent,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			MaximizeBox = false,
			MinimizeBox = false,
			Padding = new Padding(12)
		};
		TextBox box = new() { Width = 200, AccessibleName = prompt };
		Button ok = new() { Text = "OK", DialogResult = DialogResult.OK };
		Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel };
		form.AcceptButton = ok;
		form.CancelButton = cancel;
		FlowLayoutPanel flow = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown };
		FlowLayoutPanel buttons = new() { AutoSize = true };
		buttons.Controls.AddRange([ok, cancel]);
		flow.Controls.AddRange([new Label { Text = prompt, AutoSize = true }, box, buttons]);
		form.Controls.Add(flow);
		// Returns null on Cancel or Escape, and TryParse in GoToLine treats null as not a number.
		return form.ShowDialog(this) == DialogResult.OK ? box.Text : null;
	}

	private void Announce(string text) => ScreenReader.Speak(_editor, text, true);

	/// <summary>
	/// e.Cancel must be set before the first await, because the closing code reads it as soon as
	/// this method returns at that await. After a successful save, Close runs this method again
	/// with _dirty false, unless text was typed during the upload, in which case it asks again.
	/// </summary>
	protected override async void OnFormClosing(FormClosingEventArgs e)
	{
		if (_dirty)
		{
			DialogResult choice = MessageBox.Show(this, "Save changes to " + _path + " on the server?",
				"TalkTerm", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			if (choice == DialogResult.Cancel) { e.Cancel = true; return; }
			if (choice == DialogResult.Yes)
			{
				// A failed save is reported by SaveAsync itself; stay open rather than lose the
				// text by closing.
				e.Cancel = true;
				if (await SaveAsync()) Close();
				return;
			}
			_dirty = false;
		}
		base.OnFormClosing(e);
	}
}
