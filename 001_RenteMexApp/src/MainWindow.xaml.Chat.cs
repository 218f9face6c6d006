using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RenteMex.Vault;

namespace RenteMex.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Chat text and peer are read after the session check; a message is sent only when both the
    /// text and a peer are non-blank.
    /// </summary>
    private async void OnSendChat(object sender, RoutedEventArgs e)
    {
        var session = ChatSession;
        if (session is null || string.IsNullOrWhiteSpace(ChatText.Text)) return;
        var peer = ChatPeer.Text;
        if (string.IsNullOrWhiteSpace(peer))
        {
            // A blank peer box falls back to the selected thread's Id, so replying to an open
            // thread needs no typed address.
            if (ChatThreads.SelectedItem is SimpleRow row) peer = row.Id;
        }
        if (string.IsNullOrWhiteSpace(peer)) return;

        ChatError.Visibility = Visibility.Collapsed;
        try
        {
            await session.SendChatAsync(peer.Trim(), ChatText.Text.Trim());
            ChatText.Text = "";
            // Refresh rebuilds the chat list, so the thread is looked up again by its trimmed
            // peer, ignoring case, to keep it selected.
            Refresh();
            var row = _chats.FirstOrDefault(r => r.Id.Equals(peer.Trim(), StringComparison.OrdinalIgnoreCase));
            if (row is not null) ChatThreads.SelectedItem = row;
        }
        catch (Exception ex)
        {
            ChatError.Text = ex.Message;
            ChatError.Visibility = Visibility.Visible;
            ShowErrorToast(ex.Message);
        }
    }

    // Enter sends; shift-enter makes a newline.
    private void OnChatKey(object sender, KeyRoutedEventArgs e)
    {
        // Enter with Shift held falls through to the text box so it can insert a newline.
        if (e.Key == Windows.System.VirtualKey.Enter &&
            !InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            // Handled stops the Enter from also reaching the text box as a newline.
            e.Handled = true;
            OnSendChat(sender, e);
        }
    }
}
