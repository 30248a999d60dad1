/*
 * Normalizes a top-level node list so that one folder with the fixed Id and Name holds everything
 * else. Place returns whether it changed the list.
 */
using RdpMAN.Models;

namespace RdpMAN.Services;

public static class CatalogRoot
{
    public const string Id = "000000";
    public const string Name = "Main";

    public static bool Place(List<ConnectionNode> roots)
    {
        bool changed = false;
        var root = roots.FirstOrDefault(node => node.IsFolder && node.Id == Id);
        if (root == null)
        {
            // With no Id match, a folder named Main in any letter case is adopted, but only if the
            // fixed Id is not already used anywhere in the tree. Otherwise a new root is inserted
            // at index 0.
            root = roots.FirstOrDefault(node => node.IsFolder && string.Equals(node.Name, Name, StringComparison.OrdinalIgnoreCase));
            if (root != null && !Contains(roots, Id))
            {
                root.Id = Id;
                changed = true;
            }
            else
            {
                root = new ConnectionNode { Id = Id, Name = Name, IsFolder = true, IsExpanded = true };
                roots.Insert(0, root);
                changed = true;
            }
        }

        if (!string.Equals(root.Name, Name, StringComparison.Ordinal))
        {
            root.Name = Name;
            changed = true;
        }

        // Every other top-level node is moved under the root in its existing order. This includes
        // a Main-named folder that was passed over above.
        var besides = roots.Where(node => node.Id != Id).ToList();
        if (besides.Count == 0) return changed;
        foreach (var node in besides)
        {
            roots.Remove(node);
            root.Children.Add(node);
        }
        root.IsExpanded = true;
        return true;
    }

    private static bool Contains(IEnumerable<ConnectionNode> nodes, string id)
    {
        foreach (var node in nodes)
        {
            if (node.Id == id) return true;
            if (Contains(node.Children, id)) return true;
        }
        return false;
    }
}
