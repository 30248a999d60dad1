namespace RdpMAN.Services;

/// <summary>
/// Katalog bu Windows hesabınca açılamadığında fırlatılır; ileti kullanıcıya olduğu gibi gösterilir.
/// </summary>
public sealed class DatabaseOwnerException : Exception
{
    public DatabaseOwnerException(string message)
        : base(message)
    {
    }
}
