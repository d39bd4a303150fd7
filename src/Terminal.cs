using System.Text;

namespace TalkTerm;

/// <summary>
/// Turns a raw terminal byte stream into accessible output. In line mode (the
/// normal shell prompt) output is delivered one completed line at a time, with
/// editing keystrokes (left arrow, home, etc.) tracked so the line can be read
/// again from the cursor. When an application switches to the alternate screen
/// buffer (vim, nano, screen editors and so on) the emulator keeps a character
/// grid instead, with enough cursor addressing and scroll-region support to
/// redraw those programs sensibly.
/// </summary>
public sealed class Terminal
{
    /// <summary>
    /// SkipOne swallows the single charset byte that follows ESC ( ) * or +.
    /// </summary>
    private enum State { Ground, Escape, Csi, Osc, OscEscape, SkipOne }

    private readonly StringBuilder _line = new();
    private readonly StringBuilder _seq = new();
    private int _lineCursor;

    /// <summary>
    /// Grid cells always hold a printable char or a space. The constructor and every erase fill
    /// with spaces, so GetRow's TrimEnd can drop blank tails.
    /// </summary>
    private readonly char[,] _screen;
    private int _row, _col;
    /// <summary>
    /// Zero-based and inclusive. Line feeds scroll only when the cursor sits on _bottom, and the
    /// region is reset to the full screen whenever the alternate screen is entered.
    /// </summary>
    private int _top, _bottom;          // scroll region, inclusive
    private int _savedRow, _savedCol;
    /// <summary>
    /// Deferred wrap: printing in the last column leaves the cursor there. The next printable char
    /// first moves to column 0 of the next line, so a full-width line doesn't add a blank one.
    /// </summary>
    private bool _wrapPending;
    private State _state = State.Ground;

    public int Rows { get; }
    public int Cols { get; }
    public bool AltScreen { get; private set; }

    public event Action<string>? LineCommitted;     // completed line (no prompt redraw)
    public event Action<bool>? AltScreenChanged;    // true = entered, false = left
    public event Action<string>? DirectoryChanged;  // OSC 7: working directory

    /// <summary>The shell's line as editing stands now, and the cursor position within it.</summary>
    public string CurrentLine => _line.ToString();
    public int LineCursor => _lineCursor;

    /// <summary>Cursor position inside the character grid, for pointing the screen reader at output arriving further down the screen while the cursor sits elsewhere.</summary>
    public int CursorRow => _row;
    public int CursorCol => _col;

    /// <summary>Set when the character grid has changed since it was last read out.</summary>
    public bool ScreenDirty { get; set; }

    /// <summary>
    /// rows and cols must be positive, because the grid and the cursor clamps assume at least one
    /// cell.
    /// </summary>
    public Terminal(int rows, int cols)
    {
        Rows = rows;
        Cols = cols;
        _screen = new char[rows, cols];
        _bottom = rows - 1;
        EraseRect(0, 0, rows - 1, cols - 1);
    }

    public void Feed(string text)
    {
        foreach (char ch in text)
        {
            switch (_state)
            {
                case State.Ground:
                    Ground(ch);
                    break;
                case State.Escape:
                    EscapeChar(ch);
                    break;
                case State.Csi:
                    // Parameter and intermediate bytes (0x20-0x3F) may keep
                    // arriving well past the parser's buffer. Keep consuming,
                    // storing only the first bytes; a final byte outside that
                    // window is still dispatched with what was collected.
                    if (ch >= '@' && ch <= '~')
                    {
                        _state = State.Ground;
                        Csi(_seq.ToString(), ch);
                    }
                    else if (_seq.Length < 64)
                        _seq.Append(ch);
                    break;
                case State.Osc:
                    // An OSC ends with BEL or with ESC. After ESC, the next char is consumed
                    // whatever it is, normally the '\' of ST, and the collected text is
                    // dispatched.
                    if (ch == '\a') { _state = State.Ground; Osc(_seq.ToString()); }
                    else if (ch == '\e') _state = State.OscEscape;
                    else if (_seq.Length < 4096) _seq.Append(ch); // OSC 52 clipboard payloads can be long
                    break;
                case State.OscEscape:
                    _state = State.Ground;
                    Osc(_seq.ToString());
                    break;
                case State.SkipOne:
                    _state = State.Ground;
                    break;
            }
        }
    }

