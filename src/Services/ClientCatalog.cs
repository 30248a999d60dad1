/*
 * Converts a node tree to and from pipe-delimited text. The text has a header line, then one F
 * line per folder (id, parent id or -, name) and one C line per connection (name, host, port,
 * protocol, parent id or -). Export walks the tree depth-first, so each folder comes before its
 * contents. Import merges into an existing list: it skips folders whose id already exists and
 * connections that match an existing one on name, host and port.
 */
using System.Text;
using RdpMAN.Models;

namespace RdpMAN.Services;

public static class ClientCatalog
{
    public static string Export(IEnumerable<ConnectionNode> roots)
    {
        var text = new StringBuilder();
        text.AppendLine("RdpMAN 1");
        Write(roots, null, text);
        return text.ToString();
    }

    public static void Import(string content, List<ConnectionNode> roots)
    {
        var folders = new List<(string Id, string? Parent, string Name)>();
        var connections = new List<(string Name, string Host, int Port, string Protocol, string? Parent)>();
        // Splitting on newline and then trimming also strips a trailing carriage return, so CRLF
        // text parses the same way.
        foreach (var raw in content.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("RdpMAN ", StringComparison.Ordinal)) continue;
            string[] fields = Split(line);
            if (fields.Length < 2) continue;
            // Lines with an unknown tag, too few fields or a non-numeric port are dropped
            // silently.
            if (fields[0] == "F" && fields.Length >= 4)
                folders.Add((fields[1], fields[2] == "-" ? null : fields[2], fields[3]));
            else if (fields[0] == "C" && fields.Length >= 6 && int.TryParse(fields[3], out int port))
                connections.Add((fields[1], fields[2], port, ConnectionProtocol.Normalize(fields[4]), fields[5] == "-" ? null : fields[5]));
        }

        var pending = folders.ToList();
        while (pending.Count > 0)
        {
            // A folder is ready when it has no parent, its parent is already placed, or its parent
            // is not pending. In the last case Find fails and the folder lands at the top level.
            var ready = pending.Where(folder => folder.Parent == null || Find(roots, folder.Parent) != null
                    || !pending.Any(item => item.Id == folder.Parent)).ToList();
            // When no folder is ready, as with two folders naming each other as parent, the first
            // pending one is forced through. Each pass therefore removes at least one folder, and
            // the loop ends.
            if (ready.Count == 0) ready = pending.Take(1).ToList();
            foreach (var folder in ready)
            {
                pending.Remove(folder);
                if (Find(roots, folder.Id) == null)
                {
                    var node = new ConnectionNode { Id = folder.Id, Name = folder.Name, IsFolder = true };
                    ((folder.Parent == null ? null : Find(roots, folder.Parent))?.Children ?? roots).Add(node);
                }
            }
        }

        foreach (var connection in connections)
        {
            // Host is compared ignoring case while name must match exactly, so re-importing the
            // same export adds no duplicates.
            if (!Exists(roots, connection.Name, connection.Host, connection.Port))
            {
                var node = new ConnectionNode
                {
                    Name = connection.Name, Host = connection.Host, Port = connection.Port, Protocol = connection.Protocol,
                    DesktopWidth = 1920, DesktopHeight = 1080, ColorDepth = 16, State = ConnectionState.Offline,
                };
                ((connection.Parent == null ? null : Find(roots, connection.Parent))?.Children ?? roots).Add(node);
            }
        }
    }

    private static bool Exists(IEnumerable<ConnectionNode> nodes, string name, string host, int port)
    {
        foreach (var node in nodes)
        {
            if (!node.IsFolder && node.Name == name && string.Equals(node.Host, host, StringComparison.OrdinalIgnoreCase) && node.Port == port) return true;
            if (Exists(node.Children, name, host, port)) return true;
        }
        return false;
    }
    private static ConnectionNode? Find(IEnumerable<ConnectionNode> nodes, string id)
    {
        foreach (var node in nodes)
        {
            if (node.Id == id && node.IsFolder) return node;
            var found = Find(node.Children, id);
            if (found != null) return found;
        }
        return null;
    }
    /// <summary>
    /// Backslashes are escaped before pipes; in the reverse order the backslash added for a pipe
    /// would itself be doubled.
    /// </summary>
    private static string Field(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("|", "\\|", StringComparison.Ordinal);

    private static string[] Split(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            // A backslash takes the next character literally, so a\|b reads back as the single
            // field a|b. A lone trailing backslash is kept as is.
            if (line[i] == '\\' && i + 1 < line.Length) field.Append(line[++i]);
            else if (line[i] == '|') { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(line[i]);
        }
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    private static void Write(IEnumerable<ConnectionNode> nodes, string? parentId, StringBuilder text)
    {
        foreach (var node in nodes)
        {
            if (node.IsFolder)
            {
                text.Append("F|").Append(Field(node.Id)).Append('|').Append(Field(parentId ?? "-")).Append('|').AppendLine(Field(node.Name));
                Write(node.Children, node.Id, text);
            }
            else
            {
                text.Append("C|").Append(Field(node.Name)).Append('|').Append(Field(node.Host ?? "")).Append('|').Append(node.Port).Append('|').Append(ConnectionProtocol.Normalize(node.Protocol)).Append('|').AppendLine(Field(parentId ?? "-"));
            }
        }
    }
}
