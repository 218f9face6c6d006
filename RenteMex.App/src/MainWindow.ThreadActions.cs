/*
 * Adds snooze and unsubscribe actions for the selected conversation in the main window, and both
 * return early without a session or selection. Snooze asks for a delay in a dialog, hands the
 * thread id and delay to the session, then clears the selection and refreshes. Unsubscribe takes a
 * link from the last incoming message, opens a prefilled compose window for mail links and hands
 * any other link to the system launcher.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using RenteMex.Session;
using RenteMex.Vault;
using QRCoder;
using WinRT.Interop;

namespace RenteMex.App;

public sealed partial class MainWindow : Window
{
    private async void Snooze_Click(object sender, RoutedEventArgs e)
    {
        if (Session == null || _selected == null) return;
        var combo = new ComboBox
        {
            ItemsSource = new[] { "Later today (3 hours)", "Tomorrow morning", "Next week" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var dlg = new ContentDialog { Title = "Snooze", Content = combo, PrimaryButtonText = "Snooze", CloseButtonText = "Cancel", XamlRoot = Content.XamlRoot };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // Index 0 and any unmatched index fall to three hours; index 2 gives seven days; index 1
        // is the gap until the next morning.
        TimeSpan span = combo.SelectedIndex switch
        {
            1 => NextMorning() - DateTimeOffset.Now,
            2 => TimeSpan.FromDays(7),
            _ => TimeSpan.FromHours(3),
        };
        Session.SnoozeThread(_selected.ThreadId, span);
        // Clears both selection fields before Refresh so the snoozed thread is no longer held as
        // selected.
        _selected = null; _selectedThreadId = ""; Refresh();
    }

    // ---- Unsubscribe -------------------------------------------------------

    private async void Unsubscribe_Click(object sender, RoutedEventArgs e)
    {
        if (Session == null || _selected == null) return;
        // Null when the thread has no message that was not sent by the user.
        var incoming = _selected.Messages.LastOrDefault(m => !m.Outgoing);
        var url = incoming?.ListUnsubscribe ?? "";
        if (string.IsNullOrEmpty(url) && incoming is not null)
        {
            // Falls back to scanning the body when the message has no list-unsubscribe value.
            url = MailSession.ExtractUnsubscribe(new JsonObject { ["html"] = incoming.Html, ["text"] = incoming.Text });
        }
        if (string.IsNullOrEmpty(url))
        {
            await new ContentDialog { Title = "Unsubscribe", Content = "No unsubscribe link on this conversation.", CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
            return;
        }
        // A mail link opens a new message instead of the browser, with the link's subject and body
        // (lists match on them, e.g. subject=unsubscribe-<token>).
        if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // For mailto:<addr>?subject=stop, parts[0] is the address and parts[1] is
            // "subject=stop".
            var parts = url["mailto:".Length..].Split('?', 2);
            // Yields "" when there is no query or no pair with that key; the first match wins,
            // ignoring case.
            string Field(string name) => Uri.UnescapeDataString(parts.Length < 2 ? "" : parts[1].Split('&').Select(p => p.Split('=', 2))
                .FirstOrDefault(p => p.Length == 2 && p[0].Equals(name, StringComparison.OrdinalIgnoreCase))?[1] ?? "");
            new ComposeWindow(Session, "new", null, new MailDraft { To = Uri.UnescapeDataString(parts[0]), Subject = Field("subject"), Html = HtmlText.AsHtml(Field("body")) }).Activate();
            return;
        }
        bool failed = false;
        // A malformed link makes new Uri throw, which is caught like a launch failure and leads to
        // showing the raw link.
        try { await Windows.System.Launcher.LaunchUriAsync(new Uri(url)); }
        catch { failed = true; }
        if (failed)
        {
            await new ContentDialog { Title = "Unsubscribe", Content = url, CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
        }
    }
}
