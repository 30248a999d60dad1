/*
 * Keeps the connection tree in two tables through two repositories that share one database: folder
 * rows and server rows, each naming its parent folder and its position under that parent. Save
 * walks the tree depth first and gives every node its index in its parent's child list. Load
 * reverses this by sorting all rows by that index and hanging each node under its parent folder
 * object.
 */
using RdpMAN.Database;
using RdpMAN.Models;

namespace RdpMAN.Services;

// Klasör ağacı: klasörler folders, sunucular nodes tablosunda durur. Her düğümün sırası
// üst klasördeki yeridir; yüklemede klasörler ve sunucular bu sırayla birleştirilir.
public sealed class ConnectionStore
{
    private readonly FolderRepository _folders;
    private readonly NodeRepository _nodes;

    public ConnectionStore(AppDatabase database)
    {
        _folders = new FolderRepository(database);
        _nodes = new NodeRepository(database);
    }

    public List<ConnectionNode> Load()
    {
        // Açık kalmış bir oturum durumu yeni açılışa taşınmaz.
        _nodes.MarkOffline();
        var items = new List<(string? Parent, int Order, ConnectionNode Node)>();
        foreach (var row in _folders.Load())
        {
            items.Add((row.ParentId, row.SortOrder, new ConnectionNode
            {
                Id = row.Id,
                IsFolder = true,
                Name = row.Name,
                IsExpanded = row.IsExpanded,
                DefaultUserId = row.DefaultUserId,
                FolderColor = row.Color,
                VncPasswordId = row.VncPasswordId,
            }));
        }
        // Built before any server is added, so only folders can act as parents, and a duplicate
        // folder id makes ToDictionary throw. Every folder object exists before anything is
        // attached, so a subfolder whose row sorts ahead of its parent's row still ends up nested
        // correctly.
        var folders = items.ToDictionary(item => item.Node.Id, item => item.Node, StringComparer.Ordinal);
        foreach (var row in _nodes.Load())
        {
            items.Add((row.FolderNumber, row.SortOrder, new ConnectionNode
            {
                Id = row.Id,
                Name = row.Name,
                Host = row.Host,
                Port = row.Port,
                Protocol = row.Protocol,
                SshVersion = row.SshVersion,
                DesktopWidth = row.DesktopWidth,
                DesktopHeight = row.DesktopHeight,
                ColorDepth = row.ColorDepth,
                State = row.State,
                DefaultUserId = row.DefaultUserId,
                VncPasswordId = row.VncPasswordId,
                ConnectCount = row.ConnectCount,
                OrderLocked = row.OrderLocked,
            }));
        }
        // OrderBy is stable, so on equal sort_order folders stay ahead of servers. A parent that
        // is not a stored folder puts the node at the top level.
        var roots = new List<ConnectionNode>();
        // One global sort by position still keeps each parent's children in order, because every
        // node is appended to its own parent's list. Example: roots [A, S1], with folder A holding
        // [S2], were saved as A 0, S2 0 under A, and S1 1. The sort yields A, S2, S1, which
        // rebuilds the same tree.
        foreach (var (parent, _, node) in items.OrderBy(item => item.Order))
        {
            if (parent is not null && folders.TryGetValue(parent, out var folder)) folder.Children.Add(node);
            else roots.Add(node);
        }
        return roots;
    }

    public void Save(List<ConnectionNode> roots)
    {
        var folders = new List<FolderRow>();
        var servers = new List<ServerRow>();
        // Roots are collected with a null parent, which Load reads back as top level.
        Collect(roots, null, folders, servers);
        _folders.ReplaceAll(folders);
        _nodes.ReplaceAll(servers);
    }

    private static void Collect(List<ConnectionNode> children, string? parent, List<FolderRow> folders, List<ServerRow> servers)
    {
        for (var index = 0; index < children.Count; index++)
        {
            var node = children[index];
            if (node.IsFolder)
            {
                // index counts folders and servers together among the siblings, so it is one
                // sequence per parent and Load can interleave both kinds back in place.
                folders.Add(new FolderRow(node.Id, node.Name, index, node.IsExpanded, parent,
                    node.DefaultUserId, node.FolderColor, node.VncPasswordId));
                // Recursing with the folder's id as parent writes its whole subtree before the
                // next sibling is visited.
                Collect(node.Children, node.Id, folders, servers);
                continue;
            }
            // A null host is stored as an empty string.
            servers.Add(new ServerRow(node.Id, parent, index, node.Name, node.Host ?? "", node.Port,
                node.DesktopWidth, node.DesktopHeight, node.ColorDepth, node.State, node.DefaultUserId,
                node.Protocol, node.SshVersion, node.VncPasswordId, node.ConnectCount, node.OrderLocked));
        }
    }
}
