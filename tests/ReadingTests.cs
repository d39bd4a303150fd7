/*
 * Drives OutputReader through a Terminal with scripted shell output and records every Speak call
 * with its interrupt flag. Each test checks what a ReadingMode says and when it says it. Feed
 * hands text to the terminal and then tells the reader that output arrived. Pause stands for
 * output going quiet, which is when questions, summaries and the newest line are spoken.
 * MainForm.XtermKey is checked at the end.
 */
using System.Windows.Forms;
using Xunit;

namespace TalkTerm.Tests;

public class ReadingTests
{
    const string Prompt = "tester@vm:~$ ";

    /// <summary>
    /// The lambda returns the same Preferences object every time. The first prompt and pause settle
    /// the reader, so only the test's own output is recorded.
    /// </summary>
    static (Terminal, OutputReader, List<(string Text, bool Interrupt)>) Reader(Preferences prefs)
    {
        var terminal = new Terminal(24, 80);
        var reader = new OutputReader(terminal, () => prefs);
        var spoken = new List<(string, bool)>();
        reader.Speak += (text, interrupt) => spoken.Add((text, interrupt));
        // The shell starts at its prompt.
        Feed(terminal, reader, Prompt);
        reader.Pause();
        return (terminal, reader, spoken);
    }

    static void Feed(Terminal terminal, OutputReader reader, string text)
    {
        terminal.Feed(text);
        reader.OutputArrived();
    }

    /// <summary>
    /// After the echoed command come three output lines, total 8 and two file entries, and then the
    /// prompt again.
    /// </summary>
    const string LsOutput = "ls -l\r\ntotal 8\r\n-rw-r--r-- 1 tester tester 5 hosts\r\n-rw-r--r-- 1 tester tester 9 passwd\r\n" + Prompt;

    [Fact]
    public void EverythingQueuesEachLine_ButNotTheCommandsOwnEcho()
    {
        var (t, r, spoken) = Reader(new Preferences { Reading = ReadingMode.Everything });
        Feed(t, r, LsOutput);
        r.Pause();
        // Everything queues each line without interrupting, and the echo of the typed command is
        // not read.
        Assert.Equal(["total 8", "-rw-r--r-- 1 tester tester 5 hosts", "-rw-r--r-- 1 tester tester 9 passwd"], spoken.Select(s => s.Text));
        Assert.All(spoken, s => Assert.False(s.Interrupt));

        // A question that waits is read at the pause, interrupting, and not again once answered.
        spoken.Clear();
        Feed(t, r, "rm -i notes.txt\r\nrm: remove regular file 'notes.txt'? ");
        r.Pause();
        r.Pause();
        Feed(t, r, "y\r\n" + Prompt);
        r.Pause();
        // The waiting question is spoken once, with interrupt set, at the first pause. The second
        // pause and the answer add nothing.
        Assert.Equal([("rm: remove regular file 'notes.txt'?", true)], spoken);
    }

    [Fact]
    public void LastLineReadsTheNewestLineOncePerPause()
    {
        var (t, r, spoken) = Reader(new Preferences { Reading = ReadingMode.LastLine });
        Feed(t, r, LsOutput);
        r.Pause();
        r.Pause();
        // Two pauses with no new output between them still speak the newest line only once.
        Assert.Equal(["-rw-r--r-- 1 tester tester 9 passwd"], spoken.Select(s => s.Text));
    }

    [Fact]
    public void SmartReadsErrorsQuestionsAndASummary()
    {
        var (t, r, spoken) = Reader(new Preferences());
        Feed(t, r, "cat /nope\r\ncat: /nope: No such file or directory\r\n" + Prompt);
        r.Pause();
        // Smart speaks an error line on its own, then at the prompt gives a summary that counts
        // the output lines and repeats the last one.
        Assert.Equal(["cat: /nope: No such file or directory", "1 line: cat: /nope: No such file or directory"], spoken.Select(s => s.Text));

        spoken.Clear();
        Feed(t, r, LsOutput);
        r.Pause();
        // The ls output yields only the summary: 3 lines and the last file.
        Assert.Equal(["3 lines: -rw-r--r-- 1 tester tester 9 passwd"], spoken.Select(s => s.Text));

        spoken.Clear();
        Feed(t, r, "read -p 'Continue? [Y/n] ' x\r\nContinue? [Y/n] ");
        r.Pause();
        r.Pause();
        Feed(t, r, "y\r\n");
        Feed(t, r, "sudo true\r\n[sudo] password for tester: ");
        r.Pause();
        // The Y/n question and the sudo password prompt are each spoken once, and the typed answer
        // adds nothing.
        Assert.Equal(["Continue? [Y/n]", "[sudo] password for tester:"], spoken.Select(s => s.Text));
    }

