/*
 * Turns a stream of terminal output into plain text lines with a cursor. Feed runs a small state
 * machine: ordinary characters go to Control and Put, and escape and CSI sequences are collected
 * and mapped by Csi onto cursor moves and erases over the shared line list. Positions are absolute
 * indexes into that list, Top marks where the visible screen starts, and Resize sets the bounds
 * the moves are clamped to. LineFeed and MoveTo add lines, and LineFeed drops the oldest line at
 * the cap.
 */
using System.Text;

namespace RdpMAN.Services;

// SSH kabuğunun çıktısını düz metne çevirir: CR, LF, BS, sekme, imleç hareketi, satır ve ekran
// silme ile imleç kaydet/geri al işlenir; renkler ve diğer kaçış dizileri atılır. Ekran son Rows
// satırdır, üstü kaydırma geçmişidir; toplamda en çok MaxLines satır tutulur.
public sealed class TerminalScreen
{
    public const int MaxLines = 1000;

    private enum Mode { Text, Escape, Csi, Osc, SkipOne }

    /// <summary>
    /// Starts with one empty line, so there is a current line from the first character on.
    /// </summary>
    private readonly List<StringBuilder> _lines = [new()];
    private readonly StringBuilder _args = new();
    private Mode _mode;
    /// <summary>
    /// _row and _savedRow index _lines, not screen rows. _col can equal Columns after a full line,
    /// which means a wrap is pending.
    /// </summary>
    private int _row, _col, _savedRow, _savedCol;

    public TerminalScreen(int columns, int rows) => Resize(columns, rows);

    public int Columns { get; private set; }
    public int Rows { get; private set; }

    // Called with a line's text when a line feed leaves it (the session log).
    public Action<string>? LineCompleted { get; set; }

    public string Text => string.Join('\n', _lines);

    /// <summary>
    /// Each earlier line counts its length plus one for the joining newline. Example: with lines
    /// "ab" and "cde", row 1 and column 5, the offset is 3 + min(5, 3) = 6.
    /// </summary>
    public int CursorOffset => _lines.Take(_row).Sum(line => line.Length + 1) + Math.Min(_col, _lines[_row].Length);

    /// <summary>
    /// With 30 lines and 24 rows Top is 6; with fewer lines than rows it is 0.
    /// </summary>
    private int Top => Math.Max(0, _lines.Count - Rows);

    public void Resize(int columns, int rows)
    {
        // Sizes below 1 become 1, so the Columns - 1 and Rows - 1 clamps stay non-negative.
        // Existing lines are not rewrapped.
        Columns = Math.Max(1, columns);
        Rows = Math.Max(1, rows);
    }

    public void Feed(string text)
    {
        foreach (var c in text)
        {
            switch (_mode)
            {
                case Mode.Text:
                    Control(c);
                    break;
                case Mode.Escape:
                    _mode = Mode.Text;
                    switch (c)
                    {
                        // '[' starts a CSI sequence with empty parameters. Characters not listed
                        // here end the escape with no effect.
                        case '[': _args.Clear(); _mode = Mode.Csi; break;
                        case ']': _mode = Mode.Osc; break;
                        case '(' or ')' or '*' or '+' or '#' or '%': _mode = Mode.SkipOne; break;
                        case '7': Save(); break;
                        case '8': Restore(); break;
                        case 'D': LineFeed(); break;
                        case 'E': _col = 0; LineFeed(); break;
                        // Reverse index only moves the cursor up. At the screen top it stays
                        // there, and no line is inserted.
                        case 'M': _row = Math.Max(Top, _row - 1); break;
                    }
                    break;
                case Mode.Csi:
                    // Parameter bytes from 0 to ? are collected and intermediate bytes from space
                    // to / are skipped. Any other character, control characters included, ends the
                    // sequence as its final byte.
                    if (c is >= '0' and <= '?') _args.Append(c);
                    else if (c is < ' ' or > '/')
                    {
                        _mode = Mode.Text;
                        Csi(c);
                    }
                    break;
                case Mode.Osc:
                    // Ends with BEL or ESC \ (the backslash is then dropped by the escape branch).
                    if (c == '\a') _mode = Mode.Text;
                    else if (c == '\x1b') _mode = Mode.Escape;
                    break;
                default:
                    _mode = Mode.Text;
                    break;
            }
        }
    }

    private void Control(char c)
    {
        switch (c)
        {
            case '\x1b': _mode = Mode.Escape; break;
            case '\r': _col = 0; break;
            case '\n' or '\v' or '\f': LineFeed(); break;
            // Clamping to Columns - 1 first cancels a pending wrap, so a backspace after a full
            // line lands on the second-last column.
            case '\b': _col = Math.Max(0, Math.Min(_col, Columns - 1) - 1); break;
            // Tab stops are every 8 columns: column 3 goes to 8, column 8 goes to 16, and the
            // result is capped at the last column.
            case '\t': _col = Math.Min(Columns - 1, (_col / 8 + 1) * 8); break;
            // The remaining C0 controls, BEL among them, and DEL are dropped.
            case < ' ' or '\x7f': break;
            default: Put(c); break;
        }
    }

