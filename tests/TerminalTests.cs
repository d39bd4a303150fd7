/*
 * Feeds text and escape sequences to a Terminal and checks its two views. Line mode keeps one
 * editable current line and commits finished lines through LineCommitted. The alternate screen
 * keeps a grid of rows. Lines builds a 5 by 20 terminal and records its committed lines.
 */
using Xunit;

namespace TalkTerm.Tests;

public class TerminalTests
{
    static (Terminal, List<string>) Lines(string text)
    {
        var t = new Terminal(5, 20);
        var lines = new List<string>();
        t.LineCommitted += lines.Add;
        t.Feed(text);
        return (t, lines);
    }

    static string[] Rows(Terminal t) => Enumerable.Range(0, t.Rows).Select(t.GetRow).ToArray();

    [Fact]
    public void LineModeEditsTheLineAsTheShellDoes()
    {
        // Trailing spaces are trimmed on commit, and both CRLF and a bare LF end a line.
        Assert.Equal(["one", "two"], Lines("one  \r\ntwo\n").Item2);
        // A bare CR returns to column 0, so the new text overwrites the old.
        Assert.Equal("prompt$ new", Lines("prompt$ old\rprompt$ new").Item1.CurrentLine);
        var (t, _) = Lines("abcdef\x1b[3DX");
        // ESC[3D moves the cursor three columns left, from 6 to 3. X replaces d there and the
        // cursor moves on to 4.
        Assert.Equal(("abcXef", 4), (t.CurrentLine, t.LineCursor));
        // Tab advances to the next multiple of 8: ab followed by six spaces puts c at column 8.
        Assert.Equal("ab      c", Lines("ab\tc").Item1.CurrentLine);
        // With the cursor on d at column 3, ESC[K clears from there to the end.
        Assert.Equal("abc", Lines("abcdef\x1b[3D\x1b[K").Item1.CurrentLine);
        // ESC[1K blanks the three characters before the cursor, and ESC[2K clears the whole line.
        Assert.Equal("   def", Lines("abcdef\x1b[3D\x1b[1K").Item1.CurrentLine);
        Assert.Equal("", Lines("abcdef\x1b[2K").Item1.CurrentLine);
        // ESC[2@ inserts two blanks at column 2, while ESC[3P deletes the three characters from
        // column 2.
        Assert.Equal("ab  cdef", Lines("abcdef\x1b[4D\x1b[2@").Item1.CurrentLine);
        Assert.Equal("abf", Lines("abcdef\x1b[4D\x1b[3P").Item1.CurrentLine);
    }

    [Fact]
    public void AlternateScreenKeepsAGrid()
    {
        var events = new List<bool>();
        var (t, lines) = Lines("");
        t.AltScreenChanged += events.Add;
        // Entering twice raises AltScreenChanged only once. The out-of-range position is clamped
        // to row 4, column 19, and writing Z in that last column leaves the cursor there.
        t.Feed("\x1b[?1049h\x1b[?1049hhello\x1b[99;99HZ");
        Assert.Equal("hello", t.GetRow(0));
        Assert.Equal((4, 19), (t.CursorRow, t.CursorCol));
        t.Feed("\x1b[1;3H\x1b[K");
        Assert.Equal("he", t.GetRow(0));
        t.Feed("\x1b[2J");
        Assert.All(Rows(t), r => Assert.Equal("", r));

        // Scroll region rows 2-4: a line feed on its bottom scrolls only inside it; reverse index at its top scrolls down.
        t.Feed("\x1b[1;1Htop\x1b[2;1Ha\x1b[3;1Hb\x1b[4;1Hc\x1b[5;1Hfoot\x1b[2;4r\x1b[4;1H\n");
        Assert.Equal(["top", "b", "c", "", "foot"], Rows(t));
        // Reverse index at the region's top scrolls the region down, which blanks row 2 and pushes
        // the empty row off the bottom.
        t.Feed("\x1b[2;1H\x1bM");
        Assert.Equal(["top", "", "b", "c", "foot"], Rows(t));
        // Outside the region (a title above it, a status line below) the cursor moves within the screen.
        t.Feed("\x1b[5;5H\x1b[B!\x1b[1;4H\x1b[A!");
        Assert.Equal(["top!", "", "b", "c", "foot!"], Rows(t));

        // Deferred wrap: a full-width line doesn't add a blank one.
        t.Feed("\x1b[r\x1b[1;1H\x1b[2J" + new string('x', 20) + "y");
        Assert.Equal([new string('x', 20), "y", "", "", ""], Rows(t));
        // ESC[L inserts a blank row at the cursor and pushes the rest down; two ESC[M then delete
        // rows and pull the rest up.
        t.Feed("\x1b[1;1H\x1b[L");
        Assert.Equal(["", new string('x', 20), "y", "", ""], Rows(t));
        t.Feed("\x1b[M\x1b[M");
        Assert.Equal(["y", "", "", "", ""], Rows(t));

        // Leaving twice raises one event, and nothing drawn on the alternate screen was committed
        // as a line.
        t.Feed("\x1b[?1049l\x1b[?1049l");
        Assert.Equal([true, false], events);
        Assert.Empty(lines);
        Assert.False(t.AltScreen);
    }

    [Fact]
    public void Osc7ReportsTheWorkingDirectory()
    {
        var dirs = new List<string>();
        var t = new Terminal(5, 20);
        t.DirectoryChanged += dirs.Add;
        // OSC 7 may end with BEL or with ESC backslash. The host in a file URL is dropped and %20
        // is decoded, a bare absolute path is taken as it is, and the relative path and the OSC 0
        // title are ignored.
        t.Feed("\x1b]7;file://vm/home/tester/my%20notes\x07\x1b]7;/srv\x1b\\\x1b]7;relative\x07\x1b]0;title\x07");
        Assert.Equal(["/home/tester/my notes", "/srv"], dirs);
    }
}
