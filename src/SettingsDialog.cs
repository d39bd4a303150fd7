using System.Collections.Generic;
using System.Linq;

namespace TalkTerm;

/// <summary>Tabs for reading, nano and sounds, plus the editable list of server files.</summary>
public sealed class SettingsDialog : Form
{
    // Reading
    private static readonly (string Label, ReadingMode Mode)[] ReadingChoices =
    {
        ("Smart: progress, errors, questions and a summary when a command finishes", ReadingMode.Smart),
        ("Last line only: the newest line each time output pauses", ReadingMode.LastLine),
        ("Everything: every line as it arrives", ReadingMode.Everything)
    };
    private static readonly (string Label, int Step)[] ProgressChoices =
    {
        ("Every percent (13 percent, 14 percent, 15 percent...)", 1),
        ("Every 5 percent", 5),
        ("Every 10 percent", 10),
        ("Don't read progress", 0)
    };
    private readonly Preferences _prefs;
    private readonly ComboBox _reading = Combo("Reading mode");
    private readonly CheckBox _announce = Check("&Read new output automatically");
    private readonly ComboBox _progress = Combo("Read progress");

    // nano
    private static readonly (string Label, EditCommandTarget Target)[] EditChoices =
    {
        ("The accessible editor", EditCommandTarget.AccessibleEditor),
        ("nano", EditCommandTarget.Nano)
    };
    private readonly CheckBox _nanoMenu = Check("Show \"Edit a file with &nano\" in the File menu");
    private readonly CheckBox _filesMenu = Check("Show the Server &files menu (quick access to server settings files)");
    private readonly CheckBox _sudo = Check("Open server files with &sudo (the server may ask for your password)");
    private readonly CheckBox _messages = Check("Read &messages at the bottom of the screen, like \"Wrote 12 lines\"");
    private readonly CheckBox _fileName = Check("Read the file name when nano &opens");
    private readonly CheckBox _shortcuts = Check("Read nano's shortcut &list when it opens");
    private readonly ComboBox _editCommand = Combo("The edit command opens files in");

    // Sounds
    private const string NoSounds = "No sounds";
    private readonly ComboBox _pack = Combo("Sound pack");
    private readonly ComboBox _volume = Combo("Volume");
    private static readonly int[] VolumeChoices = { 100, 80, 60, 40, 20 };

    // Server files
    private readonly ListBox _files = new() { Width = 520, Height = 220, AccessibleName = "Server files" };
    private readonly List<ServerFile> _fileList;

    // General
    private static readonly string[] TerminalModes =
    {
        "Novice: read-only output box and a separate command box",
        "Advanced: type straight into the terminal, like other SSH clients"
    };
    private readonly ComboBox _terminalMode = Combo("Terminal mode");
    private static readonly (string Label, CloseAction Action)[] CloseChoices =
    {
        ("Ask me each time", CloseAction.Ask),
        ("Hide TalkTerm in the system tray", CloseAction.Tray),
        ("Exit TalkTerm", CloseAction.Exit)
    };
    private readonly ComboBox _closeAction = Combo("When I close the window with Alt+F4 or the X button");
    private readonly CheckBox _minimizeToTray = Check("&Minimize to the system tray instead of the taskbar");
    private readonly CheckBox _checkUpdates = Check("&Check for updates when TalkTerm starts");

