using System.Diagnostics;

namespace TalkTerm;

/// <summary>The About screen: version, credits and a link to the home page.</summary>
public sealed class AboutDialog : Form
{
    /// <summary>The copyright line.</summary>
    public const string Copyright = "Copyright © 2026 Syrono Taltelio. All rights reserved.";

    private AboutDialog()
    {
        // The About screen uses the same fixed, auto-sized, parent-centred dialog style as the
        // feedback form.
        Text = "About TalkTerm";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        // The title uses the form's font family at 16 points bold, so it follows the system font.
        Label title = new()
        {
            Text = $"TalkTerm {Updater.CurrentDisplay}",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 16F, FontStyle.Bold),
        };

        // Read-only text box rather than labels, so a screen reader can move through it line by
        // line. Announcing an About screen as a single blob is not much help.
        TextBox info = new()
        {
            Multiline = true, ReadOnly = true, WordWrap = true, Width = 440, Height = 150,
            BorderStyle = BorderStyle.None, BackColor = SystemColors.Control,
            AccessibleName = "About TalkTerm", TabStop = true,
            Text = string.Join("\r\n",
                $"TalkTerm version {Updater.CurrentDisplay}",
                "An SSH terminal for Windows, built for screen readers.",
                "",
                "Developed by Syrono Taltelio.",
                Copyright,
                "",
                $"Windows: {Environment.OSVersion.VersionString}",
                $".NET: {Environment.Version}"),
        };

        // Clicking the link opens the site in the browser. The shown text is also readable for
        // typing by hand.
        LinkLabel site = new()
        {
            Text = "dougoliver.example/talkterm", AutoSize = true,
            Margin = new Padding(3, 8, 3, 8),
        };
        site.LinkClicked += (_, _) => OpenSite();

        Button ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        // Both Enter and Escape close the screen through the one button.
        AcceptButton = CancelButton = ok;

        FlowLayoutPanel column = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        column.Controls.AddRange(new Control[] { title, info, site, ok });
        Controls.Add(column);

        // A read-only text box that gets focus selects all its text by default. Placing the caret
        // at the start makes reading begin at the top line without a selection.
        Shown += (_, _) => { info.Focus(); info.Select(0, 0); };
    }

    /// <summary>Shows the screen and returns when it is closed.</summary>
    public static void ShowAbout(IWin32Window owner)
    {
        using AboutDialog dlg = new();
        dlg.ShowDialog(owner);
    }

    private static void OpenSite()
    {
        // UseShellExecute is needed for a web address to open in the default browser. .NET
        // defaults it to false.
        try { Process.Start(new ProcessStartInfo("https://dougoliver.example/talkterm/") { UseShellExecute = true }); }
        catch (Exception) { /* no browser available; the address above can still be typed */ }
    }
}