    private void Ground(char c)
    {
        switch (c)
        {
            // A new sequence always starts with an empty buffer, so leftovers from a cut-off
            // sequence never leak into the next one.
            case '\e': _state = State.Escape; _seq.Clear(); break;
            case '\r': CarriageReturn(); break;
            case '\n' or '\v' or '\f': LineFeed(); break;
            case '\b': Backspace(); break;
            case '\t': Tab(); break;
            case '\a': break;
            default:
                // Other C0 controls and DEL are dropped rather than printed.
                if (c < 32 || c == 127) break;
                Print(c);
                break;
        }
    }

    private void EscapeChar(char c)
    {
        _state = State.Ground;
        switch (c)
        {
            case '[': _state = State.Csi; _seq.Clear(); break;
            case ']': _state = State.Osc; _seq.Clear(); break;
            case '(' or ')' or '*' or '+': _state = State.SkipOne; break; // charset designation
            case '7': _savedRow = _row; _savedCol = _col; break;
            case '8': _row = _savedRow; _col = _savedCol; _wrapPending = false; ScreenDirty = true; break;
            case 'D': LineFeed(); break;
            case 'E': CarriageReturn(); LineFeed(); break;
            case 'M': ReverseIndex(); break;
            case 'c':
                // In line mode a full reset is ignored, so a half-typed shell line survives it.
                if (AltScreen) { EraseRect(0, 0, Rows - 1, Cols - 1); Home(); }
                break;
        }
    }

    // ---- output handling ----------------------------------------------------

    private void Print(char c)
    {
        if (!AltScreen)
        {
            // Typing overwrites, as the shell's own line editor does. If the cursor is past the
            // end, the gap is filled with spaces: on line "ab" with the cursor at 4, 'c' gives "ab
            // c".
            if (_lineCursor < _line.Length) _line[_lineCursor] = c;
            else
            {
                while (_line.Length < _lineCursor) _line.Append(' ');
                _line.Append(c);
            }
            _lineCursor++;
            return;
        }
        // Perform the wrap deferred by the previous char before placing this one.
        if (_wrapPending) { _col = 0; ScreenLineFeed(); _wrapPending = false; }
        _screen[_row, _col] = c;
        if (_col == Cols - 1) _wrapPending = true; else _col++;
        ScreenDirty = true;
    }

    private void CarriageReturn()
    {
        if (!AltScreen) { _lineCursor = 0; return; }
        _col = 0;
        _wrapPending = false;
        ScreenDirty = true;
    }

    private void LineFeed()
    {
        if (!AltScreen)
        {
            // In line mode every LF commits the line, trimmed of trailing spaces, and starts a
            // fresh one. A bare CR only rewinds, so a redrawn prompt overwrites in place.
            LineCommitted?.Invoke(_line.ToString().TrimEnd());
            _line.Clear();
            _lineCursor = 0;
            return;
        }
        _wrapPending = false;
        ScreenLineFeed();
    }

    private void Backspace()
    {
        if (!AltScreen) { if (_lineCursor > 0) _lineCursor--; return; }
        if (_col > 0) _col--;
        _wrapPending = false;
        ScreenDirty = true;
    }

    private void Tab()
    {
        if (!AltScreen)
        {
            // Tab stops fall every 8 columns: cursor 3 goes to 8, and cursor 8 goes to 16. The
            // spaces go through Print, so they overwrite existing text.
            int target = (_lineCursor / 8 + 1) * 8;
            while (_lineCursor < target) Print(' ');
            return;
        }
        _col = Math.Min(Cols - 1, (_col / 8 + 1) * 8);
        ScreenDirty = true;
    }

    // ---- escape sequences ---------------------------------------------------

