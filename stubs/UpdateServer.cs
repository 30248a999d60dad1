// Stand-in update server for trying RdpMAN's update check by hand (not part of the program or the
// tests). It serves, on 127.0.0.1 only, manifest.json with the given version, the payload's file
// name and its SHA-256 (computed here at each request), and the payload file itself.
//   dotnet run stubs/UpdateServer.cs -- <payload> <version> [port]      (port 8787 by default)
// then start RdpMAN with RDPMAN_UPDATE_URL=http://127.0.0.1:<port>/
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

if (args.Length < 2)
{
    Console.Error.WriteLine("kullanim: dotnet run stubs/UpdateServer.cs -- <paket> <surum> [port]");
    return 2;
}
var payload = Path.GetFullPath(args[0]);
var name = Path.GetFileName(payload);
var port = args.Length > 2 ? int.Parse(args[2]) : 8787;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"http://127.0.0.1:{port}/ surum={args[1]} paket={name}");
while (true)
{
    var context = await listener.GetContextAsync();
    var asked = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
    var body = asked == "manifest.json"
        ? System.Text.Encoding.UTF8.GetBytes(new JsonObject
        {
            ["version"] = args[1],
            ["payload"] = name,
            ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(payload))),
        }.ToJsonString())
        : asked == name ? File.ReadAllBytes(payload) : null;
    Console.WriteLine($"{context.Request.HttpMethod} /{asked} {(body is null ? 404 : 200)}");
    if (body is null) context.Response.StatusCode = 404;
    else await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
