/*
 * Drives the chat page: listing threads for the chosen account, showing one conversation, and
 * sending text or files to it. The open conversation is identified by ChatPeer.Text, which
 * FillChat sets and RebuildChat, sending and attaching read. RebuildChat filters and sorts the
 * account's threads into _chats, then refills the open conversation through FillChat, which also
 * marks it read. Sends go through the session's SendChatAsync, and errors show both inline and as
 * a toast.
 */
using System;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RenteMex.Session;
using RenteMex.Vault;
using Windows.Storage.Pickers;

namespace RenteMex.App;

public sealed partial class MainWindow
{
    private async void OnSendChat(object sender, RoutedEventArgs e)
    {
        var session = ChatSession;
        if (session is null || string.IsNullOrWhiteSpace(ChatText.Text)) return;
        // The typed peer takes priority; if it is blank, the selected thread's peer is used.
        var peer = ChatPeer.Text;
        if (string.IsNullOrWhiteSpace(peer))
        {
            if (ChatThreads.SelectedItem is SimpleRow row) peer = row.Id;
        }
        if (string.IsNullOrWhiteSpace(peer)) return;

        ChatError.Visibility = Visibility.Collapsed;
        try
        {
            await session.SendChatAsync(peer.Trim(), ChatText.Text.Trim());
            ChatText.Text = "";
            Refresh();
            // After the refresh, the thread is reselected by a case-insensitive peer match, since
            // the list may have been rebuilt.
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
        // Enter without Shift sends the message. Marking it handled stops the TextBox from
        // inserting the newline.
        if (e.Key == Windows.System.VirtualKey.Enter &&
            !InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            e.Handled = true;
            OnSendChat(sender, e);
        }
    }

    /// <summary>The account picked in the chat account box, else the active one.</summary>
    private MailSession? ChatSession => SessionFor(ChatAccountBox);

    // A thread is addressed by its peer's address, or by its id for groups and notes to self;
    // SendChatAsync and EnsureChatThread take either.
    private static string ChatPeerOf(ChatThread t) => t.IsGroup || string.IsNullOrEmpty(t.PeerAddress) ? t.Id : t.PeerAddress;

    private static string ChatTitle(ChatThread t) =>
        t.SelfNote ? "Notes to self" : !string.IsNullOrWhiteSpace(t.PeerName) ? t.PeerName : t.PeerAddress;

    private void RebuildChat()
    {
        PaintAccountBox(ChatAccountBox);
        // A non-empty query keeps threads whose title, address or preview contains it, ignoring
        // case. Threads are listed newest first, with the unread count and request state added to
        // the title.
        var rows = (ChatSession?.Store.ChatThreads ?? [])
            .Where(t => _chatQuery.Length == 0
                || $"{ChatTitle(t)} {t.PeerAddress} {t.LastPreview}".Contains(_chatQuery, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(t => t.UpdatedAt)
            .Select(t => new SimpleRow
            {
                Title = ChatTitle(t) + (t.Unread > 0 ? $"  ({t.Unread})" : "") + (t.Request ? "  · request" : ""),
                Subtitle = t.LastPreview,
                Id = ChatPeerOf(t),
                Key = ChatPeerOf(t),
                Tag = t,
            })
            .ToList();
        // Rows are matched by peer key and updated in place rather than replaced.
        SyncCollection(_chats, rows, (a, b) => a.Key == b.Key, (a, b) => { a.Title = b.Title; a.Subtitle = b.Subtitle; a.Tag = b.Tag; });
        ChatEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The open conversation stays selected and its messages current.
        var open = _chats.FirstOrDefault(r => r.Id.Equals(ChatPeer.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (open is null) return;
        ChatThreads.SelectedItem = open;
        FillChat(open.Id);
    }

    /// <summary>Opens a conversation: its messages, oldest first, and marks it read.</summary>
    private void FillChat(string peer)
    {
        var s = ChatSession;
        // The peer may be a thread id, a group id or an address, and the address is matched
        // ignoring case. With no match, the header shows the raw peer and the list is emptied.
        var thread = s?.Store.ChatThreads.FirstOrDefault(t =>
            t.Id == peer || t.GroupId == peer || t.PeerAddress.Equals(peer, StringComparison.OrdinalIgnoreCase));
        ChatPeer.Text = peer;
        ChatHeader.Text = thread is null ? peer : ChatTitle(thread);
        var rows = thread is null ? [] : s!.Store.ChatMessages
            .Where(m => m.ThreadId == thread.Id)
            .OrderBy(m => m.CreatedAt)
            .Select(m => new SimpleRow
            {
                Title = (m.Outgoing ? "You" : m.SenderName) + " · " + When(m.CreatedAt),
                Subtitle = string.Join("\n", new[] { m.Text }.Concat(m.Attachments.Select(a => "📎 " + a.Name)).Where(x => x.Length > 0)),
                Id = m.Id,
            })
            .ToList();
        SyncCollection(_chatMessages, rows, (a, b) => a.Id == b.Id, (a, b) => { a.Title = b.Title; a.Subtitle = b.Subtitle; });
        if (_chatMessages.Count > 0) ChatMessages.ScrollIntoView(_chatMessages[^1]);
        // Only threads with unread messages are marked read.
        if (thread is { Unread: > 0 }) s!.MarkChatRead(ChatPeerOf(thread));
    }

    /// <summary>Addresses from text separated by commas, semicolons, spaces or lines.</summary>
    private static IEnumerable<string> SplitAddresses(string text) =>
        (text ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

    private void OnChatAccountChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_paintingAccounts) return;
        // The open peer belongs to the previous account, so the conversation is cleared before
        // rebuilding.
        ChatPeer.Text = "";
        ChatHeader.Text = "";
        _chatMessages.Clear();
        RebuildChat();
    }

    private void OnChatThread(object sender, SelectionChangedEventArgs e)
    {
        if (ChatThreads.SelectedItem is SimpleRow row) FillChat(row.Id);
    }

    private async void OnNotesSelf(object sender, RoutedEventArgs e)
    {
        var s = ChatSession;
        if (s is null) { await NeedAccount(); return; }
        // Opening the notes-to-self thread sets it as the open peer, so RebuildChat selects and
        // fills it.
        ChatPeer.Text = ChatPeerOf(s.EnsureNotesToSelf());
        RebuildChat();
    }

    // Sends the picked files to the open conversation, with the typed text if any.
    private async void OnChatAttach(object sender, RoutedEventArgs e)
    {
        var s = ChatSession;
        if (s is null) { await NeedAccount(); return; }
        var peer = string.IsNullOrWhiteSpace(ChatPeer.Text) ? (ChatThreads.SelectedItem as SimpleRow)?.Id : ChatPeer.Text.Trim();
        if (string.IsNullOrWhiteSpace(peer)) return;
        var picker = new FileOpenPicker { FileTypeFilter = { "*" } };
        // A desktop WinUI picker must be tied to the window handle before it can open.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var files = await picker.PickMultipleFilesAsync();
        // A cancelled picker returns no files, so nothing is sent.
        if (files.Count == 0) return;
        ChatError.Visibility = Visibility.Collapsed;
        try
        {
            await s.SendChatAsync(peer, ChatText.Text.Trim(), files.Select(f => MailSession.AttachmentFromFile(f.Path)).ToList());
            ChatText.Text = "";
        }
        catch (Exception ex)
        {
            ChatError.Text = ex.Message;
            ChatError.Visibility = Visibility.Visible;
            ShowErrorToast(ex.Message);
        }
    }
}
