namespace RdpMAN.Models;

// Kayıtlı kullanıcı kimliği.
public sealed class UserAccount
{
    public required string Id { get; init; }
    public required string Username { get; init; }
    public required string Domain { get; init; }
    public string Kind { get; init; } = ConnectionProtocol.Rdp;

    public string Label =>
        string.IsNullOrWhiteSpace(Domain) ? Username : $"{Domain}\\{Username}";
}
