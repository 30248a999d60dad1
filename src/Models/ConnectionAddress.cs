/*
 * Trims both values and fills an empty one from the other, so (" ", "srv1") gives ("srv1",
 * "srv1"). Both must be non-null; if both are blank, both stay empty.
 */
namespace RdpMAN.Models;

// Boş ad adresle, boş adres de adla tamamlanır.
public static class ConnectionAddress
{
    public static (string Name, string Host) Resolve(string name, string host)
    {
        var resolvedName = name.Trim();
        var resolvedHost = host.Trim();
        if (resolvedHost.Length == 0)
        {
            resolvedHost = resolvedName;
        }
        if (resolvedName.Length == 0)
        {
            resolvedName = resolvedHost;
        }
        return (resolvedName, resolvedHost);
    }
}
