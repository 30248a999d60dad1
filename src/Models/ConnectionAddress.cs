namespace RdpMAN.Models;

// Boş ad adresle, boş adres de adla tamamlanır.
public static class ConnectionAddress
{
    /// <summary>
    /// Both values are trimmed. If both are blank, both results are empty; otherwise each empty one
    /// is filled from the other.
    /// </summary>
    public static (string Name, string Host) Resolve(string name, string host)
    {
        var id = name.Trim();
        var adres = host.Trim();
        if (adres.Length == 0)
        {
            adres = id;
        }
        if (id.Length == 0)
        {
            id = adres;
        }
        return (id, adres);
    }
}
