/*
 * Runs the main window's mail workspace. The reading pane renders the open conversation as one
 * HTML page in ReaderWeb, with a text fallback. The docked composer fills from a reply, forward or
 * draft and sends or saves through the session. Search routes its text to whichever space is
 * showing, and the thread commands act on checked or selected rows, then reset the selection
 * through AfterMove. Most commands read Session and return when it is null. SyncCollection is the
 * shared way the lists are updated, keeping row instances whose shown text is unchanged.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RenteMex.Session;
using RenteMex.Vault;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace RenteMex.App;

// The mail workspace: reading pane, docked composer, search and the thread commands.
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set once navigation setup fails; from then on the reader stays on the text fallback and
    /// WebView2 is not tried again.
    /// </summary>
    private bool _webFailed;
    /// <summary>
    /// The body last sent to ReaderWeb; a rebuild with the same HTML skips navigation, so the page
    /// is not reloaded.
    /// </summary>
    private string _readerHtml = "";

    // ────────── Reading pane ──────────

    private void RebuildReading()
    {
        // A draft opens in the docked composer; rebuilding again leaves what is being typed alone.
        if (_selectedDraft is { } draft && (ComposeHost.Visibility != Visibility.Visible || _dockDraftId != draft.Id))
        {
            // OpenDock first saves a dock that holds text as its own draft, then loads this one.
            OpenDock("draft", null, draft);
        }
        var c = _selected;
        if (c is null || Session is null)
        {
            // With nothing open, or no account, every header field and card is cleared and the
            // reader is shown empty. The first time this happens, "" equals _readerHtml, so no
            // navigation takes place.
            ReadAvatar.Text = ReadSubject.Text = ReadMeta.Text = ReadLabels.Text = "";
            SyncCollection(_cards, [], (a, b) => a.Id == b.Id, (a, b) => { });
            ShowReader("", "");
            return;
        }
        var latest = c.Latest;
        ReadAvatar.Text = InitialsOf(c.FromLine);
        ReadSubject.Text = string.IsNullOrWhiteSpace(c.Subject) ? "(no subject)" : c.Subject;
        ReadMeta.Text = $"{c.FromLine} · to {string.Join(", ", latest.To)} · {When(latest.CreatedAt)}" + (c.Count > 1 ? $" · {c.Count} messages" : "");
        // Custom folder ids on any message of the thread become label names; Flagged leads the
        // list, and Muted ends it when any message is muted.
        var labelIds = c.Messages.SelectMany(m => m.CustomFolderIds).ToHashSet(StringComparer.Ordinal);
        var labels = Session.Store.Folders.Where(f => labelIds.Contains(f.Id)).Select(f => f.Name).ToList();
        if (c.Starred) labels.Insert(0, "Flagged");
        if (c.Messages.Any(m => m.Muted)) labels.Add("Muted");
        ReadLabels.Text = string.Join("  ·  ", labels);
        var cards = c.Messages.Select(m => new MessageCard
        {
            Id = m.Id,
            From = string.IsNullOrWhiteSpace(m.FromName) ? m.FromAddress : $"{m.FromName} <{m.FromAddress}>",
            When = When(m.CreatedAt),
            Body = HtmlText.FullText(m) + (m.Attachments.Count > 0 ? "\n\nAttached: " + string.Join(", ", m.Attachments.Select(a => a.Name)) : "")
        }).ToList();
        // Cards are matched by message id, so unchanged messages keep their list items.
        SyncCollection(_cards, cards, (a, b) => a.Id == b.Id, (a, b) => { a.From = b.From; a.When = b.When; a.Body = b.Body; });
        // One page for the whole conversation, oldest first, each message under its own header.
        var html = string.Concat(c.Messages.Zip(cards, (m, card) =>
            $"<section><p style=\"color:#5a625f\"><b>{WebUtility.HtmlEncode(card.From)}</b> · {WebUtility.HtmlEncode(card.When)}</p>{HtmlText.DisplayHtml(m)}</section><hr>"));
        // The HTML page and the plain fallback are built from the same cards, so both show the
        // messages in the same order; the fallback joins the cards with a rule.
        ShowReader(html, string.Join("\n\n────────\n\n", cards));
    }

    // HTML goes to ReaderWeb; where the WebView2 runtime is missing, the text fallback shows instead.
    private async void ShowReader(string html, string text)
    {
        // The fallback text is refreshed even while the web view works, so it is ready if
        // navigation fails later.
        ReadFallbackMeta.Text = ReadMeta.Text;
        ReadBody.Text = text;
        if (!_webFailed && html != _readerHtml)
        {
            _readerHtml = html;
            try
            {
                // Any exception from setting up or navigating the web view lands in the catch,
                // which switches to the fallback for the rest of the window's life.
                await ReaderWeb.EnsureCoreWebView2Async();
                // Mail is shown, never run.
                ReaderWeb.CoreWebView2.Settings.IsScriptEnabled = false;
                // The conversation's sections are wrapped in a UTF-8 page with a fixed font and
                // margin.
                ReaderWeb.NavigateToString("<!doctype html><html><head><meta charset=\"utf-8\"></head>"
                    + "<body style=\"font-family:'Segoe UI',sans-serif;font-size:14px;margin:16px\">" + html + "</body></html>");
            }
            catch
            {
                _webFailed = true;
            }
        }
        ReaderWeb.Visibility = _webFailed ? Visibility.Collapsed : Visibility.Visible;
        ReaderFallback.Visibility = _webFailed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnToggleReading(object sender, RoutedEventArgs e)
    {
        // Unchecked collapses the reading column to zero width, and checked gives it the remaining
        // star space; the choice is then saved through PersistPrefs.
        var on = ReadingToggle.IsChecked == true;
        ReadingColumn.Width = on ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        PersistPrefs();
    }

    // ────────── Docked composer ──────────

    private async void OnCompose(object sender, RoutedEventArgs e)
    {
        // Without an account, the user is offered the add-account dialog instead.
        if (Session is null) { await NeedAccount(); return; }
        OpenDock("new", null);
    }

    private void OnReply(object sender, RoutedEventArgs e) => ReplyTo("reply");
    private void OnReplyAll(object sender, RoutedEventArgs e) => ReplyTo("replyall");
    private void OnForward(object sender, RoutedEventArgs e) => ReplyTo("forward");

    private void ReplyTo(string mode)
    {
        if (Session is null || _selected is null) return;
        // Replies answer the newest message someone else sent; a forward carries the newest one.
        var source = mode == "forward" ? _selected.Latest : _selected.Messages.LastOrDefault(m => !m.Outgoing) ?? _selected.Latest;
        // When every message is outgoing, a reply falls back to the latest message.
        OpenDock(mode, source);
    }

    private void OpenDock(string mode, MailMessage? source, MailDraft? draft = null)
    {
        // What is being written in the dock is kept as a draft before the dock is filled again.
        DockBody.Document.GetText(TextGetOptions.None, out var typed);
        // The dock is saved only when it is visible and To, Cc, Subject or the body holds text.
        // OnDockDraft reads the fields through DockDraft before they are reset below, and its
        // CloseDock runs before _selectedDraft is set again.
        if (ComposeHost.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(DockTo.Text + DockCc.Text + DockSubject.Text + typed)) OnDockDraft(this, new RoutedEventArgs());
        _dockMode = mode;
        // The thread key comes from the message being answered, else from the draft's thread, else
        // it is empty for a new message.
        _dockThreadId = source?.ThreadKey ?? draft?.ThreadId ?? "";
        _dockDraftId = draft?.Id ?? "";
        _selectedDraft = draft;
        // _pendingHtml holds the quoted original outside the rich box; DockHtml appends it when
        // the message is sent or saved.
        _pendingHtml = "";
        DockTo.Text = draft?.To ?? "";
        DockCc.Text = draft?.Cc ?? "";
        DockSubject.Text = draft?.Subject ?? "";
        // A draft's stored HTML goes through HtmlText.Strip before it enters the text box.
        DockBody.Document.SetText(TextSetOptions.None, draft is null ? "" : HtmlText.Strip(draft.Html));
        if (source is not null)
        {
            // The original stays HTML and is appended under what is typed here.
            var quoted = $"<p>On {WebUtility.HtmlEncode(When(source.CreatedAt))}, {WebUtility.HtmlEncode(source.FromAddress)} wrote:</p><blockquote>{HtmlText.DisplayHtml(source)}</blockquote>";
            if (mode == "forward")
            {
                // The prefix is added only once, checked case-insensitively: "fwd: Plans" stays as
                // it is, and "Plans" becomes "Fwd: Plans".
                DockSubject.Text = source.Subject.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase) ? source.Subject : "Fwd: " + source.Subject;
                _pendingHtml = "<p>---------- Forwarded message ----------</p>" + quoted;
            }
            else
            {
                DockTo.Text = source.FromAddress;
                // Reply all puts the original sender in To and every other To and Cc address in
                // Cc, leaving out this account's own address (compared case-insensitively).
                if (mode == "replyall") DockCc.Text = string.Join(", ", source.To.Concat(source.Cc).Where(a => !a.Equals(Session!.Address, StringComparison.OrdinalIgnoreCase)));
                DockSubject.Text = source.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? source.Subject : "Re: " + source.Subject;
                _pendingHtml = quoted;
            }
        }
        ComposeTitle.Text = mode switch { "reply" => "Reply", "replyall" => "Reply all", "forward" => "Forward", "draft" => "Draft", _ => "New message" };
        DockStatus.Text = _pendingHtml.Length > 0 ? "The original message is quoted below your text." : "";
        ComposeHost.Visibility = Visibility.Visible;
        (mode is "reply" or "replyall" ? (Control)DockBody : DockTo).Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The typed content is converted from RTF to HTML and the quoted original is appended after
    /// it; a reply thus becomes the typed paragraphs followed by the "wrote:" blockquote.
    /// </summary>
    private string DockHtml() => RichHtml.From(DockBody) + _pendingHtml;

    // The draft the dock continues, as saved: its Bcc, From and files, which the dock does not show.
    private MailDraft? DockSaved() => Session?.Store.Drafts.FirstOrDefault(d => d.Id == _dockDraftId);

    // A forward sends the original's files along; a continued draft keeps its own.
    private List<MailAttachment> DockAttachments() =>
        _dockMode == "forward" ? Session?.Conversation(_dockThreadId)?.Latest.Attachments.ToList() ?? [] : DockSaved()?.Attachments.ToList() ?? [];

    /// <summary>
    /// From and Bcc come from the saved draft when it has them; otherwise From is the account's
    /// address and Bcc is empty. Everything else is read from the dock.
    /// </summary>
    private MailDraft DockDraft() => new()
    {
        Id = _dockDraftId, ThreadId = _dockThreadId, From = DockSaved()?.From is { Length: > 0 } savedFrom ? savedFrom : Session!.Address, Bcc = DockSaved()?.Bcc ?? "",
        To = DockTo.Text, Cc = DockCc.Text, Subject = DockSubject.Text, Html = DockHtml(), Attachments = DockAttachments()
    };

    private void OnDockSend(object sender, RoutedEventArgs e)
    {
        if (Session is null) return;
        try
        {
            // Building the draft or queueing it can throw; the message then shows in DockStatus
            // and the dock stays open with its content.
            var d = DockDraft();
            Session.QueueSend(d.From, ComposeWindow.Split(d.To), ComposeWindow.Split(d.Cc), ComposeWindow.Split(d.Bcc),
                d.Subject, d.Html, d.ThreadId, d.Id, 0, d.Attachments);
            CloseDock();
        }
        catch (Exception ex)
        {
            DockStatus.Text = ex.Message;
        }
    }

    private void OnDockDraft(object sender, RoutedEventArgs e)
    {
        if (Session is null) return;
        // The draft is saved before CloseDock clears the ids that DockDraft reads.
        Session.SaveDraft(DockDraft());
        StatusFooter.Text = "Draft saved.";
        CloseDock();
    }

    private void OnDockCancel(object sender, RoutedEventArgs e) => CloseDock();

    private void OnPopOutCompose(object sender, RoutedEventArgs e)
    {
        if (Session is null) return;
        // The draft is built before CloseDock clears the dock's thread and draft ids, so the
        // pop-out window continues the same draft.
        new ComposeWindow(Session, "draft", null, DockDraft()).Activate();
        CloseDock();
    }

    private void CloseDock()
    {
        ComposeHost.Visibility = Visibility.Collapsed;
        _dockMode = "new";
        // Resetting the mode, the ids and the quoted HTML keeps the next DockDraft from carrying
        // this message's thread or original.
        _dockThreadId = _dockDraftId = _pendingHtml = "";
        // Otherwise the next rebuild would open the selected draft again.
        _selectedDraft = null;
    }

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        // Acts only while the session reports a send that can still be undone.
        if (Session?.CanUndoSend != true) return;
        Session.UndoSend();
        StatusFooter.Text = "Send cancelled. The message is back in Drafts.";
    }

    // ────────── Search ──────────

    private void OnSearchSubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args) => ApplySearch(args.QueryText);

    private void OnSearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typed input searches; text set in code does not trigger a search.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) ApplySearch(sender.Text);
    }

    // The box searches the space that is showing; mail goes through the session's own search
    // (from:, to:, subject:, has:attachment or free text).
    private void ApplySearch(string text)
    {
        // Contacts, messages and calendar keep the text for their own filter. Any other space,
        // mail included, sets the session's search and closes the open conversation.
        switch (_hub.ActiveSpace)
        {
            case "contacts": _contactQuery = text; break;
            case "messages": _chatQuery = text; break;
            case "calendar": _calendarQuery = text; break;
            default:
                if (Session is null) return;
                Session.Search = text;
                _selected = null; _selectedThreadId = "";
                break;
        }
        RequestRefresh();
    }

    // ────────── Thread commands ──────────

    /// <summary>The checked or selected conversations, else the open one.</summary>
    private List<string> TargetThreadIds()
    {
        // Draft rows are left out, and duplicate thread ids collapse to one. With nothing checked
        // or selected, the open conversation is the target.
        var ids = SelectedRows().Where(r => r.Draft is null).Select(r => r.ThreadId).Distinct().ToList();
        if (ids.Count == 0 && _selected is not null) ids.Add(_selected.ThreadId);
        return ids;
    }

    /// <summary>
    /// A row counts when its thread id is checked or the list has it selected, and header rows
    /// never count. The result is copied to a list, so callers can act while the collection
    /// changes.
    /// </summary>
    private IEnumerable<ConversationItem> SelectedRows() =>
        _threads.Where(r => !r.IsHeader && (_checked.Contains(r.ThreadId) || ThreadList.SelectedItems.Contains(r))).ToList();

    private void AfterMove(string status)
    {
        // After a move, the open conversation and the checks are cleared, so no moved thread stays
        // open or checked.
        _selected = null; _selectedThreadId = "";
        _checked.Clear();
        StatusFooter.Text = status;
        Refresh();
    }

    private void OnArchive(object sender, RoutedEventArgs e)
    {
        var ids = TargetThreadIds();
        if (Session is null || ids.Count == 0) return;
        Session.MoveThreads(ids, "archive");
        // The count picks the wording: one thread reads "Archived.", and three read "Archived 3.".
        AfterMove(ids.Count == 1 ? "Archived." : $"Archived {ids.Count}.");
    }

    private async void OnTrash(object sender, RoutedEventArgs e)
    {
        if (Session is null) return;
        // Draft rows carry their draft id in ThreadId. They are deleted as drafts, and the dock
        // closes if it holds one of them.
        var drafts = SelectedRows().Where(r => r.Draft is not null).Select(r => r.ThreadId).ToList();
        foreach (var id in drafts) Session.DeleteDraft(id);
        if (drafts.Contains(_dockDraftId)) CloseDock();
        var ids = TargetThreadIds();
        // When no conversations are targeted, the list is reset only if drafts were deleted; with
        // nothing targeted at all, nothing happens.
        if (ids.Count == 0) { if (drafts.Count > 0) AfterMove("Draft deleted."); return; }
        // In Deleted Items, Delete is for good.
        if (Session.Folder == "trash")
        {
            if (!await Confirm("Delete permanently?", $"{ids.Count} conversation(s) will be deleted for good.", "Delete")) return;
            foreach (var id in ids) Session.PermanentlyDeleteThread(id);
            AfterMove("Deleted permanently.");
            return;
        }
        Session.MoveThreads(ids, "trash");
        AfterMove(ids.Count == 1 ? "Moved to Deleted Items." : $"Moved {ids.Count} to Deleted Items.");
    }

    private async void OnEmptyTrash(object sender, RoutedEventArgs e)
    {
        if (Session is null || !await Confirm("Empty Deleted Items?", "Everything in Deleted Items will be deleted for good.", "Empty")) return;
        // The returned count picks the wording: 1 reads "Deleted 1 message.", and 5 reads "Deleted
        // 5 messages.".
        var n = Session.EmptyTrash();
        AfterMove(n == 1 ? "Deleted 1 message." : $"Deleted {n} messages.");
    }

    private async void OnMove(object sender, RoutedEventArgs e)
    {
        var ids = TargetThreadIds();
        if (Session is null || ids.Count == 0) return;
        // The four fixed folders come first, then custom folders whose names are not reserved,
        // keyed "custom:<id>". The combo lists the titles in the same order, so its index picks
        // the key.
        var targets = new[] { "inbox", "archive", "junk", "trash" }.Select(f => (Key: f, Title: OutlookLabel(f)))
            .Concat(Session.Store.Folders.Where(f => !MailSession.IsReservedFolderName(f.Name)).Select(f => (Key: "custom:" + f.Id, Title: f.Name)))
            .ToList();
        var combo = new ComboBox { ItemsSource = targets.Select(t => t.Title).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog { Title = "Move to", Content = combo, PrimaryButtonText = "Move", CloseButtonText = "Cancel", XamlRoot = Content.XamlRoot };
        // Cancel, or no selection, leaves the threads where they are.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || combo.SelectedIndex < 0) return;
        var target = targets[combo.SelectedIndex];
        Session.MoveThreads(ids, target.Key);
        AfterMove(ids.Count == 1 ? $"Moved to {target.Title}." : $"Moved {ids.Count} to {target.Title}.");
    }

    private void OnToggleStar(object sender, RoutedEventArgs e)
    {
        if (Session is null) return;
        // Each thread's flag is toggled on its own, so a mix of flagged and unflagged threads
        // swaps both ways.
        foreach (var id in TargetThreadIds()) Session.ToggleStar(id);
    }

    private void OnMute(object sender, RoutedEventArgs e)
    {
        if (Session is null) return;
        foreach (var id in TargetThreadIds())
        {
            // A thread with any muted message is unmuted; otherwise it is muted.
            Session.MuteThread(id, !Session.Store.Messages.Any(m => m.ThreadKey == id && m.Muted));
        }
    }

    private void OnJunk(object sender, RoutedEventArgs e)
    {
        var ids = TargetThreadIds();
        if (Session is null || ids.Count == 0) return;
        // In Junk the same button means "not junk".
        var notJunk = Session.Folder == "junk";
        // The same ids move to Inbox when the current folder is Junk, and to Junk from any other
        // folder.
        Session.MoveThreads(ids, notJunk ? "inbox" : "junk");
        AfterMove(notJunk ? "Moved to Inbox." : "Moved to Junk Email.");
    }

    // Any unread among them: all become read; otherwise all become unread.
    private void ToggleUnread()
    {
        if (Session is null) return;
        var ids = TargetThreadIds();
        var unread = !ids.Any(id => Session.Conversation(id)?.Unread == true);
        foreach (var id in ids) Session.MarkThreadRead(id, unread);
        RequestRefresh();
    }

    // ────────── Notifications and prompts ──────────

    private bool _toastsRegistered;

    private void Notify(MailMessage mail)
    {
        // Muted mail raises no notification.
        if (mail.Muted) return;
        try
        {
            // Registering gives the unpackaged app a notification identity of its own.
            if (!_toastsRegistered) { AppNotificationManager.Default.Register(); _toastsRegistered = true; }
            // Any failure to register or show is swallowed, so a notification never interrupts
            // mail handling.
            AppNotificationManager.Default.Show(new AppNotificationBuilder()
                .AddText(string.IsNullOrWhiteSpace(mail.FromName) ? mail.FromAddress : mail.FromName)
                .AddText(string.IsNullOrWhiteSpace(mail.Subject) ? "(no subject)" : mail.Subject)
                .BuildNotification());
        }
        catch { /* notifications turned off for the app */ }
    }

    private async Task NeedAccount()
    {
        // OnAddAccount is async void, so this call returns once that dialog is shown, not when an
        // account exists; callers return right after.
        if (await Confirm("Add an account first", "This needs a SELTANIA mailbox. Add one now?", "Add account"))
        {
            OnAddAccount(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// True only when the action button is pressed; Cancel or closing the dialog gives false.
    /// </summary>
    private async Task<bool> Confirm(string title, string text, string action) =>
        await new ContentDialog { Title = title, Content = text, PrimaryButtonText = action, CloseButtonText = "Cancel", XamlRoot = Content.XamlRoot }.ShowAsync()
        == ContentDialogResult.Primary;

    // ────────── Row helpers ──────────

    private static readonly ConditionalWeakTable<object, string> Shown = new();

    /// <summary>
    /// Brings target in line with rows, keeping matching items in place (copy updates them). As the
    /// templates show ToString(), an item whose text changed since it was shown is replaced.
    /// </summary>
    private static void SyncCollection<T>(ObservableCollection<T> target, IReadOnlyList<T> rows, Func<T, T, bool> same, Action<T, T> copy)
        where T : class
    {
        // For each wanted row, the matching item is searched from position i onward, since earlier
        // positions are already settled.
        for (var i = 0; i < rows.Count; i++)
        {
            var j = i;
            while (j < target.Count && !same(target[j], rows[i])) j++;
            if (j == target.Count)
            {
                // With no match, the row object itself is inserted.
                target.Insert(i, rows[i]);
            }
            else
            {
                // Example: with target [A, B, C] and rows [B, C], B moves from 1 to 0, giving [B,
                // A, C]; C moves from 2 to 1, giving [B, C, A]; the tail loop then removes A.
                if (j != i) target.Move(j, i);
                var text = rows[i].ToString() ?? "";
                // When the shown text is the same, the fields are copied into the existing item
                // and its instance is kept. When the text changed, the new row replaces it so the
                // template redraws.
                if (Shown.TryGetValue(target[i], out var shown) && shown == text) copy(target[i], rows[i]);
                else target[i] = rows[i];
            }
            // Shown is keyed by item reference in a ConditionalWeakTable, so removed items drop
            // out without being held.
            Shown.AddOrUpdate(target[i], target[i].ToString() ?? "");
        }
        while (target.Count > rows.Count) target.RemoveAt(target.Count - 1);
    }

    /// <summary>
    /// Header rows have no folder, so two headers must also have the same title to match.
    /// </summary>
    private static bool SameFolder(FolderItem a, FolderItem b) =>
        a.AccountId == b.AccountId && a.Folder == b.Folder && a.IsAccount == b.IsAccount && a.IsHeader == b.IsHeader
        && (!a.IsHeader || a.Title == b.Title);

    /// <summary>
    /// The identity fields (account, folder, kind) are not copied, since SameFolder already
    /// requires them to be equal.
    /// </summary>
    private static void CopyFolder(FolderItem dst, FolderItem src)
    {
        dst.Title = src.Title; dst.IsExpanded = src.IsExpanded; dst.IsSelected = src.IsSelected;
        dst.Indent = src.Indent; dst.CountText = src.CountText;
    }

    private static bool SameThread(ConversationItem a, ConversationItem b) => a.ThreadId == b.ThreadId && a.IsHeader == b.IsHeader;

    private static void CopyThread(ConversationItem dst, ConversationItem src)
    {
        dst.From = src.From; dst.Subject = src.Subject; dst.Preview = src.Preview; dst.When = src.When;
        dst.Initials = src.Initials; dst.CountText = src.CountText; dst.AliasText = src.AliasText;
        dst.GroupTitle = src.GroupTitle; dst.Starred = src.Starred; dst.Unread = src.Unread;
        dst.Draft = src.Draft; dst.Conversation = src.Conversation;
    }

    /// <summary>Time today, weekday this week, else the date.</summary>
    private static string When(long unixMs)
    {
        // Zero or negative times show as blank.
        if (unixMs <= 0) return "";
        var t = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;
        // Example: today at 14:05 gives the short time; two days ago gives the weekday and time;
        // earlier this year gives a form like "Mar 4"; other years give the short date. Dates
        // after today also take the weekday form.
        return t.Date == DateTime.Today ? t.ToString("t")
            : t.Date > DateTime.Today.AddDays(-7) ? t.ToString("ddd t")
            : t.Year == DateTime.Today.Year ? t.ToString("MMM d") : t.ToString("d");
    }

    /// <summary>The mail list's date group: Today, Yesterday, This week, Last week or Older.</summary>
    private static string DateGroup(long unixMs)
    {
        var day = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime.Date;
        // The number of days back to Monday: (DayOfWeek + 6) % 7 is 2 on a Wednesday and 6 on a
        // Sunday, so weeks start on Monday.
        var week = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        // Future days count as Today, and Last week covers the seven days before this week's
        // Monday.
        return day >= DateTime.Today ? "Today"
            : day == DateTime.Today.AddDays(-1) ? "Yesterday"
            : day >= week ? "This week"
            : day >= week.AddDays(-7) ? "Last week" : "Older";
    }

    /// <summary>Two letters from a name ("Ana Ruiz" → "AR") or an address ("ana.ruiz@…" → "AR").</summary>
    private static string InitialsOf(string nameOrAddress)
    {
        var s = (nameOrAddress ?? "").Trim();
        var at = s.IndexOf('@');
        if (at > 0 && !s.Contains(' ')) s = s[..at];
        // Words that do not start with a letter or digit are dropped; a single word gives its
        // first two characters, as "bo" gives "BO".
        var words = s.Split([' ', '.', '_', '-', '<', '"'], StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetterOrDigit(w[0])).ToList();
        return words.Count switch
        {
            0 => "",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => string.Concat(words[0][0], words[1][0]).ToUpperInvariant(),
        };
    }

    /// <summary>The folder names Outlook users know.</summary>
    private static string OutlookLabel(string folder) => folder switch
    {
        "inbox" => "Inbox",
        "sent" => "Sent Items",
        "drafts" => "Drafts",
        "trash" => "Deleted Items",
        "unread" => "Unread Mail",
        "scheduled" => "Scheduled",
        "starred" => "Flagged",
        "snoozed" => "Snoozed",
        "archive" => "Archive",
        "junk" => "Junk Email",
        _ => folder,
    };

    /// <summary>
    /// An active mail search takes over the empty-list text in every folder.
    /// </summary>
    private string EmptyTitle(string folder) =>
        !string.IsNullOrWhiteSpace(Session?.Search) ? "No results" : $"Nothing in {OutlookLabel(folder)}";

    private string EmptyDetail(string folder) =>
        !string.IsNullOrWhiteSpace(Session?.Search) ? "Try other words, or from:, to:, subject: or has:attachment."
        : folder switch
        {
            "inbox" => "New mail shows up here.",
            "trash" => "Deleted conversations wait here until the trash is emptied.",
            "snoozed" => "Snoozed conversations come back at the time you chose.",
            "scheduled" => "Messages scheduled to send later wait here.",
            _ => "Conversations you move here show up in this list.",
        };

    /// <summary>
    /// Tomorrow at 8:00 local time.
    /// </summary>
    private static DateTimeOffset NextMorning() => new(DateTime.Today.AddDays(1).AddHours(8));
}
