namespace RdpMAN.Services;

/// <summary>
/// Katalog başka bir Windows hesabına ait olduğunda fırlatılır; ileti kullanıcıya olduğu gibi gösterilir.
/// </summary>
public sealed class InstallMismatchException : Exception
{
    public InstallMismatchException(string message)
        : base(message)
    {
    }
}
