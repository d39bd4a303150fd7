using System.Text.RegularExpressions;

namespace TalkTerm;

/// <summary>
/// Decides what of a Terminal's output is read aloud, by the preferences' reading mode. The window
/// feeds the Terminal, calls OutputArrived after each piece of output and Pause when output has
/// been quiet for a moment; Speak gets the text and whether it interrupts.
/// </summary>
public sealed class OutputReader
{
    private static readonly Regex Percent = new(@"(\d{1,3})(?:\.\d+)?\s?%");
    private static readonly Regex ErrorWords = new(
        @"\b(error|errors|failed|failure|fatal|denied|not found|cannot|can't|couldn't|unable|no such|refused|invalid)\b",
        RegexOptions.IgnoreCase);
    private static readonly Regex Choice = new(@"[\[(]\s*[yn]\s*/\s*[yn]\s*[\])]", RegexOptions.IgnoreCase);
    private static readonly Regex Prompt = new(@"[$#%>]\s*$");

    private readonly Terminal _terminal;
    private readonly Func<Preferences> _prefs;

    /// <summary>Text to read, and whether it interrupts what is being read.</summary>
    public event Action<string, bool>? Speak;

    /// <summary>The shell prompt last seen, so the line that echoes a command can be told from its output.</summary>
    private string _prompt = "";
    private readonly List<string> _commandOutput = [];
    private string _newestLine = "";
    private bool _newSincePause;
    private string _lastQuestion = "";
    private int _lastProgress;
    private bool _nanoRead;
    private string _lastMessage = "";

    public OutputReader(Terminal terminal, Func<Preferences> prefs)
    {
        _terminal = terminal;
        _prefs = prefs;
        terminal.LineCommitted += OnLine;
        terminal.AltScreenChanged += on => { _nanoRead = false; _lastMessage = ""; _newSincePause = false; };
    }

    private bool Reading => _prefs().AnnounceOutput && !_terminal.AltScreen;

    private void OnLine(string line)
    {
        if (_prompt.Length > 0 && line.StartsWith(_prompt.TrimEnd()))
        {
            // The prompt with a command typed after it: what follows is that command's output.
            _commandOutput.Clear();
            _lastProgress = 0;
            return;
        }
        if (line.Trim().Length == 0) return;
        _commandOutput.Add(line);
        _newestLine = line;
        _newSincePause = true;
        _lastProgress = 0;
        if (!Reading) return;
        switch (_prefs().Reading)
        {
            // A question read while it waited isn't read again once answered.
            case ReadingMode.Everything when _lastQuestion.Length == 0 || !line.StartsWith(_lastQuestion): Say(line, false); break;
            case ReadingMode.Smart when ErrorWords.IsMatch(line): Say(line, false); break;
        }
    }

    /// <summary>After each piece of output: Smart reads progress in the line being redrawn.</summary>
    public void OutputArrived()
    {
        _newSincePause = true;
        int step = _prefs().ProgressStep;
        if (!Reading || _prefs().Reading != ReadingMode.Smart || step <= 0) return;
        var matches = Percent.Matches(_terminal.CurrentLine);
        if (matches.Count == 0) return;
        int pct = int.Parse(matches[matches.Count - 1].Groups[1].Value);
        if (pct > 100) return;
        // A smaller number starts a new progress bar.
        if (pct < _lastProgress) _lastProgress = 0;
        int reached = pct / step * step;
        if (reached > _lastProgress)
        {
            _lastProgress = reached;
            Say($"{pct} percent", true);
        }
    }

    /// <summary>When output has paused: questions, the summary, the last line, and nano's screen.</summary>
    public void Pause()
    {
        if (_terminal.AltScreen) { ScreenPause(); return; }
        string current = _terminal.CurrentLine.TrimEnd();
        // A progress line that pauses at a percentage isn't the prompt; zsh's bare "%" is.
        bool atPrompt = Prompt.IsMatch(current) && !IsQuestion(current) && !Regex.IsMatch(current, Percent + "$");
        if (atPrompt) _prompt = _terminal.CurrentLine;
        bool fresh = _newSincePause;
        _newSincePause = false;
        if (!Reading) { if (atPrompt) _commandOutput.Clear(); return; }
        switch (_prefs().Reading)
        {
            case ReadingMode.LastLine when fresh:
                string newest = current.Length > 0 && !atPrompt ? current : _newestLine;
                if (newest.Length > 0) Say(newest, true);
                break;
            case ReadingMode.Smart or ReadingMode.Everything when !atPrompt && IsQuestion(current) && current != _lastQuestion:
                _lastQuestion = current;
                Say(current, true);
                break;
            case ReadingMode.Smart when atPrompt && _commandOutput.Count > 0:
                int n = _commandOutput.Count;
                Say($"{n} {(n == 1 ? "line" : "lines")}: {_commandOutput[^1]}", false);
                break;
        }
        if (atPrompt) { _commandOutput.Clear(); _lastQuestion = ""; }
    }

    private static bool IsQuestion(string line) =>
        line.EndsWith('?') || Choice.IsMatch(line) ||
        (line.EndsWith(':') && Regex.IsMatch(line, "pass(word|phrase)|PIN", RegexOptions.IgnoreCase));

    /// <summary>nano: its file name and shortcuts once it has drawn, then each new status message.</summary>
    private void ScreenPause()
    {
        var prefs = _prefs();
        string title = _terminal.GetRow(0);
        if (!title.Contains("GNU nano")) return;
        if (!_nanoRead)
        {
            _nanoRead = true;
            // The title bar is "  GNU nano 7.2    file name    Modified": the name follows the version.
            var name = Regex.Match(title, @"GNU nano \S+\s+(.*?)(\s+(Modified|\*))?\s*$").Groups[1].Value;
            if (prefs.ReadFileNameOnOpen && name.Length > 0) Say("nano: " + name, true);
            if (prefs.ReadShortcutsOnOpen)
                Say(Regex.Replace(_terminal.GetRow(_terminal.Rows - 2) + "  " + _terminal.GetRow(_terminal.Rows - 1), @"\s{2,}", ", ").Trim(' ', ','), false);
        }
        string message = _terminal.GetRow(_terminal.Rows - 3).Trim();
        if (message == _lastMessage) return;
        _lastMessage = message;
        if (prefs.ReadScreenMessages && message.StartsWith('[')) Say(message.Trim('[', ']', ' '), true);
    }

    private void Say(string text, bool interrupt) => Speak?.Invoke(text, interrupt);
}