    private SettingsDialog(Preferences prefs)
    {
        // Works on a clone so Cancel leaves the caller's preferences untouched. Result() writes
        // only into this copy, and Show hands it back only after OK.
        _prefs = prefs.Clone();
        // The server file list is copied item by item, so edits made here never change the
        // ServerFile objects the caller still holds.
        _fileList = _prefs.ServerFiles.Select(f => new ServerFile { Name = f.Name, Path = f.Path }).ToList();
        Text = "Settings - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // Reading tab
        Fill(_reading, ReadingChoices.Select(c => c.Label),
            Array.FindIndex(ReadingChoices, c => c.Mode == _prefs.Reading));
        _announce.Checked = _prefs.AnnounceOutput;
        var step = Array.FindIndex(ProgressChoices, c => c.Step == _prefs.ProgressStep);
        // A progress step that matches no choice falls back to index 0, every percent. Fill would
        // clamp -1 to 0 as well, so this only makes the fallback explicit.
        Fill(_progress, ProgressChoices.Select(c => c.Label), step < 0 ? 0 : step);
        var tabReading = Page("Reading",
            Labeled("Reading &mode:", _reading),
            _announce,
            Labeled("Read &progress:", _progress));

        // nano tab
        _nanoMenu.Checked = _prefs.NanoMenuItem;
        _filesMenu.Checked = _prefs.ServerFilesMenu;
        _sudo.Checked = _prefs.UseSudo;
        _messages.Checked = _prefs.ReadScreenMessages;
        _fileName.Checked = _prefs.ReadFileNameOnOpen;
        _shortcuts.Checked = _prefs.ReadShortcutsOnOpen;
        Fill(_editCommand, EditChoices.Select(c => c.Label),
            Array.FindIndex(EditChoices, c => c.Target == _prefs.EditCommand));
        var tabNano = Page("nano",
            _nanoMenu, _filesMenu, _sudo, _messages, _fileName, _shortcuts,
            Labeled("The &edit command opens files in:", _editCommand));

        // Server files tab
        ReloadFiles(0);
        var add = Btn("&Add...", (_, _) => AddFile());
        var edit = Btn("&Edit...", (_, _) => EditFile());
        var remove = Btn("&Remove", (_, _) => RemoveFile());
        var restore = Btn("Restore &defaults", (_, _) => RestoreDefaults());
        _files.DoubleClick += (_, _) => EditFile();
        _files.KeyDown += (_, e) =>
        {
            // Delete removes the selected file, after asking. Handled stops the key from going any
            // further.
            if (e.KeyCode == Keys.Delete) { RemoveFile(); e.Handled = true; }
        };
        var fileButtons = new FlowLayoutPanel { AutoSize = true };
        fileButtons.Controls.AddRange(new Control[] { add, edit, remove, restore });
        var tabFiles = Page("Server files",
            new Label
            {
                Text = "These files appear in the Server files menu and open in nano. "
                     + "Use * to open several files, or crontab for scheduled tasks.",
                AutoSize = true,
                MaximumSize = new Size(520, 0)
            },
            Labeled("Server &files:", _files),
            fileButtons);

        // Sounds tab
        ReloadPacks(_prefs.SoundPack);
        var vol = Array.FindIndex(VolumeChoices, v => v == _prefs.SoundVolume);
        // A stored volume that isn't one of VolumeChoices selects index 1 (80 percent), not the
        // first entry. A volume of 50, for example, shows as 80 percent.
        Fill(_volume, VolumeChoices.Select(v => $"{v} percent"), vol < 0 ? 1 : vol);
        var preview = new FlowLayoutPanel { AutoSize = true };
        preview.Controls.AddRange(new Control[]
        {
            Btn("Play &connect sound", (_, _) => Preview(SoundEvent.Connect)),
            Btn("Play &disconnect sound", (_, _) => Preview(SoundEvent.Disconnect))
        });
        var packButtons = new FlowLayoutPanel { AutoSize = true };
        packButtons.Controls.AddRange(new Control[]
        {
            Btn("Add a pack from a &zip file...", (_, _) => AddPack(true)),
            Btn("Add a pack from a fold&er...", (_, _) => AddPack(false)),
            Btn("Open the sound packs &folder", (_, _) => OpenPacksFolder())
        });
        var tabSounds = Page("Sounds",
            new Label
            {
                Text = "TalkTerm plays a sound when it connects to a server and when it disconnects. "
                     + "A sound pack is a folder with connect.mp3 and disconnect.mp3 in it (WAV files work too).",
                AutoSize = true,
                MaximumSize = new Size(520, 0)
            },
            Labeled("Sound &pack:", _pack),
            Labeled("&Volume:", _volume),
            preview,
            packButtons);

        // General tab: terminal mode
        Fill(_terminalMode, TerminalModes, _prefs.AdvancedTerminal ? 1 : 0);
        // When the window's X button is pressed.
        Fill(_closeAction, CloseChoices.Select(c => c.Label),
            Array.FindIndex(CloseChoices, c => c.Action == _prefs.CloseButton));
        _minimizeToTray.Checked = _prefs.MinimizeToTray;
        _checkUpdates.Checked = _prefs.CheckForUpdates;
        var tabGeneral = Page("General",
            Labeled("&Terminal mode:", _terminalMode),
            new Label
            {
                Text = "Novice keeps what the server prints in a read-only box you can review, "
                     + "with commands typed in their own box. Advanced works like PuTTY: every key goes "
                     + "to the server, including Tab completion, Up and Down for the server's history, "
                     + "and Ctrl+C. Ctrl+Shift+F11 lets you review the terminal, and Ctrl+Shift+C copies.",
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(3, 3, 3, 16)
            },
            new Label
            {
                Text = "File, Hide in system tray (Ctrl+Shift+H) puts TalkTerm in the system tray. "
                     + "Press Windows+B to reach the tray, then Enter on TalkTerm to show it again.",
                AutoSize = true,
                MaximumSize = new Size(520, 0)
            },
            Labeled("When I c&lose the window (Alt+F4 or the X button):", _closeAction),
            _minimizeToTray,
            new Label
            {
                Text = $"You have TalkTerm {Updater.CurrentDisplay}. TalkTerm checks updates.example for a new "
                     + "version and asks before installing it. You can also check any time from the Help menu.",
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(3, 16, 3, 3)
            },
            _checkUpdates);

        var tabs = new TabControl { AccessibleName = "Settings pages", Width = 580, Height = 420 };
        // The order of the tabs is the order of this array.
        tabs.TabPages.AddRange(new[] { tabReading, tabNano, tabFiles, tabSounds, tabGeneral });

        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Enter presses OK and Escape presses Cancel, and each closes the dialog with its
        // DialogResult.
        AcceptButton = ok;
        CancelButton = cancel;
        var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
        buttons.Controls.AddRange(new Control[] { ok, cancel });

        var rows = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        rows.Controls.AddRange(new Control[] { tabs, buttons });
        Controls.Add(rows);
    }

