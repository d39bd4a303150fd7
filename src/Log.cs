namespace TalkTerm;

/// <summary>
/// TalkTerm's own log: a text file in the settings folder, one line per entry, which a problem
/// report can include. Writing it never throws: a log that can't be written is no reason to stop.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(Settings.Dir, "TalkTerm.log");

    public static void StartSession() =>
        Write($"TalkTerm {Updater.CurrentDisplay} started on {Environment.OSVersion.VersionString}.");

    public static void Info(string message) => Write(message);

    public static void Error(Exception ex, string where) => Write($"Error in {where}: {ex}");

    public static void Crash(Exception ex, string where) => Write($"Crash ({where}): {ex}");

    /// <summary>The last count characters of the log, or all of it when it is shorter; "" when there is none.</summary>
    public static string Tail(int count)
    {
        try
        {
            string text;
            lock (Gate) text = File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
            return text.Length > count ? text[^count..] : text;
        }
        catch (Exception) { return ""; }
    }

    private static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.Dir);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* Nothing to do: the log itself is where errors would go. */ }
    }
}
