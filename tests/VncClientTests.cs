/*
 * Tests VncClient against a real Xvnc server, which the XvncServer fixture starts once for the
 * whole test class. The fixture picks a free X display and loopback port and writes a VNC password
 * file. It then starts Xvnc and waits until the port accepts connections. Each test connects with
 * a 10-second cancellation limit and then checks the server's frame size and name, the rejection
 * of a wrong password, or the frame updates that pointer and key input bring.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

// Debian's Xvnc on a free display and 127.0.0.1 port, with a VNC password, for the whole class.
public sealed class XvncServer : IDisposable
{
    public const string Password = "secret1";
    /// <summary>
    /// A fresh temporary folder holds the password file and is deleted with the fixture.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rdpman-vnc").FullName;
    private readonly Process _xvnc;
    private readonly int _display;

    public int Port { get; }

    public XvncServer()
    {
        // The first display number from 40 to 99 with neither a lock file nor a socket is used.
        _display = Enumerable.Range(40, 60).First(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var passwordFile = Path.Combine(_folder, "passwd");
        // vncpasswd -f reads the password on standard input and writes the password-file form to
        // standard output, which is copied into the file.
        using (var vncpasswd = Process.Start(new ProcessStartInfo("vncpasswd", "-f") { RedirectStandardInput = true, RedirectStandardOutput = true })!)
        {
            vncpasswd.StandardInput.WriteLine(Password);
            vncpasswd.StandardInput.Close();
            using var file = File.Create(passwordFile);
            vncpasswd.StandardOutput.BaseStream.CopyTo(file);
            vncpasswd.WaitForExit();
        }
        // -retro shows the X cursor, which Xvnc draws into the frame: a pointer move changes pixels.
        _xvnc = Process.Start(new ProcessStartInfo("Xvnc",
            $":{_display} -rfbport {Port} -localhost -nolisten tcp -SecurityTypes VncAuth -PasswordFile {passwordFile} -geometry 640x480 -retro -desktop rdpman-test")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // Xvnc's output is read asynchronously so that its pipes are kept drained.
        _xvnc.BeginErrorReadLine();
        _xvnc.BeginOutputReadLine();

        // Connection attempts are retried every 100 ms. Once 15 seconds pass or Xvnc exits, the
        // filter no longer matches and the SocketException escapes the constructor.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_xvnc.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        // Xvnc is stopped before the display files are removed.
        _xvnc.Kill();
        _xvnc.WaitForExit(5000);
        // A killed Xvnc leaves its display's lock and socket behind.
        File.Delete($"/tmp/.X{_display}-lock");
        File.Delete($"/tmp/.X11-unix/X{_display}");
        Directory.Delete(_folder, true);
    }
}

public sealed class VncClientTests(XvncServer server) : IClassFixture<XvncServer>
{
    /// <summary>
    /// Ten seconds bounds both the connection and every wait for a frame update.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    private Task Connect(VncClient client, string password) =>
        client.ConnectAsync("127.0.0.1", server.Port, password, new CancellationTokenSource(Limit).Token);

    [Fact]
    public async Task AuthenticatesAndReceivesTheWholeFrame()
    {
        using var client = new VncClient();
        var first = new TaskCompletionSource<Rectangle>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.FrameUpdated += rect => first.TrySetResult(rect);
        await Connect(client, XvncServer.Password);

        Assert.Equal((640, 480, "rdpman-test"), (client.Width, client.Height, client.Name));
        // The first update after connecting covers the whole 640x480 screen set by -geometry.
        Assert.Equal(new Rectangle(0, 0, 640, 480), await first.Task.WaitAsync(Limit));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        using var client = new VncClient();
        var error = await Assert.ThrowsAsync<VncException>(() => Connect(client, "wrong1"));
        // A refused password surfaces as a VncException whose message starts with this text.
        Assert.StartsWith("VNC parolası reddedildi", error.Message);
    }

    [Fact]
    public async Task PointerAndKeyEventsGetAnIncrementalUpdate()
    {
        using var client = new VncClient();
        using var updates = new SemaphoreSlim(0);
        client.FrameUpdated += _ => updates.Release();
        await Connect(client, XvncServer.Password);
        // This wait uses up the initial full update, so the next wait can only succeed on an
        // update caused by the input.
        Assert.True(await updates.WaitAsync(Limit));

        // The pointer move redraws the cursor Xvnc paints into the frame, which guarantees changed
        // pixels. A press and release of one key code follows.
        client.SendPointer(300, 200, 0);
        client.SendKey(0x61, true);
        client.SendKey(0x61, false);
        Assert.True(await updates.WaitAsync(Limit));
    }
}