    /// <summary>
    /// The combos are drop-down lists, so the user can only choose one of the given items and
    /// SelectedIndex always indexes the matching choice array.
    /// </summary>
    private static ComboBox Combo(string name) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 520,
        AccessibleName = name
    };

    private static CheckBox Check(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(3, 6, 3, 6)
    };

    private static Button Btn(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        return button;
    }

    private static void Fill(ComboBox box, IEnumerable<string> items, int selected)
    {
        box.Items.AddRange(items.Cast<object>().ToArray());
        // A choice that wasn't found (-1 from FindIndex) becomes index 0. That way every combo has
        // a selection, and Result() can index its choice array without a range check.
        box.SelectedIndex = Math.Max(0, selected);
    }

    /// <summary>A label with its control below it, for comboboxes.</summary>
    private static Control Labeled(string label, Control control)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            Margin = new Padding(3, 6, 3, 6)
        };
        row.Controls.AddRange(new Control[]
        {
            new Label { Text = label, AutoSize = true },
            control
        });
        return row;
    }

    private static TabPage Page(string title, params Control[] controls)
    {
        var page = new TabPage(title) { Padding = new Padding(10) };
        // Contents stack vertically without wrapping. A page taller than the tab scrolls instead.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true
        };
        flow.Controls.AddRange(controls);
        page.Controls.Add(flow);
        return page;
    }

    private void ReloadFiles(int select)
    {
        _files.Items.Clear();
        foreach (var f in _fileList) _files.Items.Add(f);
        if (_files.Items.Count > 0)
            _files.SelectedIndex = Math.Clamp(select, 0, _files.Items.Count - 1);
    }

    private void AddFile()
    {
        var made = ServerFileDialog.Show(this, null);
        if (made == null) return;
        _fileList.Add(made);
        ReloadFiles(_fileList.Count - 1);
        _files.Focus();
    }

    private void EditFile()
    {
        // With nothing selected there is nothing to edit. This also covers a double-click on empty
        // space in the list.
        if (_files.SelectedIndex < 0) return;
        var index = _files.SelectedIndex;
        var changed = ServerFileDialog.Show(this, _fileList[index]);
        if (changed == null) return;
        // The edited file replaces the old entry at the same position, so the list order is kept
        // and the entry stays selected.
        _fileList[index] = changed;
        ReloadFiles(index);
        _files.Focus();
    }

    private void RemoveFile()
    {
        if (_files.SelectedIndex < 0) return;
        var index = _files.SelectedIndex;
        if (MessageBox.Show(this, $"Remove {_fileList[index].Name} from the list?", "TalkTerm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Runs only after a Yes answer. The index is read before the message box opens, so the
        // file named in the question is the one that gets removed.
        _fileList.RemoveAt(index);
        ReloadFiles(index);
        _files.Focus();
    }

    private void RestoreDefaults()
    {
        if (MessageBox.Show(this, "Replace the list with TalkTerm's standard server files? Files you added will be removed.",
                "TalkTerm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Clearing and refilling the same list object keeps _fileList pointing at the list that
        // Result() will store.
        _fileList.Clear();
        _fileList.AddRange(Preferences.DefaultServerFiles());
        ReloadFiles(0);
        _files.Focus();
    }

    /// <summary>The sound pack combo, with the choices that don't need a folder at the top.</summary>
    private void ReloadPacks(string select)
    {
        _pack.Items.Clear();
        _pack.Items.Add(NoSounds);
        foreach (var p in Sounds.Packs()) _pack.Items.Add(p);
        var index = string.IsNullOrEmpty(select) ? 0 : _pack.Items.IndexOf(select);
        // An unknown or missing pack name falls back to the first real pack (index 1). Only when
        // no packs exist does it fall back to "No sounds" (index 0). An empty name always means
        // "No sounds".
        _pack.SelectedIndex = index < 0 ? Math.Min(1, _pack.Items.Count - 1) : index;
    }

    /// <summary>
    /// The "No sounds" entry is stored as an empty pack name. ReloadPacks maps an empty name back
    /// to that entry.
    /// </summary>
    private string SelectedPack => _pack.SelectedItem is string s && s != NoSounds ? s : "";

    /// <summary>Plays the selected pack's chosen sound once, so the user can hear it.</summary>
    private void Preview(SoundEvent e)
    {
        // Checked first, so Sounds.FindFile is never called with an empty pack name.
        if (SelectedPack.Length == 0)
        {
            ScreenReader.Speak(this, "No sound pack chosen.", true);
            return;
        }
        if (Sounds.FindFile(SelectedPack, e) == null)
        {
            ScreenReader.Speak(this, $"This pack has no {e.ToString().ToLowerInvariant()} sound.", true);
            return;
        }
        // The preview uses the volume chosen in the dialog, even before OK is pressed.
        Sounds.Play(SelectedPack, e, VolumeChoices[_volume.SelectedIndex]);
    }

    /// <summary>Imports a pack and selects it, ready for OK.</summary>
    private void AddPack(bool zip)
    {
        string? path = null;
        if (zip)
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Choose a sound pack zip file",
                Filter = "Zip files (*.zip)|*.zip"
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) path = dlg.FileName;
        }
        else
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Choose the folder with connect.mp3 and disconnect.mp3",
#if NETCOREAPP
                UseDescriptionForTitle = true
#endif
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) path = dlg.SelectedPath;
        }
        // A cancelled file or folder picker leaves path null, so nothing is imported.
        if (path == null) return;
        try
        {
            var name = zip ? Sounds.AddFromZip(path) : Sounds.AddFromFolder(path);
            // Reloading the packs picks up the new one and selects it. It is saved only if the
            // dialog is then closed with OK.
            ReloadPacks(name);
            MessageBox.Show(this, $"Added the sound pack \"{name}\" and chose it. Press OK to keep it.", "TalkTerm",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _pack.Focus();
        }
        catch (Exception ex)
        {
            // A failed import is logged and shown to the user. The dialog stays open and the
            // current pack selection is kept.
            Log.Error(ex, "AddPack");
            MessageBox.Show(this, "Could not add the sound pack:\n" + ex.Message, "TalkTerm",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenPacksFolder()
    {
        // Makes sure the packs folder exists before Explorer is asked to open it.
        Sounds.EnsureDefaultPack();
        try
        {
            // The folder path is quoted so that spaces in it reach explorer.exe as a single
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Sounds.Dir}\"")
            { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the folder:\n" + ex.Message, "TalkTerm",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private Preferences Result()
    {
        _prefs.Reading = ReadingChoices[_reading.SelectedIndex].Mode;
        _prefs.AnnounceOutput = _announce.Checked;
        _prefs.ProgressStep = ProgressChoices[_progress.SelectedIndex].Step;
        _prefs.NanoMenuItem = _nanoMenu.Checked;
        _prefs.ServerFilesMenu = _filesMenu.Checked;
        _prefs.UseSudo = _sudo.Checked;
        _prefs.ReadScreenMessages = _messages.Checked;
        _prefs.ReadFileNameOnOpen = _fileName.Checked;
        _prefs.ReadShortcutsOnOpen = _shortcuts.Checked;
        _prefs.EditCommand = EditChoices[_editCommand.SelectedIndex].Target;
        // The dialog's own copy of the list is handed over. The caller's original list was never
        // changed.
        _prefs.ServerFiles = _fileList;
        _prefs.CheckForUpdates = _checkUpdates.Checked;
        _prefs.SoundPack = SelectedPack;
        _prefs.SoundVolume = VolumeChoices[_volume.SelectedIndex];
        _prefs.MinimizeToTray = _minimizeToTray.Checked;
        _prefs.CloseButton = CloseChoices[_closeAction.SelectedIndex].Action;
        // Index 1 is the Advanced entry in TerminalModes, so moving the entries in that array
        // would reverse this mapping.
        _prefs.AdvancedTerminal = _terminalMode.SelectedIndex == 1;
        return _prefs;
    }

    public static Preferences? Show(IWin32Window owner, Preferences current)
    {
        using var dialog = new SettingsDialog(current);
        // Result() runs only on OK. Cancel, Escape or closing the window returns null.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result() : null;
    }
}
