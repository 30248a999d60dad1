using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

public class UpdateProbeTests
{
    private static readonly byte[] Payload = "RdpMAN paketi"u8.ToArray();

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port, which is read back once the listener
        // has stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Serves manifest.json and the payload on 127.0.0.1 for one probe; downloads land in a fresh
    // temporary folder that the caller gets back.
    private static async Task<(UpdateCheck Check, string Temp)> Probe(string version, string? sha256 = null)
    {
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // When no hash is given, the manifest carries the correct upper-case hex SHA-256 of the
        // payload.
        sha256 ??= Convert.ToHexString(SHA256.HashData(Payload));
        var manifest = System.Text.Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","payload":"RdpMAN.zip","sha256":"{{sha256}}"}""");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Only /manifest.json returns the manifest; any other path returns the payload
                // bytes.
                var body = context.Request.Url!.AbsolutePath == "/manifest.json" ? manifest : Payload;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return await Run(prefix);
    }

    private static async Task<(UpdateCheck Check, string Temp)> Run(string address)
    {
        var temp = Path.Combine(TestHome.Root, "tmp" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);
        var saved = Environment.GetEnvironmentVariable("TMPDIR");
        // On Unix, .NET takes the temporary path from TMPDIR, so downloads land in the fresh
        // folder.
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        Environment.SetEnvironmentVariable("RDPMAN_UPDATE_URL", address);
        // "Build 1.28" is the running version the manifest version is compared against.
        try { return (await UpdateProbe.RunAsync("Build 1.28"), temp); }
        finally { Environment.SetEnvironmentVariable("TMPDIR", saved); }
    }

    [Fact]
    public async Task NewerVersionIsDownloadedWithAMatchingHash()
    {
        var (check, temp) = await Probe("1.29");

        Assert.True(check.Reachable && check.Available);
        Assert.Equal(new Version(1, 29), check.Version);
        Assert.StartsWith(temp, check.PayloadPath);
        Assert.Equal(Payload, File.ReadAllBytes(check.PayloadPath));
    }

    [Fact]
    public async Task SameVersionIsNotOffered()
    {
        var (check, temp) = await Probe("1.28");

        Assert.True(check.Reachable);
        Assert.False(check.Available);
        // No download happens when the versions are equal, so the temporary folder stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public async Task WrongHashIsNotOfferedAndLeavesNoFile()
    {
        // Sixty-four zeros never match the payload hash, so the downloaded file must be removed
        // and nothing offered.
        var (check, temp) = await Probe("1.29", sha256: new string('0', 64));

        Assert.True(check.Reachable);
        Assert.False(check.Available);
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public async Task NoServerIsNotReachable()
    {
        // The port was freed and nothing listens on it, so the connection fails and the result is
        // unreachable.
        var (check, _) = await Run($"http://127.0.0.1:{FreePort()}/");

        Assert.False(check.Reachable);
        Assert.False(check.Available);
    }
}
