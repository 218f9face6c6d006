using System.Security.Cryptography;
using System.Text;
using RenteMex.Vault;

namespace RenteMex.Accounts;

/// <summary>
/// Hosted-cloud session tokens, DPAPI-protected (FileProtection off Windows) per account under
/// LocalAppData for the current user.
/// </summary>
public static class CredentialStore
{
    public static void SaveToken(string accountId, string token)
    {
        var path = PathFor(accountId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The account id is the entropy, so a blob copied into another account's folder fails to
        // decrypt. CurrentUser scope ties the blob to this Windows user; elsewhere FileProtection keeps it.
        var entropy = Encoding.UTF8.GetBytes("seltania-hosted-token:" + accountId);
        var cipher = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(Encoding.UTF8.GetBytes(token), entropy, DataProtectionScope.CurrentUser)
            : Platform.FileProtection.Protect(Encoding.UTF8.GetBytes(token), entropy);
        File.WriteAllBytes(path, cipher);
    }

    public static string? LoadToken(string accountId)
    {
        var path = PathFor(accountId);
        if (!File.Exists(path)) return null;
        try
        {
            // Any failure, including a different user, a different id or a corrupt file, returns
            // null, the same as having no token.
            var entropy = Encoding.UTF8.GetBytes("seltania-hosted-token:" + accountId);
            var plain = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser)
                : Platform.FileProtection.Unprotect(File.ReadAllBytes(path), entropy);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    public static void DeleteToken(string accountId)
    {
        var path = PathFor(accountId);
        if (File.Exists(path)) File.Delete(path);
    }

    private static string PathFor(string accountId)
    {
        // The account id is used directly as a folder name.
        return Path.Combine(VaultStore.RootPath, "accounts", accountId, "session.dpapi");
    }
}
