/*
 * Reduces protocol text to rdp, ssh or vnc, and treats null, blank or unknown text as rdp.
 * DefaultPort and Label build on that, so " Ssh " gives 22 and "SSH".
 */
namespace RdpMAN.Models;

public static class ConnectionProtocol
{
    public const string Rdp = "rdp";
    public const string Ssh = "ssh";
    public const string Vnc = "vnc";

    public static string Normalize(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            Ssh => Ssh,
            Vnc => Vnc,
            _ => Rdp,
        };

    public static int DefaultPort(string protocol) =>
        Normalize(protocol) switch
        {
            Ssh => 22,
            Vnc => 5900,
            _ => 3389,
        };

    public static string Label(string protocol) => Normalize(protocol).ToUpperInvariant();
}