    private void Csi(string seq, char final)
    {
        bool priv = seq.StartsWith('?');
        // Sequences with a > = or < prefix are dropped whole, including their final byte.
        if (seq.Length > 0 && (seq[0] == '>' || seq[0] == '=' || seq[0] == '<')) return; // not handled
        var p = ParseParams(priv ? seq[1..] : seq);
        // A missing or zero parameter takes the default. For "5;0", P(0,1) is 5 and P(1,1) is 1.
        int P(int i, int def) => i < p.Count && p[i] > 0 ? p[i] : def;

        // Mode set/reset (h/l) is handled before any branch that assumes the
        // no-intermediates form. ESC [ ? 1004 l (focus reports off, sent on
        // exit by editors that asked for them) is a mode reset by design and
        // has nothing to do with SGR colour attributes; treating it, and
        // everything else private in here, as one harmlessly ignores it.
        if (final is 'h' or 'l')
        {
            if (priv)
                foreach (int m in p) SetPrivateMode(m, final == 'h');
            return;
        }

        if (final == 'm' || priv) return; // colour/attributes/private modes aren't reproduced

        // Outside the alternate screen only horizontal editing on the current line matters. Row
        // moves, scrolling and screen erases are ignored there.
        if (!AltScreen) { LineCsi(final, p); return; }

        switch (final)
        {
            // Row moves stop at the scroll margins, but a cursor already outside the region (a
            // status line, a title row) moves within the screen instead.
            case 'A': _row = Math.Max(_row >= _top ? _top : 0, _row - P(0, 1)); break;
            case 'B': _row = Math.Min(_row <= _bottom ? _bottom : Rows - 1, _row + P(0, 1)); break;
            case 'C': _col = Math.Min(Cols - 1, _col + P(0, 1)); break;
            case 'D': _col = Math.Max(0, _col - P(0, 1)); break;
            case 'E': _row = Math.Min(_row <= _bottom ? _bottom : Rows - 1, _row + P(0, 1)); _col = 0; break;
            case 'F': _row = Math.Max(_row >= _top ? _top : 0, _row - P(0, 1)); _col = 0; break;
            // Positions in sequences are 1-based. Column 1 becomes index 0, and out-of-range
            // values are clamped onto the grid.
            case 'G' or '`': _col = Math.Clamp(P(0, 1) - 1, 0, Cols - 1); break;
            case 'd': _row = Math.Clamp(P(0, 1) - 1, 0, Rows - 1); break;
            case 'H' or 'f':
                _row = Math.Clamp(P(0, 1) - 1, 0, Rows - 1);
                _col = Math.Clamp(P(1, 1) - 1, 0, Cols - 1);
                break;
            case 'J':
                // Mode 0 erases from the cursor to the end, 1 from the start through the cursor
                // (inclusive), and anything else the whole grid.
                switch (p.Count > 0 ? p[0] : 0)
                {
                    case 0:
                        EraseRect(_row, _col, _row, Cols - 1);
                        if (_row < Rows - 1) EraseRect(_row + 1, 0, Rows - 1, Cols - 1);
                        break;
                    case 1:
                        if (_row > 0) EraseRect(0, 0, _row - 1, Cols - 1);
                        EraseRect(_row, 0, _row, _col);
                        break;
                    default: EraseRect(0, 0, Rows - 1, Cols - 1); break;
                }
                break;
            case 'K':
                switch (p.Count > 0 ? p[0] : 0)
                {
                    case 0: EraseRect(_row, _col, _row, Cols - 1); break;
                    case 1: EraseRect(_row, 0, _row, _col); break;
                    default: EraseRect(_row, 0, _row, Cols - 1); break;
                }
                break;
            // Insert and delete line act only when the cursor is inside the scroll region, and
            // they shift from the cursor row down to _bottom.
            case 'L': if (_row >= _top && _row <= _bottom) ScrollDown(_row, _bottom, P(0, 1)); break;
            case 'M': if (_row >= _top && _row <= _bottom) ScrollUp(_row, _bottom, P(0, 1)); break;
            case 'S': ScrollUp(_top, _bottom, P(0, 1)); break;
            case 'T': ScrollDown(_top, _bottom, P(0, 1)); break;
            case 'P': DeleteChars(P(0, 1)); break;
            case '@': InsertChars(P(0, 1)); break;
            // Erases n cells starting at the cursor without shifting: col 10 with n 3 clears
            // 10..12, stopping at the right edge.
            case 'X': EraseRect(_row, _col, _row, Math.Min(Cols - 1, _col + P(0, 1) - 1)); break;
            case 'r':
                // Margins are 1-based and the bottom defaults to the last row. The bottom is
                // clamped to at least the top, so the region is never empty, and the cursor goes
                // home.
                _top = Math.Clamp(P(0, 1) - 1, 0, Rows - 1);
                _bottom = Math.Clamp(P(1, Rows) - 1, _top, Rows - 1);
                _row = 0; _col = 0;
                break;
            case 's': _savedRow = _row; _savedCol = _col; break;
            case 'u': _row = _savedRow; _col = _savedCol; break;
            // Recognised and deliberately inert: query/report and other
            // sequences that aren't reproduced on the grid.
            case 'N': case 'I': case 'O': case 'Q': case 'R': case 'U':
            case 'V': case 'W': case 'Y': case 'Z': case '[': case '\\':
            case ']': case '^': case '_': case 'a': case 'b': case 'c':
            case 'e': case 't':
                break;
        }
        // Runs for every CSI that reaches the grid, the inert ones included.
        _wrapPending = false;
        ScreenDirty = true;
    }

