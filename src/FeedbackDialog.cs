/*
 * Collects feedback in a modal form and posts it as URL-encoded form fields to a website, turning
 * every outcome into either null or a sentence the user can read. The form checks the name, email
 * and message, then disables its buttons and refuses to close while it awaits Feedback.SendAsync.
 * On success it sets DialogResult to OK, so Show returns the trimmed name and email for the caller
 * to reuse; on any other close it returns null. The chosen FeedbackKind sets the prompt above the
 * message box, that box's accessible name and the starting state of the log checkbox.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TalkTerm;

/// <summary>Sends feedback from TalkTerm to the developer's site.</summary>
public static class Feedback
{
    /// <summary>Where feedback is sent to.</summary>
    public const string Url = "https://dougoliver.example/talkterm/feedback.php";

    /// <summary>
    /// One client is shared by every send, and CreateClient sets its timeout and user-agent header
    /// before any request is made.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // A request that runs past 45 seconds ends in a TaskCanceledException, which SendAsync
        // turns into its timeout message.
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(45) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TalkTerm/" + Updater.CurrentDisplay);
        return client;
    }

    /// <summary>Sends the feedback. Returns null on success, or a plain-language reason if it failed.</summary>
    public static async Task<string?> SendAsync(FeedbackKind kind, string name, string email,
        string message, string log, string error)
    {
        // Success means only that the reply's JSON has ok set to true. A 200 status whose body
        // can't be read as that JSON still counts as a failure.
        try
        {
            using HttpResponseMessage resp = await Http.PostAsync(Url, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["type"] = kind.ToString().ToLowerInvariant(),
                ["name"] = name,
                ["email"] = email,
                ["message"] = message,
                ["log"] = log,
                ["error"] = error,
                ["version"] = Updater.CurrentDisplay,
                ["windows"] = Environment.OSVersion.VersionString,
            }));

            // The server says whether it worked in its own words. If that can't be read, the
            // status code still tells us enough.
            Reply? reply = null;
            // A body that isn't matching JSON, such as an HTML error page, leaves reply null
            // instead of throwing.
            try { reply = await resp.Content.ReadFromJsonAsync<Reply>(); }
            catch (Exception) { }

            if (reply?.Ok == true) return null;

            // Only the status code is logged, never the message or the address.
            Log.Info($"Feedback not sent: HTTP {(int)resp.StatusCode}.");
            // The server's own error text wins if it isn't blank, then a special 404 message, then
            // a general one. For example, a 500 status with {"ok":false,"error":"Too long"}
            // returns "Too long".
            return !string.IsNullOrWhiteSpace(reply?.Error)
                ? reply.Error
                : resp.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "Feedback can't be received on the website yet. Please try again later."
                    : "The website couldn't take your feedback right now. Please try again later.";
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as a TaskCanceledException.
            return "The website took too long to answer. Please try again later.";
        }
        catch (HttpRequestException ex)
        {
            Log.Error(ex, nameof(SendAsync));
            return "TalkTerm couldn't reach dougoliver.example. Check your internet connection and try again.";
        }
    }

    /// <summary>The website's answer.</summary>
    private sealed class Reply
    {
        /// <summary>
        /// When "ok" is absent from the JSON it stays false, so the reply counts as a failure.
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}

/// <summary>TalkTerm's feedback form.</summary>
public sealed class FeedbackDialog : Form
{
    /// <summary>
    /// The order of the entries sets the order of the radio buttons, and "&amp;" marks an access
    /// key. The constructor looks up the requested kind with FindIndex, so a kind with no entry
    /// here gives -1 and the indexing throws.
    /// </summary>
    private static readonly (FeedbackKind Kind, string Label, string MessageLabel)[] Kinds =
    {
        (FeedbackKind.Suggestion, "A &suggestion or idea", "Your s&uggestion:"),
        (FeedbackKind.Problem, "A &problem or error", "What happened? What were you doing when it went &wrong?"),
        (FeedbackKind.Comment, "A &comment about TalkTerm", "Your c&omment:"),
    };

    private readonly RadioButton[] _kindButtons;
    private readonly TextBox _name;
    private readonly TextBox _email;
    private readonly Label _messageLabel;
    private readonly TextBox _message;
    private readonly CheckBox _includeLog;
    private readonly Button _viewLog;
    private readonly Button _send;
    private readonly Button _cancel;
    /// <summary>
    /// The error text given to Show. When it is empty, no error section is shown and an empty
    /// "error" field is sent.
    /// </summary>
    private readonly string _error;

    /// <summary>
    /// Set while a send is being awaited. The FormClosing handler reads it to refuse every close
    /// until the reply arrives.
    /// </summary>
    private bool _sending;

    private FeedbackDialog(FeedbackKind kind, string name, string email, string error)
    {
        _name = new TextBox { Width = 480, MaxLength = 150 };
        _name.AccessibleName = "Your name";
        _email = new TextBox { Width = 480, MaxLength = 254 };
        _email.AccessibleName = "Your email address";
        // The prompt under the chosen feedback type.
        _messageLabel = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(3, 10, 3, 0) };
        _message = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Width = 480, Height = 180, MaxLength = 10000 };
        _includeLog = new CheckBox { Text = "&Include TalkTerm's log (helps Syrono find the problem)", AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        _viewLog = new Button { Text = "&View the log", AutoSize = true };
        _send = new Button { Text = "S&end", AutoSize = true };
        _cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        _error = error;

        Text = "Send feedback - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        _name.Text = name;
        _email.Text = email;
        GroupBox kindBox = new() { Text = "What would you like to send?", AutoSize = true, Width = 480, Padding = new Padding(8) };
        FlowLayoutPanel kinds = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
        // Tag holds the kind so that SelectedKind can read it back from the checked button.
        _kindButtons = Kinds.Select(k => new RadioButton { Text = k.Label, AutoSize = true, Tag = k.Kind }).ToArray();
        foreach (RadioButton b in _kindButtons)
            b.CheckedChanged += (_, _) => { if (b.Checked) KindChanged(); };
        kinds.Controls.AddRange(_kindButtons);
        kindBox.Controls.Add(kinds);
        _viewLog.Click += (_, _) => ViewLog();
        FlowLayoutPanel logRow = new() { AutoSize = true };
        logRow.Controls.AddRange(new Control[] { _includeLog, _viewLog });
        CancelButton = _cancel;
        _send.Click += async (_, _) => await SendAsync();
        FormClosing += (_, e) => { if (_sending) e.Cancel = true; };

        Label intro = new()
        {
            Text = "Tell Syrono what you think of TalkTerm. Your email address is only used to reply to you.",
            AutoSize = true, MaximumSize = new Size(480, 0),
        };
        FlowLayoutPanel buttons = new() { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { _send, _cancel });

        FlowLayoutPanel column = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        column.Controls.AddRange(new Control[]
        {
            intro,
            kindBox,
            new Label { Text = "Your &name:", AutoSize = true, Margin = new Padding(3, 10, 3, 0) }, _name,
            new Label { Text = "Your email &address:", AutoSize = true, Margin = new Padding(3, 10, 3, 0) }, _email,
            _messageLabel, _message,
        });
        // The read-only error box is added only when error text was supplied.
        if (error.Length > 0)
        {
            column.Controls.Add(new Label { Text = "E&rror details (sent with your report):", AutoSize = true, Margin = new Padding(3, 10, 3, 0) });
            column.Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
                Width = 480, Height = 80, Text = error, AccessibleName = "Error details", BackColor = SystemColors.Window,
            });
        }
        column.Controls.AddRange(new Control[] { logRow, buttons });
        Controls.Add(column);

        // Selects the button for the requested kind. KindChanged then sets the prompt and the log
        // checkbox for that kind.
        _kindButtons[Array.FindIndex(Kinds, k => k.Kind == kind)].Checked = true;
        KindChanged();
        // Focus goes to the first empty field. With both name and email filled in, it goes to the
        // message box.
        Shown += (_, _) => (name.Length == 0 ? (Control)_name : email.Length == 0 ? _email : _message).Focus();
    }

    /// <summary>Shows the form. Null if cancelled.</summary>
    public static (string Name, string Email)? Show(IWin32Window owner, FeedbackKind kind, string name, string email, string error = "")
    {
        using FeedbackDialog d = new(kind, name, email, error);
        // Only a successful send in SendAsync sets DialogResult to OK. Cancel, Escape and the
        // close box all give null.
        return d.ShowDialog(owner) == DialogResult.OK ? (d._name.Text.Trim(), d._email.Text.Trim()) : null;
    }

    /// <summary>
    /// First throws if no button is checked, and the constructor checks one before the form is
    /// shown. A Tag that isn't a FeedbackKind falls back to Suggestion.
    /// </summary>
    private FeedbackKind SelectedKind => _kindButtons.First(b => b.Checked).Tag is FeedbackKind k ? k : FeedbackKind.Suggestion;

    /// <summary>
    /// For Suggestion, the label reads "Your s&amp;uggestion:" and the accessible name becomes
    /// "Your suggestion". Each change of kind also overwrites whatever the user set on the log
    /// checkbox.
    /// </summary>
    private void KindChanged()
    {
        (_, _, string message) = Kinds.First(k => k.Kind == SelectedKind);
        _messageLabel.Text = message;
        // The label's own mnemonics keep working, so only the name fed to a screen reader changes.
        _message.AccessibleName = message.Replace("&", "").TrimEnd(':');
        // The log helps with problems and is pointless for everything else.
        _includeLog.Checked = SelectedKind == FeedbackKind.Problem;
    }

    private void ViewLog()
    {
        // When no log file exists, the user gets a message instead of an empty Notepad window.
        if (!File.Exists(Log.FilePath))
        {
            MessageBox.Show(this, "The log is empty.", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The path is quoted so that spaces keep it one argument. With UseShellExecute false,
        // Notepad is started directly.
        try { Process.Start(new ProcessStartInfo("notepad.exe", $"\"{Log.FilePath}\"") { UseShellExecute = false }); }
        catch (Exception ex) { MessageBox.Show(this, $"Could not open the log:\n{ex.Message}", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private static bool LooksLikeEmail(string s)
    {
        int at = s.IndexOf('@');
        return at > 0 && at == s.LastIndexOf('@') && s.IndexOf('.', at) > at + 1 && !s.EndsWith('.')
            && s.All(c => !char.IsWhiteSpace(c));
    }

    /// <summary>
    /// Always returns true, so a check and this warning fit in one if with &amp;&amp;; the failing
    /// field gets focus.
    /// </summary>
    private bool Invalid(Control field, string message)
    {
        MessageBox.Show(this, message, "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        field.Focus();
        return true;
    }

    private async Task SendAsync()
    {
        string name = _name.Text.Trim(), email = _email.Text.Trim(), message = _message.Text.Trim();
        // The checks run as name, then email, then message, and stop at the first failure.
        if (name.Length == 0 && Invalid(_name, "Enter your name.")) return;
        if (!LooksLikeEmail(email) && Invalid(_email, "Enter your email address, for example name@example.com.")) return;
        if (message.Length == 0 && Invalid(_message, SelectedKind == FeedbackKind.Problem ? "Tell Syrono what happened."
            : SelectedKind == FeedbackKind.Comment ? "Type your comment." : "Type your suggestion.")) return;

        // The flag and the disabled buttons stop a second send and any close while the request is
        // pending.
        _sending = true;
        _cancel.Enabled = _send.Enabled = false;
        UseWaitCursor = true;
        ScreenReader.Speak(this, "Sending...", interrupt: true);

        // The dialog stays responsive while this waits.
        string? failure = await Feedback.SendAsync(SelectedKind, name, email, message,
            _includeLog.Checked ? Log.Tail(60000) : "", _error);

        UseWaitCursor = false;
        _sending = false;
        _cancel.Enabled = _send.Enabled = true;
        // After a failure the buttons work again and the form stays open, so the user can retry
        // without retyping.
        if (failure is not null)
        {
            MessageBox.Show(this, $"Your feedback wasn't sent.\n{failure}", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _send.Focus();
            return;
        }
        Log.Info($"Feedback sent ({SelectedKind}).");
        MessageBox.Show(this, "Thank you! Your feedback was sent to Syrono.", "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Setting DialogResult closes the modal form; _sending is already false, so FormClosing
        // lets it close.
        DialogResult = DialogResult.OK;
    }
}

/// <summary>What the feedback is about; sent to the site in lower case as its type.</summary>
public enum FeedbackKind
{
    /// <summary>
    /// ToString in lower case gives the type field its value, "suggestion", "problem" or "comment",
    /// so renaming a member changes what the site receives.
    /// </summary>
    Suggestion,
    Problem,
    Comment,
}
