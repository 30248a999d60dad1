using System.Security.Cryptography;

namespace RdpMAN.Services;

// Klasör kimlikleri altı hanelidir; 000000 Main'e ayrılmıştır ve yeni klasöre verilmez.
public static class FolderIds
{
    public static bool IsValid(string? id) =>
        id is { Length: 6 } && id.All(char.IsAsciiDigit);

    // Kullanılmayan bir kimlik seçer ve used kümesine ekler.
    public static string New(HashSet<string> used)
    {
        while (true)
        {
            var id = RandomNumberGenerator.GetInt32(1, 1_000_000).ToString("D6");
            if (used.Add(id)) return id;
        }
    }
}
