/*
 * Stores VNC passwords sealed with a random 32-byte key, and keeps that key, wrapped by
 * CredentialProtector, in the credential_key setting of the same database. Key reads or creates
 * the key on first use and caches it in _key, so Add and Open use one key per instance. Open walks
 * the whole list and unseals only the entry whose id matches.
 */
using System.Security.Cryptography;
using RdpMAN.Database;

namespace RdpMAN.Services;

// VNC oturum şifreleri. Şifreler kendi anahtarıyla mühürlenir; anahtar
// credential_key ayarında korunmuş olarak saklanır.
public sealed class VncPasswordStore
{
    private const string KeyName = "credential_key";

    private readonly VncPasswordRepository _passwords;
    private readonly SettingsRepository _settings;
    private byte[]? _key;

    public VncPasswordStore(AppDatabase database)
    {
        _passwords = new VncPasswordRepository(database);
        _settings = new SettingsRepository(database);
    }

    public IReadOnlyList<(string Id, string Name)> List() =>
        _passwords.List().Select(item => (item.Id, item.Name)).ToList();

    public void Add(string name, string password)
    {
        var sealedValue = CredentialProtector.Seal(Key(), password);
        // Each entry gets a new 32-hex-digit id. The name is trimmed, but the password is sealed
        // exactly as given.
        _passwords.Insert(Guid.NewGuid().ToString("N"), name.Trim(), sealedValue);
    }

    // Kayıt bulunamazsa null döner.
    public string? Open(string id)
    {
        // A null or empty id returns null without reading entries or loading the key.
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        foreach (var (entryId, _, blob) in _passwords.List())
        {
            if (entryId == id)
            {
                return CredentialProtector.Open(Key(), blob);
            }
        }
        return null;
    }

    // Anahtar bir kez alınır; yoksa üretilip credential_key ayarına yazılır.
    internal byte[] Key()
    {
        if (_key is not null)
        {
            return _key;
        }
        var wrapped = _settings.GetValue(KeyName);
        if (wrapped is null)
        {
            // The new key is saved before it is cached, so later instances unwrap this same key
            // from credential_key.
            var fresh = RandomNumberGenerator.GetBytes(32);
            _settings.SetValue(KeyName, CredentialProtector.ProtectKey(fresh));
            _key = fresh;
            return _key;
        }
        _key = CredentialProtector.UnprotectKey(wrapped);
        return _key;
    }
}
