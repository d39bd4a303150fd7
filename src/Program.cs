/*
 * Starts the app: routes unhandled exceptions from the UI thread, other threads and unobserved
 * tasks to the log, then runs the main form until it closes.
 */
using System.Windows.Forms;

namespace TalkTerm;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Sends UI-thread exceptions to ThreadException instead of ending the app. This must run
        // before any window is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Crash(e.Exception, "UI");
            // When Current is null, only the log entry is made.
            MainForm.Current?.OfferErrorReport(e.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.Crash(ex, "Background");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Background task");
            e.SetObserved();
        };

        Log.StartSession();
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        Log.Info("TalkTerm closed.");
    }
}
