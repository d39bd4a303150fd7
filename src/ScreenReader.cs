using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TalkTerm;

/// <summary>
/// Speaks text through the user's screen reader. When JAWS is running it is
/// driven directly through its scripting object, which is looked up by name
/// and called with reflection, so nothing here needs JAWS installed. Otherwise
/// an automation notification is raised on the given control, which NVDA,
/// Narrator and other screen readers read out.
/// </summary>
public static class ScreenReader
{
    private static object? _jaws;
    private static bool _jawsRunning;
    private static DateTime _lastCheck = DateTime.MinValue;

    /// <summary>
    /// Whether JAWS is running, which decides which route Speak takes.
    /// Cached for five seconds, because this is called often.
    /// </summary>
    private static bool JawsRunning()
    {
        // At most one process scan per five seconds; between checks the cached answer is returned.
        if (DateTime.Now - _lastCheck > TimeSpan.FromSeconds(5))
        {
            _lastCheck = DateTime.Now;
            _jawsRunning = Process.GetProcessesByName("jfw").Length > 0;
            // Dropping the cached object means a JAWS started later gets a fresh scripting object
            // rather than one tied to the old process.
            if (!_jawsRunning) _jaws = null;   // re-find it if it's started again
        }
        return _jawsRunning;
    }

    /// <summary>
    /// Announces a message. Interrupting means new text cuts off whatever is
    /// being read out. The generic notification is used for NVDA, Narrator
    /// and anything else.
    /// </summary>
    public static void Speak(Control target, string text, bool interrupt)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // When JAWS is running but the call fails, the automation notification below is still
        // raised, so the text is never lost.
        if (JawsRunning() && TrySpeakJaws(text, interrupt)) return;
        try
        {
            // ImportantMostRecent lets a newer interrupting message replace pending ones; All
            // queues every message in order.
            // In a local function that is never inlined: where the runtime has no UI Automation
            // notifications (Mono), naming those types throws when the method is first called,
            // and that must happen inside this try.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            void Raise() =>
                target.AccessibilityObject.RaiseAutomationNotification(
                    System.Windows.Forms.Automation.AutomationNotificationKind.Other,
                    interrupt ? System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent
                              : System.Windows.Forms.Automation.AutomationNotificationProcessing.All,
                    text);
            Raise();
        }
        catch (Exception) { /* No screen reader present - nothing to announce. */ }
    }

    /// <summary>
    /// JawsApi is JAWS's scripting object. It's created by ProgID rather than
    /// a type reference, so the program runs fine on machines without JAWS.
    /// SayString takes the text and whether to flush what's already speaking.
    /// </summary>
    private static bool TrySpeakJaws(string text, bool interrupt)
    {
        try
        {
            // The scripting object is created once and reused until a call fails or JAWS stops.
            if (_jaws is null)
            {
                var type = Type.GetTypeFromProgID("FreedomSci.JawsApi");
                if (type is null) return false;
                _jaws = Activator.CreateInstance(type);
                if (_jaws is null) return false;
            }
            _jaws.GetType().InvokeMember("SayString",
                System.Reflection.BindingFlags.InvokeMethod,
                null, _jaws, [text, interrupt]);
            return true;
        }
        catch (Exception)
        {
            // Any failure, including JAWS having exited, discards the object so the next call
            // creates it again.
            _jaws = null;       // it's looked up again next time
            return false;
        }
    }
}
