namespace RdpMAN.Models;

// Oturum için kullanılacak kimlik.
public sealed class SessionCredential
{
    public required string UserId { get; init; }
    public required string Username { get; init; }
    public required string Domain { get; init; }
    public required string Password { get; init; }

    public string Label =>
        string.IsNullOrWhiteSpace(Domain) ? Username : $"{Domain}\\{Username}";
}
