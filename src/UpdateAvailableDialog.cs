/*
 * Shows a modal offer for an available update and reports the choice, and turns update exceptions
 * into short messages. Ask builds the form, shows it over the owner and reads the private choice
 * field after it closes. Install and Skip set that field and then close with OK. Later, Escape or
 * the close box leave it at its Later default.
 */
namespace TalkTerm;

/// <summary>
/// The Help menu's install offer: version, notes, Install now / Later / Skip
/// this version. A plain modal form.
/// </summary>
public sealed class UpdateAvailableDialog : Form
{
    private UpdateChoice _choice = UpdateChoice.Later;

    private UpdateAvailableDialog(UpdateInfo info, bool connected, bool offerSkip)
    {
        Text = "Update available - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // Size is in bytes, and dividing by 1024 twice with the "0" format rounds to whole
        // megabytes, so 15,728,640 shows ", 15 MB". A size of zero or less drops the suffix.
        var size = info.Size > 0 ? $", {info.Size / 1024.0 / 1024.0:0} MB" : "";
        var intro = new Label
        {
            Text = $"TalkTerm {info.DisplayVersion} is available{size}. You have version {Updater.CurrentDisplay}.\n\n"
                 + "Install now downloads it, closes TalkTerm, installs the update and opens TalkTerm again. Your servers, keys and settings are kept."
                 + (connected ? "\n\nYou're connected to a server. Installing now will disconnect." : ""),
            AutoSize = true,
            MaximumSize = new Size(560, 0),
        };

        var notes = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Width = 560,
            Height = 220,
            AccessibleName = "What's new",
            BackColor = SystemColors.Window,
            Text = info.Notes.Count > 0
                ? string.Join("\r\n", info.Notes.Select(n => "- " + n))
                : "See nordatia.net/talkterm for what's new.",
        };

        var install = new Button { Text = "&Install now", AutoSize = true };
        // Setting DialogResult ends ShowDialog, and Ask then reads _choice.
        install.Click += (_, _) => { _choice = UpdateChoice.Install; DialogResult = DialogResult.OK; };
        var later = new Button { Text = "&Later", AutoSize = true, DialogResult = DialogResult.Cancel };
        // When offerSkip is false the button is hidden, so Skip can't be returned.
        var skip = new Button { Text = "&Skip this version", AutoSize = true, Visible = offerSkip };
        skip.Click += (_, _) => { _choice = UpdateChoice.Skip; DialogResult = DialogResult.OK; };

        // Enter picks Install, and Escape picks Later, which leaves the default choice.
        AcceptButton = install;
        CancelButton = later;

        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([install, later, skip]);

        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        layout.Controls.AddRange([intro, new Label { Text = "&What's new:", AutoSize = true, Margin = new Padding(3, 12, 3, 0) }, notes, buttons]);
        Controls.Add(layout);

        Shown += (_, _) => install.Focus();
    }

    public static UpdateChoice Ask(IWin32Window owner, UpdateInfo info, bool connected, bool offerSkip)
    {
        using var dlg = new UpdateAvailableDialog(info, connected, offerSkip);
        dlg.ShowDialog(owner);
        return dlg._choice;
    }
}

/// <summary>
/// Plain-language errors for the update check, download and helper start.
/// </summary>
internal static class UpdateErrors
{
    /// <summary>
    /// The 404 arm must stay above the general HttpRequestException arm, or it would never match.
    /// </summary>
    public static string Friendly(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound } =>
            "The update isn't on the website yet. Try again later.",
        HttpRequestException =>
            "TalkTerm couldn't reach nordatia.net. Check your internet connection and try again.",
        TaskCanceledException =>
            "The website took too long to answer. Try again later.",
        System.Text.Json.JsonException =>
            "The update information on the website couldn't be read.",
        _ => ex.Message,
    };
}

/// <summary>What the person chose in the update offer.</summary>
public enum UpdateChoice
{
    Install,
    Later,
    Skip,
}