    private void LineCsi(char final, List<int> p)
    {
        // Count defaults to 1 when absent or zero.
        int n = p.Count > 0 && p[0] > 0 ? p[0] : 1;
        switch (final)
        {
            // The cursor may move past the end of the line. Print pads the gap with spaces when
            // text arrives there.
            case 'C': _lineCursor += n; break;
            case 'D': _lineCursor = Math.Max(0, _lineCursor - n); break;
            case 'G': _lineCursor = Math.Max(0, n - 1); break;
            case '@':
                // Inserting blanks only when the cursor is inside the line or at its end.
                if (_lineCursor <= _line.Length) _line.Insert(_lineCursor, new string(' ', n));
                break;
            case 'K':
                int mode = p.Count > 0 ? p[0] : 0;
                // 0 cuts from the cursor to the end, 1 blanks up to the cursor (exclusive), and
                // anything else clears the line.
                if (mode == 0) { if (_lineCursor < _line.Length) _line.Length = _lineCursor; }
                else if (mode == 1) { for (int i = 0; i < Math.Min(_lineCursor, _line.Length); i++) _line[i] = ' '; }
                else _line.Clear();
                break;
            case 'P':
                if (_lineCursor < _line.Length) _line.Remove(_lineCursor, Math.Min(n, _line.Length - _lineCursor));
                break;
            case 'X':
                for (int i = _lineCursor; i < Math.Min(_line.Length, _lineCursor + n); i++) _line[i] = ' ';
                break;
        }
    }

    private void SetPrivateMode(int mode, bool on)
    {
        // Only the alternate-screen modes matter here. Every other private mode is ignored.
        if (mode != 1049 && mode != 1047 && mode != 47) return;
        // A repeated enter or leave does nothing, so the grid isn't wiped twice and the event
        // doesn't fire twice.
        if (on == AltScreen) return;
        if (on)
        {
            // Only 1049 saves the cursor on entry.
            if (mode == 1049) { _savedRow = _row; _savedCol = _col; }
            AltScreen = true;
            _top = 0; _bottom = Rows - 1;
            EraseRect(0, 0, Rows - 1, Cols - 1);
            Home();
            ScreenDirty = true;
            AltScreenChanged?.Invoke(true);
        }
        else
        {
            AltScreen = false;
            // Leaving the alternate screen starts line mode with an empty line, so nothing drawn
            // on the grid is committed as a spoken line.
            _line.Clear();
            _lineCursor = 0;
            AltScreenChanged?.Invoke(false);
        }
    }

    private static List<int> ParseParams(string s)
    {
        var list = new List<int>();
        if (s.Length == 0) return list;
        // Both ';' and ':' separate parameters. Empty or non-numeric parts become 0, so "5;"
        // yields [5, 0].
        foreach (var part in s.Split([';', ':']))
            list.Add(int.TryParse(part, out int v) ? v : 0);
        return list;
    }

