using System.Text.Json;
using System.Text.Json.Serialization;
using RenteMex.Vault;

namespace RenteMex.Accounts;

/// <summary>
/// Keeps the mail account list as camelCase JSON in registry.json under the vault root. Every
/// change rewrites the whole file immediately.
/// </summary>
public sealed class AccountRegistry
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public List<AccountRecord> Accounts { get; private set; } = new();

    public static string RegistryPath => Path.Combine(VaultStore.RootPath, "registry.json");

    public static AccountRegistry Load()
    {
        var registry = new AccountRegistry();
        Directory.CreateDirectory(VaultStore.RootPath);
        // With no file, the result is an empty registry, and nothing is written until Save.
        if (!File.Exists(RegistryPath)) return registry;
        try
        {
            registry.Accounts = JsonSerializer.Deserialize<List<AccountRecord>>(File.ReadAllText(RegistryPath), Json) ?? new List<AccountRecord>();
        }
        catch
        {
            // An unreadable file is kept as registry.json.bad, so the next save does not erase it.
            File.Copy(RegistryPath, RegistryPath + ".bad", true);
            registry.Accounts = new List<AccountRecord>();
        }
        return registry;
    }

    public void Save()
    {
        Directory.CreateDirectory(VaultStore.RootPath);
        // A temp file moved into place, so a crash never leaves half a registry.
        File.WriteAllText(RegistryPath + ".tmp", JsonSerializer.Serialize(Accounts, Json));
        File.Move(RegistryPath + ".tmp", RegistryPath, true);
    }

    public AccountRecord Upsert(AccountRecord record)
    {
        // AccountId is the key. A replaced record keeps its position in the list.
        var index = Accounts.FindIndex(a => a.AccountId == record.AccountId);
        if (index >= 0) Accounts[index] = record;
        else Accounts.Add(record);
        Save();
        return record;
    }

    public void Remove(string accountId)
    {
        Accounts.RemoveAll(a => a.AccountId == accountId);
        Save();
    }

    public AccountRecord? Find(string accountId) => Accounts.FirstOrDefault(a => a.AccountId == accountId);

    /// <summary>
    /// The address match is case-insensitive, and with duplicates the first match wins.
    /// </summary>
    public AccountRecord? FindByAddress(string address) =>
        Accounts.FirstOrDefault(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
}
