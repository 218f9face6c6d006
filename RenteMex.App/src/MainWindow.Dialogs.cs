/*
 * Dialog-driven handlers for starting a direct chat, creating a group, recalling the latest sent
 * message of the selected thread, adding a label and showing a phone-link QR code. Each handler
 * returns early when there is no session, and most of them call NeedAccount first. The handlers
 * build their ContentDialog in code and attach it to the window's XamlRoot. After a change,
 * Refresh rebuilds the lists, and the chat handlers then find the new row in _chats by key to
 * select it. Failures are caught and shown in ChatError, a follow-up dialog or QrStatus, not
 * rethrown.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RenteMex.Crypto;
using RenteMex.Session;
using RenteMex.Vault;
using Windows.UI.Core;

namespace RenteMex.App;

public sealed partial class MainWindow : Window
{
    private async void OnChatNew(object sender, RoutedEventArgs e)
    {
        var session = ChatSession;
        if (session is null) { await NeedAccount(); return; }
        // Only contacts for which AnyMailAddress returns something non-empty are offered. They are
        // sorted by name, or by address when the name is blank, and shown as "Name  <address>".
        var contacts = session.Store.Contacts
            .Where(c => SeltaniaCrypto.AnyMailAddress(c.Address).Length > 0)
            .OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name)
            .Select(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name + "  <" + c.Address + ">")
            .ToList();
        var combo = new ComboBox { Header = "Chat with", IsEditable = true, HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = contacts };
        var dlg = new ContentDialog { Title = "New chat as " + session.Address, Content = combo, PrimaryButtonText = "Open", CloseButtonText = "Cancel", XamlRoot = Content.XamlRoot };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // The combo is editable, so a typed entry leaves SelectedItem null and Text is used
        // instead. A picked entry passes its whole display string, name and brackets included, to
        // AnyMailAddress. An empty result rejects the input.
        var raw = combo.SelectedItem as string ?? combo.Text ?? "";
        var addr = SeltaniaCrypto.AnyMailAddress(raw);
        if (string.IsNullOrEmpty(addr)) { ChatError.Text = "Enter a SELTANIA address."; ChatError.Visibility = Visibility.Visible; return; }
        session.EnsureChatThread(addr);
        ChatPeer.Text = addr;
        // Refresh rebuilds _chats, so the lookup below must come after it. A direct thread's key
        // is the peer address.
        Refresh();
        var first = _chats.FirstOrDefault(r => r.Key == addr);
        if (first is not null) ChatThreads.SelectedItem = first;
        // The messages are filled directly, whether or not a matching row was found to select.
        FillChat(addr);
    }

    private async void OnChatNewGroup(object sender, RoutedEventArgs e)
    {
        var session = ChatSession;
        if (session is null) { await NeedAccount(); return; }
        var nameBox = new TextBox { Header = "Group name", PlaceholderText = "Team" };
        var membersBox = new TextBox { Header = "Members (comma-separated SELTANIA addresses)", AcceptsReturn = true, Height = 80 };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(nameBox); panel.Children.Add(membersBox);
        var dlg = new ContentDialog { Title = "New group as " + session.Address, Content = panel, PrimaryButtonText = "Create", CloseButtonText = "Cancel", XamlRoot = Content.XamlRoot };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            // SplitAddresses turns the comma-separated text into the member list. The returned
            // thread's Id is the key used to find its row after Refresh.
            var thread = await session.CreateGroupAsync(nameBox.Text, SplitAddresses(membersBox.Text));
            Refresh();
            var first = _chats.FirstOrDefault(r => r.Key == thread.Id);
            if (first is not null) ChatThreads.SelectedItem = first;
        }
        catch (Exception ex) { ChatError.Text = ex.Message; ChatError.Visibility = Visibility.Visible; ShowErrorToast(ex.Message); }
    }

    private async void OnRecall(object sender, RoutedEventArgs e)
    {
        if (Session is null || _selected is null) return;
        // Only the newest message of the selected conversation is considered. Incoming messages
        // are refused with an explanatory dialog.
        var latest = _selected.Latest;
        if (!latest.Outgoing)
        {
            await new ContentDialog { Title = "Recall", Content = "Only sent RenteMex can be recalled.", CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
            return;
        }
        // A failure is stored here and reported in one dialog after the try block, so the status
        // text and Refresh are skipped when the recall throws.
        Exception? error = null;
        try
        {
            await Session.RecallAsync(latest.Id);
            StatusFooter.Text = "Recall sent to SELTANIA recipients.";
            Refresh();
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (error is not null)
            await new ContentDialog { Title = "Recall", Content = error.Message, CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
    }

    private async void OnNewFolder(object sender, RoutedEventArgs e)
    {
        if (Session is null) { await NeedAccount(); return; }
        var box = new TextBox { PlaceholderText = "Label name" };
        var dlg = new ContentDialog { Title = "New label", Content = box, PrimaryButtonText = "Create", CloseButtonText = "Cancel", XamlRoot = Content.XamlRoot };
        // A blank name is treated the same as Cancel. Otherwise the name is trimmed before the
        // folder is created.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(box.Text)) return;
        Exception? error = null;
        try
        {
            Session.CreateFolder(box.Text.Trim());
            StatusFooter.Text = "Label created. It will show on web and phones after sync.";
            Refresh();
        }
        catch (Exception ex)
        {
            error = ex;
        }
        if (error is not null)
            await new ContentDialog { Title = "Label", Content = error.Message, CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
    }

    private async void OnQrMobile(object sender, RoutedEventArgs e)
    {
        if (Session is null) { await NeedAccount(); return; }
        var link = Session.DeviceLinkUrl();
        try
        {
            // The link is rendered as a PNG stream at scale 6 and loaded into a BitmapImage for
            // display.
            var png = await QrPng.RenderAsync(link, 6);
            var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            await bmp.SetSourceAsync(png);
            QrImage.Source = bmp;
            QrImage.Visibility = Visibility.Visible;
            QrStatus.Text = "Scan this with the SELTANIA phone app. Recovery words are never shown here.";
        }
        catch (Exception ex)
        {
            // The image is hidden on failure so that a QR code from an earlier attempt is not left
            // on screen.
            QrImage.Visibility = Visibility.Collapsed;
            QrStatus.Text = ex.Message;
        }
        // The link is copied to the clipboard even when rendering fails, so it can still be pasted
        // by hand.
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(link);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
    }
}