    private void Osc(string s)
    {
        if (!s.StartsWith("7;")) return; // current working directory
        string uri = s[2..];
        if (uri.StartsWith("file://"))
        {
            var rest = uri[7..];
            int slash = rest.IndexOf('/');
            uri = slash >= 0 ? rest[slash..] : "/";
        }
        // Anything that isn't an absolute path after this is ignored.
        if (uri.StartsWith('/')) DirectoryChanged?.Invoke(Uri.UnescapeDataString(uri));
    }

    // ---- screen grid manipulation -------------------------------------------

    private void Home() { _row = 0; _col = 0; _wrapPending = false; }

    private void ScreenLineFeed()
    {
        // Only the bottom margin scrolls. Below it the cursor walks down to the last row and then
        // stays.
        if (_row == _bottom) ScrollUp(_top, _bottom, 1);
        else if (_row < Rows - 1) _row++;
        ScreenDirty = true;
    }

    private void ReverseIndex()
    {
        if (!AltScreen) return;
        if (_row == _top) ScrollDown(_top, _bottom, 1);
        else if (_row > 0) _row--;
        ScreenDirty = true;
    }

    private void ScrollUp(int top, int bottom, int n)
    {
        // n is capped to the region height, so a huge count just clears the region.
        n = Math.Min(n, bottom - top + 1);
        for (int r = top; r <= bottom - n; r++)
            for (int c = 0; c < Cols; c++) _screen[r, c] = _screen[r + n, c];
        EraseRect(bottom - n + 1, 0, bottom, Cols - 1);
    }

    private void ScrollDown(int top, int bottom, int n)
    {
        n = Math.Min(n, bottom - top + 1);
        for (int r = bottom; r >= top + n; r--)
            for (int c = 0; c < Cols; c++) _screen[r, c] = _screen[r - n, c];
        EraseRect(top, 0, top + n - 1, Cols - 1);
    }

    private void DeleteChars(int n)
    {
        // Chars right of the cursor shift left by n, and the freed cells at the right edge become
        // spaces.
        for (int c = _col; c < Cols; c++)
            _screen[_row, c] = c + n < Cols ? _screen[_row, c + n] : ' ';
    }

    private void InsertChars(int n)
    {
        // Walk right to left so each cell is read before it is overwritten.
        for (int c = Cols - 1; c >= _col; c--)
            _screen[_row, c] = c - n >= _col ? _screen[_row, c - n] : ' ';
    }

    private void EraseRect(int r0, int c0, int r1, int c1)
    {
        // Rows are clamped to the grid. The first row starts at c0, the last ends at c1 and rows
        // between are cleared fully. If r0 > r1, nothing is erased.
        for (int r = Math.Max(0, r0); r <= Math.Min(Rows - 1, r1); r++)
        {
            int from = r == r0 ? Math.Max(0, c0) : 0;
            int to = r == r1 ? Math.Min(Cols - 1, c1) : Cols - 1;
            for (int c = from; c <= to; c++) _screen[r, c] = ' ';
        }
        ScreenDirty = true;
    }

    public string GetRow(int row)
    {
        var sb = new StringBuilder(Cols);
        for (int c = 0; c < Cols; c++) sb.Append(_screen[row, c]);
        return sb.ToString().TrimEnd();
    }

    /// <summary>Whole grid as text plus the cursor's offset in that text.</summary>
    public (string text, int caret) GetScreen()
    {
        var sb = new StringBuilder(Rows * (Cols + 2));
        int caret = 0;
        for (int r = 0; r < Rows; r++)
        {
            string row = GetRow(r);
            if (r == _row)
            {
                // Caret counts two chars per CRLF. With row 0 as "ab" and the cursor at row 1, col
                // 5, the caret is 2 + 2 + 5 = 9.
                if (row.Length < _col) row = row.PadRight(_col); // keep column addressing honest on lines with trailing blanks
                caret = sb.Length + _col;
            }
            sb.Append(row);
            if (r < Rows - 1) sb.Append("\r\n");
        }
        return (sb.ToString(), caret);
    }
}
