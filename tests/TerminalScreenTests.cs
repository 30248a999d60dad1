/*
 * Feeds raw terminal output into TerminalScreen and checks the plain text it keeps, the
 * completed-line callback, cursor position, scrollback trimming, and the SSH version parsing. Each
 * screen is built with a column and row count, and text is pushed in through Feed.
 */
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

public class TerminalScreenTests
{
    [Fact]
    public void ShellOutputBecomesPlainTextAndFinishedLinesAreReported()
    {
        var screen = new TerminalScreen(80, 24);
        var done = new List<string>();
        screen.LineCompleted = done.Add;
        // The title sequence up to BEL and the bracketed-paste switch leave no text. "lx", a
        // backspace and erase-to-end-of-line followed by "s" give "ls". The colour codes vanish,
        // and the tab moves "f" to column 8.
        screen.Feed("\x1b]0;u@h: ~\a\x1b[?2004hu@h:~$ lx\b\x1b[Ks\r\n\x1b[0m\x1b[01;34mdir\x1b[0m\tf\r\nu@h:~$ ");
        Assert.Equal("u@h:~$ ls\ndir     f\nu@h:~$ ", screen.Text);
        Assert.Equal(["u@h:~$ ls", "dir     f"], done);
        // After the final prompt the cursor sits at the end of the text.
        Assert.Equal(screen.Text.Length, screen.CursorOffset);
    }

    [Fact]
    public void MorePromptIsOverwrittenByTheNextPage()
    {
        var screen = new TerminalScreen(80, 24);
        var erase = new string('\b', 10);
        // The pager prompt is backspaced over, blanked and backspaced again before the next page
        // overwrites it. TrimEnd drops the spaces left after "next".
        screen.Feed("a\r\n --More-- " + erase + new string(' ', 10) + erase + "next");
        Assert.Equal("a\nnext", screen.Text.TrimEnd());
    }

    [Fact]
    public void CursorMovesAndErasesWithinTheScreen()
    {
        var screen = new TerminalScreen(10, 5);
        // Trace: clear and home, write "top", save the cursor at row 0 column 3, jump to row 3
        // column 5 (1-based) and write x at column 4. Back two columns to 3, delete the blank
        // there so x shifts left, insert a blank so x shifts back. Write y at column 3, restore
        // the cursor and write "!".
        screen.Feed("old\r\n\x1b[H\x1b[2Jtop\e7\x1b[3;5Hx\x1b[2D\x1b[1P\x1b[@y\e8!");
        Assert.Equal("top!\n\n   yx", screen.Text);
        // Ten digits fill the 10-column row, so the eleventh wraps to the next row and overwrites
        // its first blank.
        screen.Feed("\x1b[2;1H12345678901");
        Assert.Equal("top!\n1234567890\n1  yx", screen.Text);
    }

    [Fact]
    public void KeepsTheLastThousandLines()
    {
        var screen = new TerminalScreen(80, 24);
        for (var i = 0; i < 1500; i++) screen.Feed(i + "\r\n");
        var lines = screen.Text.Split('\n');
        Assert.Equal(TerminalScreen.MaxLines, lines.Length);
        // The last "\r\n" leaves an empty final line, so the thousand kept lines are "501" to
        // "1499" plus that empty one.
        Assert.Equal("501", lines[0]);
    }

    [Theory]
    [InlineData("SSH-2.0-OpenSSH_9.2", 2)]
    [InlineData("SSH-1.99-Cisco-1.25", 2)]
    [InlineData("SSH-1.5-OldServer", 1)]
    public void ServerVersionLineGivesTheProtocol(string line, int version) =>
        Assert.Equal(version, SshVersion.Of(line));
}
