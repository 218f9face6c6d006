/*
 * Handles the mail list and the mail-side chrome of the main window: painting the navigation rail
 * and File page, the ribbon's view commands, automatic-reply settings, dragging threads onto
 * folders, folder-tree clicks and selection, manual sync, opening conversations and the filter
 * chips. Most handlers change a few view fields and then call RebuildThreads, PaintRibbon and
 * PersistPrefs, or RequestRefresh for a full repaint. A thread drag shares state across calls:
 * OnThreadRowDragStarting stores the thread ids and account in _dragThreadIds and _dragAccountId,
 * CanDropOn reads them while hovering, and CompleteDrop or OnThreadRowDropCompleted consumes and
 * clears them. _checked mirrors the thread list's selection and feeds PaintSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RenteMex.Calendar;
using RenteMex.Vault;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using WinRT.Interop;

namespace RenteMex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Repaints the navigation rail for _hub.ActiveSpace. The matching button gets a jade
    /// background and an accent icon, and the others get a transparent background and a dim icon.
    /// The search placeholder follows the space, with "settings" and any unknown space sharing the
    /// mailbox text.
    /// </summary>
    private void PaintSpace()
    {
        var space = _hub.ActiveSpace;
        var jade = new SolidColorBrush(Color.FromArgb(255, 215, 239, 228));
        var clear = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        var accent = new SolidColorBrush(Color.FromArgb(255, 10, 111, 80));
        var dim = new SolidColorBrush(Color.FromArgb(255, 90, 98, 95));
        PaintNav(MailSpace, space == "mail", jade, clear, accent, dim);
        PaintNav(CalendarSpace, space == "calendar", jade, clear, accent, dim);
        PaintNav(ContactsSpace, space == "contacts", jade, clear, accent, dim);
        PaintNav(ChatSpace, space == "messages", jade, clear, accent, dim);
        PaintNav(SettingsSpace, space == "settings", jade, clear, accent, dim);
        SearchBox.PlaceholderText = space switch
        {
            "contacts" => "Find a person",
            "messages" => "Find a chat",
            "calendar" => "Find an event",
            "settings" => "Search this mailbox",
            _ => "Search this mailbox"
        };
        // Only CalMonthBtn is null-checked, and the other four calendar view buttons are read
        // under the same test. The button whose key equals _calendarView is drawn semibold.
        if (CalMonthBtn != null)
        {
            CalMonthBtn.FontWeight = _calendarView == "month" ? FontWeights.SemiBold : FontWeights.Normal;
            CalWeekBtn.FontWeight = _calendarView == "workweek" ? FontWeights.SemiBold : FontWeights.Normal;
            CalFullWeekBtn.FontWeight = _calendarView == "week" ? FontWeights.SemiBold : FontWeights.Normal;
            CalDayBtn.FontWeight = _calendarView == "day" ? FontWeights.SemiBold : FontWeights.Normal;
            CalAgendaBtn.FontWeight = _calendarView == "agenda" ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>
    /// Finds the icon either as the button's whole content or as the first FontIcon inside a
    /// StackPanel. Any other content still gets its background set but no icon tint.
    /// </summary>
    private static void PaintNav(Button button, bool active, SolidColorBrush jade, SolidColorBrush clear,
                                 SolidColorBrush accent, SolidColorBrush dim)
    {
        button.Background = active ? jade : clear;
        var icon = button.Content is FontIcon fi ? fi
                 : button.Content is StackPanel sp ? sp.Children.OfType<FontIcon>().FirstOrDefault()
                 : null;
        if (icon != null) icon.Foreground = active ? accent : dim;
    }

    /// <summary>
    /// Fills the File page from the active Session, and shows placeholder texts when there is none.
    /// </summary>
    private void PaintFileInfo()
    {
        FileAccountAddress.Text = Session?.Address ?? "No account";
        FileAccountKind.Text = Session == null ? "Add a SELTANIA mailbox to start."
            : Session.Record.Kind == AccountKind.Hosted ? "SELTANIA hosted mailbox" : "SELTANIA mesh mailbox";
        FileVacationStatus.Text = Session == null ? "Add an account to configure automatic replies."
            : $"Automatic replies are {VacationState(Session.Store.Settings.Vacation)}. One active linked device sends the reply.";
        if (Session != null)
        {
            // Clamps the bar to 1..100 from the message count, so 0 messages gives 1 and 250 gives
            // 100. It is not a percentage of any quota.
            MailboxBar.Value = Math.Min(100, Math.Max(1, Session.Store.Messages.Count));
            // The second count is the messages flagged Trash.
            MailboxUsage.Text = $"{Session.Store.Messages.Count} messages in this vault · {Session.Store.Messages.Count(m => m.Trash)} in Deleted Items";
        }
        else
        {
            MailboxBar.Value = 0;
            MailboxUsage.Text = "";
        }
    }

    /// <summary>
    /// Sets _ribbon before ApplySpace so the File page is what gets painted.
    /// </summary>
    private void ShowFileInfo(object? sender, RoutedEventArgs e)
    {
        _ribbon = "file";
        ApplySpace("file");
    }

    /// <summary>
    /// Flips the focused-inbox view, rebuilds the thread rows, repaints the ribbon toggle and
    /// stores the preference.
    /// </summary>
    private void OnFocusedInbox(object? sender, RoutedEventArgs e)
    {
        _focusedInbox = !_focusedInbox;
        RebuildThreads();
        PaintRibbon();
        PersistPrefs(false);
    }

    /// <summary>
    /// Builds the Arrange By dialog on the fly, with one radio button per sort key plus a reverse
    /// checkbox.
    /// </summary>
    private async void OnArrangeBy(object? sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Arrange By",
            PrimaryButtonText = "Apply",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };
        var panel = new StackPanel { Spacing = 10 };
        // Each pair is (key stored in _arrange, label shown). The key travels in Tag and is read
        // back after Apply.
        foreach (var option in new[] { ("date", "Date"), ("from", "From"), ("subject", "Subject") })
        {
            var item = new RadioButton { Content = option.Item2, GroupName = "ArrangeBy",
                IsChecked = _arrange == option.Item1,
                Tag = option.Item1 };
            panel.Children.Add(item);
        }
        var reverse = new CheckBox { Content = "Reverse sort order", IsChecked = _reverseSort };
        panel.Children.Add(reverse);
        dialog.Content = panel;
        // Cancel or close leaves _arrange and _reverseSort unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Exactly one radio is checked because the current arrangement (always one of the three)
        // preselects one.
        _arrange = panel.Children.OfType<RadioButton>().First(r => r.IsChecked == true).Tag?.ToString() ?? "date";
        _reverseSort = reverse.IsChecked == true;
        RebuildThreads();
        PaintRibbon();
        PersistPrefs(false);
    }

    /// <summary>
    /// Toggles only the sort direction and rebuilds the rows.
    /// </summary>
    private void OnReverseSort(object? sender, RoutedEventArgs e)
    {
        _reverseSort = !_reverseSort;
        RebuildThreads();
        PersistPrefs(false);
    }

    /// <summary>
    /// CompactRows is static, so rows built by RebuildThreads pick up the new density. Rows that
    /// already exist are refreshed first.
    /// </summary>
    private void OnTighterSpacing(object? sender, RoutedEventArgs e)
    {
        _tightSpacing = !_tightSpacing;
        ConversationItem.CompactRows = _tightSpacing;
        foreach (var row in ThreadList.Items.OfType<ConversationItem>()) row.RefreshDensity();
        RebuildThreads();
        PaintRibbon();
        PersistPrefs(false);
    }

    /// <summary>
    /// Forces the reading pane on and gives its column all the remaining width.
    /// </summary>
    private void OnImmersive(object? sender, RoutedEventArgs e)
    {
        ReadingToggle.IsChecked = true;
        ReadingColumn.Width = new GridLength(1, GridUnitType.Star);
        // A second press brings the folders back.
        FolderTree.Visibility = FolderTree.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnHelpTopic(object? sender, RoutedEventArgs e)
    {
        // Reads the topic key from the sender's Tag, falling back to "getting-started" when there
        // is no tag.
        var tag = (sender as FrameworkElement)?.Tag?.ToString() ?? (sender as MenuFlyoutItem)?.Tag?.ToString() ?? "getting-started";
        var (title, body) = Help.Find(tag);
        var box = new TextBox { Text = body, IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 260 };
        await ContentWindow.ShowAsync($"Help · {title}", box);
    }

    /// <summary>
    /// Edits the active account's automatic reply. Nothing is written unless the dialog ends with
    /// Save.
    /// </summary>
    private async void OnAutomaticReplies(object? sender, RoutedEventArgs e)
    {
        if (Session == null) return;
        var vacation = Session.Store.Settings.Vacation;
        var dialog = new ContentDialog
        {
            Title = "Automatic Replies",
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot
        };
        var panel = new StackPanel { Spacing = 10 };
        var on = new CheckBox { Content = "Send automatic replies", IsChecked = vacation.Enabled };
        // The library treats a zero start and end as "no period".
        var onlyDates = new CheckBox { Content = "Only send during this time period", IsChecked = vacation.StartAt > 0 || vacation.EndAt > 0 };
        var start = new DatePicker { Header = "Start" };
        var end = new DatePicker { Header = "End" };
        // With no stored period the pickers stay on today, which is then saved on Apply.
        if (vacation.StartAt > 0) start.Date = DateTimeOffset.FromUnixTimeMilliseconds(vacation.StartAt).ToLocalTime();
        // A stored end is the exclusive midnight after the last day, so the picker shows the
        // previous day. An end at the midnight starting day 11 is shown as day 10.
        if (vacation.EndAt > 0) end.Date = DateTimeOffset.FromUnixTimeMilliseconds(vacation.EndAt).ToLocalTime().AddDays(-1);
        var subject = new TextBox { Header = "Subject", Text = vacation.Subject };
        // Strips the stored HTML for plain editing, and the text is wrapped back to HTML on save.
        var message = new TextBox { Header = "Reply", Text = HtmlText.Strip(vacation.Html), Height = 90, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };
        panel.Children.Add(on); panel.Children.Add(onlyDates);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { start, end } });
        panel.Children.Add(subject); panel.Children.Add(message);
        dialog.Content = panel;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The period runs from the start day's midnight to the end of the end day. SetVacation
        // keeps who was already answered, saves and syncs the setting to linked devices.
        var period = onlyDates.IsChecked == true;
        // Date.Date gives a DateTime of unspecified kind, so the new DateTimeOffset takes the
        // local offset: the start is local midnight and the end is the local midnight after the
        // chosen end day. With the period box off, both bounds are the Unix epoch, which stores 0.
        Session.SetVacation(on.IsChecked == true,
            period ? new DateTimeOffset(start.Date.Date) : DateTimeOffset.UnixEpoch,
            period ? new DateTimeOffset(end.Date.Date.AddDays(1)) : DateTimeOffset.UnixEpoch,
            subject.Text, HtmlText.AsHtml(message.Text));
        RequestRefresh();
    }

    /// <summary>
    /// The checks run in order: disabled gives "off"; a nonzero end already past gives "ended"; a
    /// start still in the future gives "scheduled" with the short local date; anything else gives
    /// "on". For example, enabled with both bounds 0 gives "on".
    /// </summary>
    private static string VacationState(Vacation v) =>
        !v.Enabled ? "off"
        : v.EndAt > 0 && v.EndAt < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? "off (the period has ended)"
        : v.StartAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? $"scheduled from {DateTimeOffset.FromUnixTimeMilliseconds(v.StartAt).LocalDateTime:d}"
        : "on";

    /// <summary>
    /// Opens the active account's trash folder in the mail space and repaints at once with Refresh.
    /// </summary>
    private void OnMailboxTools(object? sender, RoutedEventArgs e)
    {
        if (Session == null) return;
        Session.Folder = "trash";
        ApplySpace("mail");
        Refresh();
    }

    private void OnManageRules(object? sender, RoutedEventArgs e)
    {
        ApplySpace("settings");
    }

    private void OnExit(object? sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Only real conversation rows can be dragged, not headers or draft rows. Thread rows never
    /// accept drops.
    /// </summary>
    private void OnThreadContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var container = args.ItemContainer;
        var row = args.Item as ConversationItem;
        container.CanDrag = row is not null && !row.IsHeader && row.Draft is null;
        args.ItemContainer.AllowDrop = false;
    }

    /// <summary>
    /// Containers are recycled, so the handlers are removed before being added. A reused container
    /// then carries one subscription of each, not one per reuse. Folder rows accept drops only
    /// where CanDropOn allows and are never drag sources.
    /// </summary>
    private void OnFolderContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var container = args.ItemContainer;
        var folder = args.Item as FolderItem;
        container.AllowDrop = folder is not null && CanDropOn(folder);
        args.ItemContainer.CanDrag = false;
        args.ItemContainer.DragOver -= OnFolderItemDragOver;
        args.ItemContainer.Drop -= OnFolderItemDrop;
        args.ItemContainer.DragOver += OnFolderItemDragOver;
        args.ItemContainer.Drop += OnFolderItemDrop;
    }

    /// <summary>
    /// Collects the distinct thread ids of the selected non-draft rows.
    /// </summary>
    private void OnThreadRowDragStarting(UIElement sender, DragStartingEventArgs e)
    {
        var row = (sender as FrameworkElement)?.DataContext as ConversationItem;
        var ids = SelectedRows().Where(r => r.Draft is null).Select(r => r.ThreadId).Distinct().ToList();
        // A row outside the selection is dragged alone; drafts and headers are never added.
        if (row is not null && !row.IsHeader && row.Draft is null && !ids.Contains(row.ThreadId)) ids = [row.ThreadId];
        // Cancels the drag when nothing movable is left, for example when only drafts are
        // selected.
        if (ids.Count == 0) { e.Cancel = true; return; }
        // The ids and account are kept in fields for CanDropOn and CompleteDrop. The data package
        // carries only a marker text.
        _dragThreadIds = ids;
        _dragAccountId = Session?.AccountId ?? "";
        e.Data.SetText("rentemex-threads");
        // Only a move is offered, never a copy.
        e.AllowedOperations = DataPackageOperation.Move;
    }

    // A drag that ends anywhere (a drop elsewhere, Esc) leaves no ids for the next drop.
    private void OnThreadRowDropCompleted(UIElement sender, DropCompletedEventArgs e) { _dragThreadIds.Clear(); _dragAccountId = ""; }

    /// <summary>
    /// Hover over one folder row. Marking the event handled stops it bubbling to the list-level
    /// OnFolderDragOver.
    /// </summary>
    private void OnFolderItemDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // The folder comes from the container's DataContext, or else from its Content.
        var target = (sender as FrameworkElement)?.DataContext as FolderItem
            ?? (sender as ListViewItem)?.Content as FolderItem;
        if (!CanDropOn(target)) { e.AcceptedOperation = DataPackageOperation.None; return; }
        e.AcceptedOperation = DataPackageOperation.Move;
        // target is non-null here because CanDropOn returned true.
        e.DragUIOverride.Caption = $"Move to {target!.Title.Trim()}";
        e.DragUIOverride.IsCaptionVisible = true;
        HighlightDrop(target);
    }

    /// <summary>
    /// Falls back to _dropTarget, the folder last highlighted during the hover.
    /// </summary>
    private void OnFolderItemDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var target = (sender as FrameworkElement)?.DataContext as FolderItem
            ?? (sender as ListViewItem)?.Content as FolderItem
            ?? _dropTarget;
        CompleteDrop(target);
    }

    /// <summary>
    /// List-level hover, used when no row handler took the event. It finds the folder by
    /// hit-testing the pointer position.
    /// </summary>
    private void OnFolderDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var target = FolderAtPoint(SafePosition(e));
        // On an invalid spot the highlight is also cleared, so no folder stays marked.
        if (!CanDropOn(target)) { e.AcceptedOperation = DataPackageOperation.None; HighlightDrop(null); return; }
        e.AcceptedOperation = DataPackageOperation.Move;
        e.DragUIOverride.Caption = $"Move to {target!.Title.Trim()}";
        e.DragUIOverride.IsCaptionVisible = true;
        e.DragUIOverride.IsGlyphVisible = true;
        HighlightDrop(target);
    }

    private void OnFolderDragLeave(object sender, DragEventArgs e) => HighlightDrop(null);

    /// <summary>
    /// Resolves the folder under the pointer, or else the last highlighted one.
    /// </summary>
    private void OnFolderDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        CompleteDrop(FolderAtPoint(SafePosition(e)) ?? _dropTarget);
    }

    /// <summary>
    /// Clears the highlight first, so it goes away even when the drop is refused.
    /// </summary>
    private void CompleteDrop(FolderItem? target)
    {
        HighlightDrop(null);
        // The drop also needs a loaded session for the target folder's account.
        if (!CanDropOn(target) || target == null || !_hub.Sessions.TryGetValue(target.AccountId, out var session)) return;
        // Only the ids captured at drag start move; a drop with no recorded drag (a file from
        // Explorer) moves nothing.
        var ids = _dragThreadIds.ToList();
        // The fields are cleared before the move, so a later drop finds no ids to move again.
        _dragThreadIds.Clear(); _dragAccountId = "";
        if (ids.Count == 0) return;
        // Makes the target's account active before moving.
        _hub.Select(session.AccountId);
        session.MoveThreads(ids, target.Folder);
        // The moved threads leave the current view, so the open message, its id and the checked
        // set are dropped.
        _selected = null; _selectedThreadId = "";
        _checked.Clear();
        // Uses singular or counted wording: one thread gives "Moved to Archive.", three give
        // "Moved 3 to Archive.".
        StatusFooter.Text = ids.Count == 1 ? $"Moved to {target.Title.Trim()}." : $"Moved {ids.Count} to {target.Title.Trim()}.";
        Refresh();
    }

    /// <summary>
    /// Returns (-1, -1) if GetPosition throws, instead of passing the exception on.
    /// </summary>
    private Windows.Foundation.Point SafePosition(DragEventArgs e)
    {
        try { return e.GetPosition(FolderTree); }
        catch { return new Windows.Foundation.Point(-1, -1); }
    }

    /// <summary>
    /// Virtual views (unread, starred, snoozed, scheduled) are filters, not storage folders, and
    /// Sent Items and Drafts take no moved threads, so they never accept a move. An empty drag
    /// account means no drag is in progress and any account's folder qualifies; otherwise threads
    /// may only move within their own account.
    /// </summary>
    private bool CanDropOn(FolderItem? target) => target != null
        && !target.IsHeader
        && !target.IsAccount
        && !string.IsNullOrEmpty(target.Folder)
        && target.Folder is not "unread" and not "starred" and not "snoozed" and not "scheduled" and not "sent" and not "drafts"
        && (_dragAccountId.Length == 0 || _dragAccountId.Equals(target.AccountId, StringComparison.Ordinal));

    /// <summary>
    /// Scans the realized containers in order. Items whose container is not realized yield null and
    /// are skipped. Each container's rectangle is computed in FolderTree coordinates and tested
    /// against the point, and the first hit wins.
    /// </summary>
    private FolderItem? FolderAtPoint(Windows.Foundation.Point point)
    {
        for (var index = 0; index < FolderTree.Items.Count; index++)
        {
            if (FolderTree.ContainerFromIndex(index) is not ListViewItem item) continue;
            var origin = item.TransformToVisual(FolderTree).TransformPoint(new Windows.Foundation.Point(0, 0));
            var bounds = new Windows.Foundation.Rect(origin, new Windows.Foundation.Size(item.ActualWidth, item.ActualHeight));
            if (bounds.Contains(point)) return FolderTree.Items[index] as FolderItem;
        }
        return null;
    }

    /// <summary>
    /// Keeps at most one folder flagged IsDropTarget. Repeating the same target returns early.
    /// </summary>
    private void HighlightDrop(FolderItem? target)
    {
        if (ReferenceEquals(_dropTarget, target)) return;
        if (_dropTarget != null) _dropTarget.IsDropTarget = false;
        _dropTarget = target;
        if (_dropTarget != null) _dropTarget.IsDropTarget = true;
    }
    /// <summary>
    /// _refreshing drops clicks raised while the tree is being rebuilt. Only account rows act here,
    /// toggling whether their folders are listed.
    /// </summary>
    private void OnFolderClicked(object sender, ItemClickEventArgs e)
    {
        if (_refreshing || e.ClickedItem is not FolderItem item) return;
        if (item.IsHeader && string.IsNullOrEmpty(item.Folder)) return;
        if (!item.IsAccount) return;
        if (_expandedAccounts.Contains(item.AccountId)) _expandedAccounts.Remove(item.AccountId);
        else _expandedAccounts.Add(item.AccountId);
        // The open mailbox and message stay; a folder row of the other account switches to it.
        RequestRefresh();
    }

    /// <summary>
    /// Selecting a folder row switches the active account and folder. _refreshing ignores selection
    /// changes caused by repopulating the tree.
    /// </summary>
    private void OnFolderSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || FolderTree.SelectedItem is not FolderItem item) return;
        if (item.IsHeader && string.IsNullOrEmpty(item.Folder))
        {
            // Group headers are separators, not destinations
            FolderTree.SelectedItem = e.RemovedItems.OfType<FolderItem>().FirstOrDefault() ?? FolderTree.SelectedItem;
            return;
        }
        if (item.IsAccount) return;   // spine rows toggle their folder tree
        // Adds the account to the expanded set so its folders remain listed after the refresh.
        _expandedAccounts.Add(item.AccountId);
        _hub.Select(item.AccountId);
        if (_hub.Active != null) _hub.Active.Folder = item.Folder;
        // The open conversation, draft and thread id belong to the old folder, so they are
        // cleared.
        _selected = null; _selectedDraft = null; _selectedThreadId = "";
        PersistPrefs(false);
        RequestRefresh();
    }

    /// <summary>
    /// Pulls new mail for the active account. Without one, it asks for an account instead.
    /// </summary>
    private async void OnSync(object? sender, RoutedEventArgs e)
    {
        if (Session == null) { await NeedAccount(); return; }
        // _syncInFlight makes a second press while a sync runs do nothing.
        if (_syncInFlight) return;
        _syncInFlight = true;
        SyncRing.Visibility = Visibility.Visible;
        SyncRing.IsActive = true;
        StatusFooter.Text = "Checking for new mail…";
        try
        {
            await Session.CatchUpAsync();
            StatusFooter.Text = "You're up to date.";
        }
        catch (Exception error)
        {
            // A failure shows its message both in the footer and as a toast.
            StatusFooter.Text = error.Message;
            ShowErrorToast("Couldn't check for new mail: " + error.Message);
        }
        finally
        {
            _syncInFlight = false;
            SyncRing.IsActive = false;
            SyncRing.Visibility = Visibility.Collapsed;
        }
        RequestRefresh();
    }

    // Tapping a visible row selects and opens it immediately.
    private void OnThreadRowTapped(object sender, TappedRoutedEventArgs e)
    {
        // Header rows are ignored. For other rows the tap is marked handled, and the row is
        // selected and opened.
        var row = (sender as FrameworkElement)?.DataContext as ConversationItem;
        if (row == null || row.IsHeader) return;
        e.Handled = true;
        ThreadList.SelectedItem = row;
        OpenConversation(row);
    }

    /// <summary>
    /// Rebuilds _checked from the list's selected non-header rows, mirrors it onto each row's
    /// Selected flag, and opens the primary SelectedItem.
    /// </summary>
    private void OnThreadSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || Session == null) return;
        _checked.Clear();
        foreach (var row in ThreadList.SelectedItems.OfType<ConversationItem>().Where(r => !r.IsHeader))
            _checked.Add(row.ThreadId);
        foreach (var row in _threads) row.Selected = _checked.Contains(row.ThreadId);
        PaintSelection();
        if (ThreadList.SelectedItem is not ConversationItem current) return;
        OpenConversation(current);
    }

    // Open one visible conversation. Reading is deliberately NOT the same as filing:
    // messages stay in their original folder until the recipient uses Archive.
    private void OpenConversation(ConversationItem current)
    {
        if (Session == null || current.IsHeader) return;
        _selectedThreadId = current.ThreadId;

        // A draft row opens the draft in the reading pane and clears any open conversation.
        if (current.Draft is not null)
        {
            _selectedDraft = current.Draft;
            _selected = null;
            RebuildReading();
            return;
        }

        _selectedDraft = null;
        // Prefers the session's current copy of the thread, and falls back to the row's own
        // snapshot.
        _selected = Session.Conversation(current.ThreadId) ?? current.Conversation;
        if (_selected is { Unread: true } && !_markingRead)
        {
            // _markingRead blocks a nested OpenConversation, reached through Refresh, from marking
            // the thread again.
            _markingRead = true;
            try
            {
                // The second argument false marks the thread read.
                Session.MarkThreadRead(current.ThreadId, false);
                current.Unread = false;
                current.Conversation = Session.Conversation(current.ThreadId) ?? current.Conversation;
                _selected = current.Conversation ?? _selected;
                // MarkThreadRead raises no Changed; the refresh repaints the row without its dot.
                Refresh();
            }
            finally { _markingRead = false; }
        }
        RebuildReading();
    }

    // Arrow shortcuts walk the visible rows so keyboard and mouse stay in lock-step
    private void MoveThreadSelection(int delta)
    {
        // Works on the non-header rows in display order. With no selection the index starts at -1.
        var ordered = _threads.Where(r => !r.IsHeader).ToList();
        if (ordered.Count == 0) return;
        var current = ThreadList.SelectedItem as ConversationItem;
        var index = current == null ? -1 : ordered.FindIndex(r => r.ThreadId == current.ThreadId);
        // Clamping keeps the selection in range. With 5 rows and the last one selected, +1 stays
        // on index 4; with no selection, -1 gives -2, which clamps to 0.
        index = Math.Clamp(index + delta, 0, ordered.Count - 1);
        ThreadList.SelectedItem = ordered[index];
        OpenConversation(ordered[index]);
    }

    /// <summary>
    /// Checks every non-draft conversation row in _checked and on its Selected flag, and clears
    /// headers and drafts. ThreadList.SelectedItems itself is not changed.
    /// </summary>
    private void OnSelectAll(object? sender, RoutedEventArgs e)
    {
        _checked.Clear();
        foreach (var row in _threads.Where(r => !r.IsHeader && r.Draft is null))
        {
            _checked.Add(row.ThreadId);
            row.Selected = true;
        }
        foreach (var row in _threads.Where(r => r.IsHeader || r.Draft is not null)) row.Selected = false;
        PaintSelection();
    }

    // Right-clicking a row selects it so context-menu commands apply predictably
    private void OnThreadRightTap(object sender, RightTappedRoutedEventArgs e)
    {
        var row = (e.OriginalSource as FrameworkElement)?.DataContext as ConversationItem;
        if (row != null) ThreadList.SelectedItem = row;
    }

    private void PaintSelection()
    {
        // Takes the larger of the two counts, so a Select All, which fills only _checked, still
        // shows its count.
        var count = Math.Max(_checked.Count, ThreadList.SelectedItems.OfType<ConversationItem>().Count(r => !r.IsHeader));
        // The label appears only for two or more.
        SelectionLabel.Text = count > 1 ? $"{count} selected" : "";
        SelectionLabel.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnUnreadFilter(object? sender, RoutedEventArgs e)
    {
        // Like OnFilterUnread: turning it on switches the other two chips off, and the chips repaint.
        _unreadOnly = !_unreadOnly;
        // Turning this chip on clears the other two. Turning it off leaves all three off.
        if (_unreadOnly) { _flaggedOnly = false; _attachOnly = false; }
        PaintFilterChips();
        RebuildThreads();
    }

    // Outlook's filter chips: at most one may be on, and All clears them
    private void OnFilterAll(object? sender, RoutedEventArgs e)
    {
        // Clears all three flags, so the list shows every thread again.
        _unreadOnly = _flaggedOnly = _attachOnly = false;
        PaintFilterChips();
        RebuildThreads();
    }

    private void OnFilterUnread(object? sender, RoutedEventArgs e)
    {
        _unreadOnly = !_unreadOnly;
        if (_unreadOnly) { _flaggedOnly = false; _attachOnly = false; }
        PaintFilterChips();
        RebuildThreads();
    }

    private void OnFilterFlagged(object? sender, RoutedEventArgs e)
    {
        // Same exclusive toggle as the unread chip, for flagged threads.
        _flaggedOnly = !_flaggedOnly;
        if (_flaggedOnly) { _unreadOnly = false; _attachOnly = false; }
        PaintFilterChips();
        RebuildThreads();
    }

    private void OnFilterAttach(object? sender, RoutedEventArgs e)
    {
        // Same exclusive toggle, for threads with attachments.
        _attachOnly = !_attachOnly;
        if (_attachOnly) { _unreadOnly = false; _flaggedOnly = false; }
        PaintFilterChips();
        RebuildThreads();
    }

    /// <summary>
    /// An active chip is white with a green border, and an inactive one is pale with a grey-green
    /// border.
    /// </summary>
    private void PaintFilterChips()
    {
        var on = new SolidColorBrush(Microsoft.UI.Colors.White);
        var off = new SolidColorBrush(Color.FromArgb(255, 246, 249, 247));
        var onEdge = new SolidColorBrush(Color.FromArgb(255, 10, 111, 80));
        var offEdge = new SolidColorBrush(Color.FromArgb(255, 213, 224, 218));
        ChipUnread.Background = _unreadOnly ? on : off;
        ChipUnread.BorderBrush = _unreadOnly ? onEdge : offEdge;
        ChipFlagged.Background = _flaggedOnly ? on : off;
        ChipFlagged.BorderBrush = _flaggedOnly ? onEdge : offEdge;
        ChipAttach.Background = _attachOnly ? on : off;
        ChipAttach.BorderBrush = _attachOnly ? onEdge : offEdge;
    }

    /// <summary>
    /// Passes the click straight to ToggleUnread.
    /// </summary>
    private void ToggleUnreadClick(object? sender, RoutedEventArgs e) => ToggleUnread();

    /// <summary>
    /// Marks the thread open in the reading pane as unread again, then asks for a repaint.
    /// </summary>
    private void OnUnreadFromReader(object? sender, RoutedEventArgs e)
    {
        if (Session == null || _selected == null) return;
        Session.MarkThreadRead(_selected.ThreadId, unread: true);
        RequestRefresh();
    }
}
