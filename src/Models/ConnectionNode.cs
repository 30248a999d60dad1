/*
 * Tree node that is either a folder or a connection, with nesting through Children. Each new node
 * gets a 32-hex-digit Guid as its Id and defaults to RDP, port 3389, expanded, with a ColorDepth
 * of 16. Port is taken from the RDP default only once and does not follow later changes to
 * Protocol.
 */
namespace RdpMAN.Models;

public sealed class ConnectionNode
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool IsFolder { get; set; }
    public string Name { get; set; } = "";
    public bool IsExpanded { get; set; } = true;

    public string Protocol { get; set; } = ConnectionProtocol.Rdp;
    public int Port { get; set; } = ConnectionProtocol.DefaultPort(ConnectionProtocol.Rdp);
    public string Host { get; set; }
    public int? SshVersion { get; set; }
    public string Username { get; set; }
    public string Domain { get; set; }
    public string? DefaultUserId { get; set; }
    public int ColorDepth { get; set; } = 16;
    public string? FolderColor { get; set; }
    public string? VncPasswordId { get; set; }
    public int ConnectCount { get; set; }
    public bool OrderLocked { get; set; }
    public int DesktopWidth { get; set; }
    public int DesktopHeight { get; set; }
    public ConnectionState State { get; set; }
    public List<ConnectionNode> Children { get; set; } = new();
}
