namespace RdpMAN.Services;

// Sunucunun tanıtım satırından SSH sürümü: "SSH-2.0-…" ve her iki sürümü sunan "SSH-1.99-…" 2,
// diğer "SSH-1.x-…" 1 sayılır.
public static class SshVersion
{
    public static int Of(string serverVersion) =>
        serverVersion.StartsWith("SSH-1.", StringComparison.Ordinal)
        && !serverVersion.StartsWith("SSH-1.99", StringComparison.Ordinal) ? 1 : 2;
}
