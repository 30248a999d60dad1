namespace RdpMAN.Database;

/// <summary>
/// Veritabanı şifreleme bileşeni beklenen SQLCipher 4 ayarında olmadığında fırlatılır.
/// </summary>
public sealed class CipherPolicyException : Exception
{
    /// <summary>
    /// The message is fixed, so every instance reports the same cipher setting problem.
    /// </summary>
    public CipherPolicyException()
        : base("Veritabanı şifreleme bileşeni beklenen SQLCipher 4 ayarında değil.")
    {
    }
}
