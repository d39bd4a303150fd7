/*
 * Runs the update download behind a modal progress form and returns the file's path. Download
 * shows the form, and its Shown handler starts RunAsync. RunAsync downloads on a worker thread,
 * while a Progress<int> updates the bar, label and announcements on the UI thread. Cancel signals
 * the shared token, and cancellation or any failure closes with Cancel, so Download returns null.
 */
namespace TalkTerm;

/// <summary>
/// Shows the update download with a progress bar and lets it be cancelled.
/// Download returns the downloaded file's path, or null when it didn't finish.
/// </summary>
public sealed class UpdateDownloadDialog : Form
{
    private readonly UpdateInfo _info;
    private readonly ProgressBar _bar = new() { Width = 420, Minimum = 0, Maximum = 100, AccessibleName = "Download progress" };
    private readonly Label _label = new() { AutoSize = true };
    private readonly CancellationTokenSource _cts = new();
    private string? _path;
    /// <summary>
    /// This holds the highest ten-percent step already spoken. It starts at -1 so that 10 is spoken
    /// first.
    /// </summary>
    private int _lastSpoken = -1;

    private UpdateDownloadDialog(UpdateInfo info)
    {
        _info = info;
        Text = "Downloading update - TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        // With no close box, the form closes only when RunAsync sets DialogResult.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _label.Text = $"Downloading TalkTerm {info.DisplayVersion}...";

        var cancel = new Button { Text = "Cancel", AutoSize = true };
        // Disabling the button stops repeat presses. The form stays open until the download sees
        // the token and RunAsync sets Cancel.
        cancel.Click += (_, _) => { cancel.Enabled = false; _cts.Cancel(); };
        CancelButton = cancel;

        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        layout.Controls.AddRange([_label, _bar, cancel]);
        Controls.Add(layout);

        Shown += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        ScreenReader.Speak(this, _label.Text, true);
        var progress = new Progress<int>(pct =>
        {
            _bar.Value = pct;
            _label.Text = $"Downloading TalkTerm {_info.DisplayVersion}: {pct} percent";
            // Screen readers treat AccessibleName changes as text content, not
            // notifications, so Narrator wouldn't voice a moving bar. Speak
            // each ten-percent step instead, leaving out 100.
            int step = pct / 10 * 10;
            if (step > _lastSpoken && step > 0 && step < 100)
            {
                _lastSpoken = step;
                ScreenReader.Speak(this, $"{step} percent", true);
            }
        });
        try
        {
            // The Progress was created on the UI thread, so reports from the worker run there.
            _path = await Task.Run(() => Updater.DownloadAsync(_info, progress, _cts.Token));
            DialogResult = DialogResult.OK;
        }
        catch (OperationCanceledException)
        {
            DialogResult = DialogResult.Cancel;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not download the update:\n" + UpdateErrors.Friendly(ex),
                "TalkTerm", MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }

    public static string? Download(IWin32Window owner, UpdateInfo info)
    {
        using var dlg = new UpdateDownloadDialog(info);
        // _path is set only on success, so every other result returns null.
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg._path : null;
    }
}
