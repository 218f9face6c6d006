using Microsoft.UI.Xaml;
using QRCoder;
using RenteMex.Drive;
using RenteMex.Session;
using RenteMex.Vault;
using Windows.Storage.Streams;

namespace RenteMex.App;

// Settings actions. Each library call saves, syncs the profile and raises Changed, which rebuilds
// the Settings lists.
public sealed partial class MainWindow
{
    private async void OnAddRule(object sender, RoutedEventArgs e)
    {
        var s = Session;
        if (s is null) { await NeedAccount(); return; }
        string from = RuleFrom.Text.Trim(), to = RuleMove.Text.Trim();
        if (from.Length == 0 || to.Length == 0) return;
        // Rules move to trash, archive or a label, which is typed by name and stored by id.
        var label = s.Store.Folders.FirstOrDefault(f => f.Name.Equals(to, StringComparison.OrdinalIgnoreCase));
        var target = label is not null ? "custom:" + label.Id : to.ToLowerInvariant();
        if (target is not ("trash" or "archive") && label is null) { ShowErrorToast($"No label named “{to}”."); return; }
        s.AddRule(new MailRule { FromContains = from, MoveTo = target });
        RuleFrom.Text = RuleMove.Text = "";
    }

    private async void OnBlock(object sender, RoutedEventArgs e)
    {
        if (Session is null) { await NeedAccount(); return; }
        Session.BlockSender(BlockAddress.Text);
        BlockAddress.Text = "";
    }

    // Unblocks the sender picked in the list, else the one typed.
    private void OnUnblock(object sender, RoutedEventArgs e) =>
        Session?.UnblockSender(BlockedList.SelectedItem as string ?? BlockAddress.Text.Trim());

    private void OnAutoTrash(object sender, RoutedEventArgs e) => Session?.SetAutoPurgeTrash(AutoTrash.IsChecked == true ? 30 : 0);

    // AliasList is filled from Store.Aliases in order.
    private MailAlias? SelectedAlias(MailSession s) =>
        AliasList.SelectedIndex >= 0 && AliasList.SelectedIndex < s.Store.Aliases.Count ? s.Store.Aliases[AliasList.SelectedIndex] : null;

    // Sets the display name of the picked alias, else of the account's own address.
    private async void OnAliasName(object sender, RoutedEventArgs e)
    {
        var s = Session;
        if (s is null) { await NeedAccount(); return; }
        try { await s.SetAliasDisplayNameAsync(SelectedAlias(s)?.Address ?? s.Address, AliasName.Text.Trim()); }
        catch (Exception ex) { ShowErrorToast(ex.Message); }
    }

    private async void OnClaimAlias(object sender, RoutedEventArgs e)
    {
        var s = Session;
        if (s is null) { await NeedAccount(); return; }
        if (string.IsNullOrWhiteSpace(AliasLocal.Text)) return;
        try { await s.ClaimAliasAsync(AliasLocal.Text); AliasLocal.Text = ""; }
        catch (Exception ex) { ShowErrorToast(ex.Message); }
    }

    // Releases the picked alias, else the one typed (local part or address).
    private async void OnReleaseAlias(object sender, RoutedEventArgs e)
    {
        var s = Session;
        if (s is null) return;
        var typed = AliasLocal.Text.Trim();
        var alias = SelectedAlias(s) ?? s.Store.Aliases.FirstOrDefault(a =>
            a.LocalPart.Equals(typed, StringComparison.OrdinalIgnoreCase) || a.Address.Equals(typed, StringComparison.OrdinalIgnoreCase));
        if (alias is null || !await Confirm("Release alias", $"Release {alias.Address}? Mail to it stops arriving.", "Release")) return;
        try { await s.ReleaseAliasAsync(alias.Address); }
        catch (Exception ex) { ShowErrorToast(ex.Message); }
    }

    private async void OnExportBackup(object sender, RoutedEventArgs e)
    {
        var s = Session;
        if (s is null) { await NeedAccount(); return; }
        try { BackupStatus.Text = "Backup saved to " + DriveBackup.Export(s); }
        catch (Exception ex) { BackupStatus.Text = ex.Message; }
        StatusFooter.Text = BackupStatus.Text;
    }

    // Backups are written to the account's backup folder; connecting a drive means syncing that
    // folder, so it is opened for the drive's own app.
    private async void OnConnectDrive(object sender, RoutedEventArgs e)
    {
        var s = Session;
        if (s is null) { await NeedAccount(); return; }
        var dir = DriveBackup.BackupDirectory(s.AccountId);
        Directory.CreateDirectory(dir);
        BackupStatus.Text = $"Backups are saved in {dir}. Add this folder to your drive's sync to keep copies there.";
        await Windows.System.Launcher.LaunchFolderPathAsync(dir);
    }
}

/// <summary>QR codes as PNG streams for an Image, rendered by QRCoder.</summary>
internal static class QrPng
{
    public static Task<IRandomAccessStream> RenderAsync(string text, int pixelsPerModule) =>
        Task.Run<IRandomAccessStream>(() =>
            new MemoryStream(PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.Q, pixelsPerModule)).AsRandomAccessStream());
}
