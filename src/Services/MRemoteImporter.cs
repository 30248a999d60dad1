/*
 * Parses the XML and walks every Node element at any depth, so connections inside containers come
 * out side by side; each one of a known protocol becomes a ConnectionNode with fixed display
 * defaults.
 */
using System.Xml.Linq;
using RdpMAN.Models;

namespace RdpMAN.Services;

// Reads an mRemoteNG connection file into a flat list of its RDP, SSH and VNC connections;
// containers are not kept and passwords are not taken.
public static class MRemoteImporter
{
    public static List<ConnectionNode> Read(string xml)
    {
        var nodes = new List<ConnectionNode>();
        foreach (var element in XDocument.Parse(xml).Descendants("Node"))
        {
            if ((string?)element.Attribute("Type") != "Connection") continue;
            // Matched after ToUpperInvariant, so "ssh2" gives Ssh; a missing attribute or any
            // other protocol, such as Telnet, gives null and the node is skipped.
            var protocol = ((string?)element.Attribute("Protocol"))?.ToUpperInvariant() switch
            {
                "RDP" => ConnectionProtocol.Rdp,
                "SSH1" or "SSH2" => ConnectionProtocol.Ssh,
                "VNC" => ConnectionProtocol.Vnc,
                _ => null,
            };
            if (protocol is null) continue;
            // A missing or non-numeric Port falls back to the protocol's default port.
            nodes.Add(new ConnectionNode
            {
                Name = (string?)element.Attribute("Name") ?? "",
                Host = (string?)element.Attribute("Hostname") ?? "",
                Port = int.TryParse((string?)element.Attribute("Port"), out var port) ? port : ConnectionProtocol.DefaultPort(protocol),
                Protocol = protocol,
                DesktopWidth = 1920, DesktopHeight = 1080, ColorDepth = 16, State = ConnectionState.Offline
            });
        }
        return nodes;
    }
}