    [Theory]
    [InlineData(1, new[] { "3 percent", "10 percent", "42 percent", "45 percent", "100 percent" })]
    [InlineData(10, new[] { "10 percent", "42 percent", "100 percent" })]
    [InlineData(0, new string[0])]
    public void SmartReadsProgressAtEachStep(int step, string[] expected)
    {
        // In the expected lists, a value is spoken only once it is at least step above the last
        // one spoken, counting from 0. At step 10, 3 is skipped, 10 and 42 are said, 45 is skipped
        // and 100 is said. At step 1 the repeated 3 is not said again, and step 0 says nothing.
        var (t, r, spoken) = Reader(new Preferences { ProgressStep = step });
        Feed(t, r, "./install\r\n");
        foreach (var pct in new[] { 0, 3, 3, 10, 42, 45, 100 }) Feed(t, r, $"\rDownloading {pct}%");
        Assert.Equal(expected, spoken.Select(s => s.Text));
    }

    [Theory]
    [InlineData(ReadingMode.Smart, new[] { "12 percent", "47 percent", "3 lines: Saved big.iso" })]
    [InlineData(ReadingMode.LastLine, new[] { "big.iso   12%", "big.iso   47%", "Saved big.iso" })]
    public void AProgressThatPausesAtAPercentageIsNotThePrompt(ReadingMode mode, string[] expected)
    {
        var (t, r, spoken) = Reader(new Preferences { Reading = mode });
        // A line that stops at a percentage is read as progress, not as a prompt. Smart's final
        // summary counts the Connecting line, the overwritten 100% line and Saved big.iso as 3
        // lines.
        Feed(t, r, "wget big.iso\r\nConnecting... connected.\r\nbig.iso   12%");
        r.Pause();
        Feed(t, r, "\rbig.iso   47%");
        r.Pause();
        Feed(t, r, "\rbig.iso  100%\r\nSaved big.iso\r\n" + Prompt);
        r.Pause();
        Assert.Equal(expected, spoken.Select(s => s.Text));

        // zsh's prompt ends in a bare "%", and is still a prompt.
        spoken.Clear();
        // A prompt ending in '% ' after a host name is still recognised as the prompt, so each
        // command's output is summarised.
        Feed(t, r, "ls\r\nnotes.txt\r\nann@vm ~ % ");
        r.Pause();
        Feed(t, r, "pwd\r\n/home/ann\r\nann@vm ~ % ");
        r.Pause();
        Assert.Equal(mode == ReadingMode.Smart ? ["1 line: notes.txt", "1 line: /home/ann"] : ["notes.txt", "/home/ann"], spoken.Select(s => s.Text));
    }

    [Fact]
    public void NothingIsReadWhenAnnounceOutputIsOff()
    {
        var (t, r, spoken) = Reader(new Preferences { AnnounceOutput = false, Reading = ReadingMode.Everything });
        // With AnnounceOutput off, neither the error nor the progress is spoken, even in
        // Everything mode.
        Feed(t, r, "cat /nope\r\ncat: /nope: No such file or directory\r\n\r50%");
        r.Pause();
        Assert.Empty(spoken);
    }

    [Fact]
    public void NanoFileNameShortcutsAndMessagesAreRead()
    {
        var (t, r, spoken) = Reader(new Preferences { ReadShortcutsOnOpen = true });
        // Switches to the alternate screen, draws nano's title on row 1 and the shortcut rows on
        // rows 23 and 24. The reader names the file and joins the shortcuts with commas. It later
        // speaks the row 22 message without its brackets, and only once.
        Feed(t, r, "\x1b[?1049h\x1b[1;1H  GNU nano 7.2 notes.txt\x1b[22;1H\x1b[23;1H^G Help      ^O Write Out\x1b[24;1H^X Exit      ^R Read File");
        r.Pause();
        Feed(t, r, "\x1b[22;30H[ Wrote 12 lines ]");
        r.Pause();
        r.Pause();
        Assert.Equal(["nano: notes.txt", "^G Help, ^O Write Out, ^X Exit, ^R Read File", "Wrote 12 lines"], spoken.Select(s => s.Text));
    }

    [Fact]
    public void AdvancedTerminalKeysAreSentAsAnXtermSendsThem()
    {
        // Ctrl+C becomes its control code and arrows and editing keys their xterm sequences, while
        // Backspace sends DEL. Plain characters and Alt combinations give null.
        Assert.Equal("\x03", MainForm.XtermKey(Keys.Control | Keys.C));
        Assert.Equal("\x1b[A", MainForm.XtermKey(Keys.Up));
        Assert.Equal("\t", MainForm.XtermKey(Keys.Tab));
        Assert.Equal("\x7f", MainForm.XtermKey(Keys.Back));
        Assert.Equal("\x1b[3~", MainForm.XtermKey(Keys.Delete));
        Assert.Equal("\x1b[5~", MainForm.XtermKey(Keys.PageUp));
        Assert.Null(MainForm.XtermKey(Keys.A | Keys.Shift));
        Assert.Null(MainForm.XtermKey(Keys.Alt | Keys.F));
    }
}
