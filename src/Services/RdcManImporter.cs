/*
 * Read starts at the root's file element and Nodes recurses into each group, so the result keeps
 * the group tree; elements other than group and server are ignored.
 */
using System.Xml.Linq;
using RdpMAN.Models;

namespace RdpMAN.Services;

// Reads a Remote Desktop Connection Manager (.rdg) file: groups become folders, servers RDP
// connections. Passwords are not taken.
public static class RdcManImporter
{
    /// <summary>
    /// A document without a root or a file element gives an empty list.
    /// </summary>
    public static List<ConnectionNode> Read(string xml) =>
        Nodes(XDocument.Parse(xml).Root?.Element("file"));

    private static List<ConnectionNode> Nodes(XElement? parent)
    {
        var nodes = new List<ConnectionNode>();
        foreach (var element in parent?.Elements() ?? [])
        {
            if (element.Name == "group")
                nodes.Add(new ConnectionNode { IsFolder = true, Name = Text(element, "name") ?? "", Children = Nodes(element) });
            else if (element.Name == "server")
            {
                // The name element holds the host; displayName, when missing or empty, falls back
                // to it, e.g. no displayName and name "srv1" gives Name and Host "srv1".
                var host = Text(element, "name") ?? "";
                var display = Text(element, "displayName");
                // Port comes from connectionSettings/port when it parses, else 3389.
                nodes.Add(new ConnectionNode
                {
                    Name = string.IsNullOrEmpty(display) ? host : display,
                    Host = host,
                    Port = int.TryParse(element.Element("connectionSettings")?.Element("port")?.Value, out var port) ? port : 3389,
                    Protocol = ConnectionProtocol.Rdp,
                    DesktopWidth = 1920, DesktopHeight = 1080, ColorDepth = 16, State = ConnectionState.Offline
                });
            }
        }
        return nodes;
    }

    // Current files keep names inside <properties>; older ones straight under the element.
    private static string? Text(XElement element, string name) =>
        (element.Element("properties")?.Element(name) ?? element.Element(name))?.Value.Trim();
}
