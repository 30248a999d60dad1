/*
 * Manages saved user accounts on top of the user repository. Passwords are sealed with
 * CredentialProtector before they are stored and opened only in OpenCredential. The key comes from
 * a VncPasswordStore built on the same database.
 */
using RdpMAN.Database;
using RdpMAN.Models;

namespace RdpMAN.Services;

// Kayıtlı kullanıcılar. Parolalar VNC parolalarıyla aynı credential_key altında mühürlenir.
public sealed class UserStore
{
    private readonly UserRepository _users;
    // Only its key is used, so the key logic lives in one place.
    private readonly VncPasswordStore _keys;

    public UserStore(AppDatabase database)
    {
        _users = new UserRepository(database);
        _keys = new VncPasswordStore(database);
    }

    public IReadOnlyList<UserAccount> List() => _users.List().Select(item => item.Account).ToList();

    /// <summary>
    /// New ids are a GUID in N format, which is 32 hex digits without hyphens.
    /// </summary>
    public void Add(string username, string domain, string password, string kind) =>
        _users.Insert(Account(Guid.NewGuid().ToString("N"), username, domain, kind),
            CredentialProtector.Seal(_keys.Key(), password));

    // Boş parola kayıtlı parolayı korur.
    public void Update(string id, string username, string domain, string password, string kind) =>
        _users.Update(Account(id, username, domain, kind),
            string.IsNullOrEmpty(password) ? null : CredentialProtector.Seal(_keys.Key(), password));

    public void Delete(string id) => _users.Delete(id);

    // Kullanıcı bulunamazsa null döner.
    public SessionCredential? OpenCredential(string id)
    {
        // Scans the full list and opens only the matching entry's password. If opening fails, the
        // exception reaches the caller.
        foreach (var (account, sealedValue) in _users.List())
        {
            if (account.Id != id) continue;
            return new SessionCredential
            {
                UserId = account.Id,
                Username = account.Username,
                Domain = account.Domain,
                Password = CredentialProtector.Open(_keys.Key(), sealedValue),
            };
        }
        return null;
    }

    /// <summary>
    /// Username and domain are trimmed, so " user " is stored as "user". The kind is kept as given.
    /// </summary>
    private static UserAccount Account(string id, string username, string domain, string kind) =>
        new() { Id = id, Username = username.Trim(), Domain = domain.Trim(), Kind = kind };
}