    private void Put(char c)
    {
        // The wrap waits for the next character, as xterm does, so a full line does not add an empty one.
        if (_col >= Columns)
        {
            _col = 0;
            LineFeed();
        }
        // Pad fills any gap before the cursor with spaces. A character already at the cursor is
        // overwritten, not shifted.
        var line = Pad(_lines[_row], _col + 1);
        line[_col++] = c;
    }

    private void LineFeed()
    {
        // Fires on every line feed, including index, next line and auto-wrap, with the text of the
        // line being left. Moving down onto an existing line adds no new one.
        LineCompleted?.Invoke(_lines[_row].ToString());
        if (_row < _lines.Count - 1)
        {
            _row++;
            return;
        }
        _lines.Add(new StringBuilder());
        // Dropping the oldest line shifts every index by one. _row is set again below, and
        // _savedRow is lowered so it keeps pointing at the same text.
        if (_lines.Count > MaxLines)
        {
            _lines.RemoveAt(0);
            _savedRow = Math.Max(0, _savedRow - 1);
        }
        _row = _lines.Count - 1;
    }

    private void Csi(char final)
    {
        var text = _args.ToString();
        // Private modes (?25l, ?2004h, ?1049h ...) change nothing a plain text view draws.
        if (text.Length > 0 && text[0] is '?' or '>' or '=') return;
        // Empty fields and an empty parameter list become 0. Split always yields at least one
        // element, so args[0] exists for K and J.
        var args = text.Split(';').Select(part => int.TryParse(part, out var value) ? value : 0).ToArray();
        // A missing or 0 count means 1, so ESC[C moves one column.
        int Arg(int index) => index < args.Length && args[index] > 0 ? args[index] : 1;
        var line = _lines[_row];
        switch (final)
        {
            case 'A': _row = Math.Max(Top, _row - Arg(0)); break;
            // Down goes through MoveTo in screen coordinates, so it stops at the bottom screen row
            // and creates lines the list does not have yet.
            case 'B': MoveTo(_row - Top + Arg(0), _col); break;
            case 'C': _col = Math.Min(Columns - 1, _col + Arg(0)); break;
            case 'D': _col = Math.Max(0, Math.Min(_col, Columns - 1) - Arg(0)); break;
            // Column numbers are 1-based: ESC[5G puts the cursor at index 4, and larger values
            // land on the last column.
            case 'G': _col = Math.Min(Columns, Arg(0)) - 1; break;
            case 'H' or 'f': MoveTo(Arg(0) - 1, Math.Min(Columns, Arg(1)) - 1); break;
            case 'd': MoveTo(Arg(0) - 1, _col); break;
            case 'K': EraseLine(line, args[0]); break;
            case 'J': EraseDisplay(args[0]); break;
            case 'P': if (_col < line.Length) line.Remove(_col, Math.Min(Arg(0), line.Length - _col)); break;
            case '@':
                if (_col < line.Length) line.Insert(_col, " ", Arg(0));
                // What the insert pushes past the right edge is lost, as on a terminal.
                if (line.Length > Columns) line.Length = Columns;
                break;
            // The line is padded to cover the range, then those characters are swapped for the
            // same number of spaces, so the text after them keeps its column.
            case 'X': if (_col < line.Length) Pad(line, _col + Arg(0)).Remove(_col, Arg(0)).Insert(_col, " ", Arg(0)); break;
            case 's': Save(); break;
            case 'u': Restore(); break;
        }
    }

    private void MoveTo(int screenRow, int col)
    {
        // The screen row is clamped to the visible screen and made absolute by adding Top.
        _row = Top + Math.Clamp(screenRow, 0, Rows - 1);
        while (_lines.Count <= _row) _lines.Add(new StringBuilder());
        _col = Math.Max(0, col);
    }

    private void EraseLine(StringBuilder line, int mode)
    {
        // Mode 0 cuts the line at the cursor. Mode 1 blanks from the start through the cursor with
        // spaces, so later text keeps its column. Mode 2 empties the line.
        if (mode == 0 && _col < line.Length) line.Length = _col;
        else if (mode == 1) Pad(line, _col + 1).Remove(0, _col + 1).Insert(0, " ", _col + 1);
        else if (mode == 2) line.Clear();
    }

    private void EraseDisplay(int mode)
    {
        if (mode == 3)
        {
            // Clears the scroll-back above the screen.
            var drop = Top;
            _lines.RemoveRange(0, drop);
            _row = Math.Max(0, _row - drop);
            _savedRow = Math.Max(0, _savedRow - drop);
            return;
        }
        // Mode 0 clears the rows below the cursor, mode 1 the screen rows above it, and mode 2
        // every screen row. For modes 0 and 1 the cursor's own line then goes to EraseLine with
        // the same mode. Cleared lines become empty rather than filled with spaces.
        var from = mode == 0 ? _row + 1 : Top;
        var to = mode == 1 ? _row - 1 : _lines.Count - 1;
        for (var i = from; i <= to; i++) _lines[i].Clear();
        if (mode != 2) EraseLine(_lines[_row], mode);
    }

    private void Save() => (_savedRow, _savedCol) = (_row, _col);

    private void Restore()
    {
        // The saved row may no longer exist after lines were removed, so it is clamped to the last
        // line.
        _row = Math.Min(_savedRow, _lines.Count - 1);
        _col = _savedCol;
    }

    private static StringBuilder Pad(StringBuilder line, int length) =>
        line.Length < length ? line.Append(' ', length - line.Length) : line;
}
