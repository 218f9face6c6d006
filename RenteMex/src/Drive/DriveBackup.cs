/*
 * Copies an account's vault backup into a per-account backups folder under the vault root and
 * writes a small JSON manifest beside it. Returns the path of the backup file.
 */
using System.Text.Json;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Drive;

/// <summary>
/// Backup export: writes the vault backup and a JSON manifest tagged with the
/// <c>mail-suite</c> namespace into the account's backup folder.
/// </summary>
public static class DriveBackup
{
    public static string BackupDirectory(string accountId)
        => Path.Combine(VaultStore.RootPath, "accounts", accountId, "backups");

    public static string Export(MailSession session)
    {
        var dir = BackupDirectory(session.AccountId);
        Directory.CreateDirectory(dir);
        // The UTC timestamp keeps backups distinct. For example, two exports in different seconds
        // never share a file name.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var path = Path.Combine(dir, $"rentemex-suite-{Safe(session.Address)}-{stamp}.vault.bin");
        session.Store.ExportBackup(path);
        // The manifest name carries no timestamp, so each export replaces the previous manifest
        // for that address. Any character that is not a letter or digit becomes a dash; for
        // example, "x.y" turns into "x-y".
        File.WriteAllText(Path.Combine(dir, $"rentemex-suite-{Safe(session.Address)}-manifest.json"),
            $"{{\"accountId\":{JsonSerializer.Serialize(session.AccountId)},\"address\":{JsonSerializer.Serialize(session.Address)},\"exportedAt\":\"{DateTime.UtcNow:O}\",\"namespace\":\"mail-suite\"}}");
        return path;
    }

    private static string Safe(string address)
        => new(address.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
}
