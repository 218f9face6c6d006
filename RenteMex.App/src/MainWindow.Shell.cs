/*
 * Main mail window shell: it carries hub events onto the UI thread, sizes and decorates the
 * window, keeps UI preferences in step with a saved store, and rebuilds the bound lists for
 * whichever space is active. Every hub change ends in Refresh, which is guarded against re-entry
 * and runs one queued pass afterwards, so bursts of changes collapse into at most one extra
 * rebuild. The constructor loads preferences and paints once. AfterAccountsRestored must run later
 * to turn on preference saving and restore the saved account, folder and space. Folder and thread
 * rows are rebuilt as plain lists, then merged into the bound collections through SyncCollection.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RenteMex.Session;
using RenteMex.Updates;
using RenteMex.Vault;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using WinRT.Interop;

namespace RenteMex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared hub for the whole app; every pane reads the active session and the active space from
    /// it rather than keeping its own copy.
    /// </summary>
    private readonly MailboxHub _hub = App.Hub;
    /// <summary>
    /// EnsureLists binds these collections as ItemsSource only once, so the rebuild methods change
    /// their contents and never replace the instances.
    /// </summary>
    private readonly ObservableCollection<FolderItem> _folders = new();
    private readonly ObservableCollection<ConversationItem> _threads = new();
    private readonly ObservableCollection<MessageCard> _cards = new();
    private readonly ObservableCollection<SimpleRow> _contacts = new();
    private readonly ObservableCollection<SimpleRow> _chats = new();
    private readonly ObservableCollection<SimpleRow> _chatMessages = new();
    private readonly ObservableCollection<SimpleRow> _events = new();
    private readonly ObservableCollection<CalendarCell> _days = new();
    private readonly HashSet<string> _checked = new(StringComparer.Ordinal);
    /// <summary>
    /// Account ids whose folder rows are shown under the account row in the folder tree; ids are
    /// compared ordinally.
    /// </summary>
    private readonly HashSet<string> _expandedAccounts = new(StringComparer.Ordinal);
    private DateTime _calendarAnchor = DateTime.Today;
    private DateTime _calendarSelected = DateTime.Today;
    private string _calendarView = "month";
    private string _contactQuery = "", _chatQuery = "", _calendarQuery = "";
    private string _ribbon = "home";
    private string _arrange = "date";
    private List<string> _dragThreadIds = new();
    private string _dragAccountId = "";
    /// <summary>
    /// Loaded once at construction; ApplyLoadedPrefs copies values into fields and PersistPrefs
    /// copies them back before saving.
    /// </summary>
    private readonly UiPrefs _prefs = UiPrefs.Load(null);
    private readonly CalendarReminderPump _reminderPump = new(null);
    private readonly DesktopReleaseChannel _updates = new(null, null, null);
    private string _dockMode = "new";
    private string _dockThreadId = "";
    private string _dockDraftId = "";
    private string _pendingHtml = "";

    public MainWindow()
    {
        InitializeComponent();
        Title = "RenteMex";
        _ui = DispatcherQueue.GetForCurrentThread();
        // The dispatcher is captured above, before these handlers are attached, because each
        // handler only enqueues work on it and never touches controls directly; Changed goes
        // through RequestRefresh so it is coalesced with any refresh already running.
        _hub.Changed += (_, _) => _ui.TryEnqueue(RequestRefresh);
        _hub.StatusChanged += (_, _) => _ui.TryEnqueue(PaintStatus);
        _hub.StatusChanged += (_, _) => _ui.TryEnqueue(PaintCall);
        _hub.NewMail += (_, mail) => _ui.TryEnqueue(() => Notify(mail));
        if (Content is FrameworkElement root)
        {
            root.KeyDown += OnWindowKey;
            root.SizeChanged += OnRootSizeChanged;
        }
        // Preferences are applied before the first Refresh so sorting, spacing and the reading
        // pane are right on first paint.
        ApplyLoadedPrefs();
        // Saved sizes are clamped upward, for example a saved 800 by 500 opens at 900 by 640,
        // matching the minimum set next.
        TrySize(Math.Max(900, _prefs.WindowWidth), Math.Max(640, _prefs.WindowHeight));
        // Depends on _appWindow, which TrySize assigns, so it must run after TrySize.
        TryMinSize();
        TryTitleBar();
        TryIcon();
        Activated += OnWindowActivated;
        // On close the save is flushed directly, because the debounce timer in PersistPrefs would
        // not get a chance to tick.
        Closed += (_, _) => { _reminderPump.Stop(); PersistPrefs(flush: true); };
        // This first refresh runs before accounts are restored; _prefsReady is still false, so any
        // PersistPrefs it triggers writes nothing.
        Refresh();
        _reminderPump.Start();
        CheckForDesktopUpdateAsync();
    }

    public void AfterAccountsRestored()
    {
        // Prefs are written only from here on: an earlier save (the first SizeChanged) would put
        // the default space over the saved one before it is read below.
        _prefsReady = true;
        // The saved account is selected only if it already has a session; a locked or removed
        // account leaves the hub's own choice in place.
        if (!string.IsNullOrEmpty(_prefs.AccountId) && _hub.Sessions.ContainsKey(_prefs.AccountId))
        {
            _hub.Select(_prefs.AccountId);
        }
        if (Session is not null && !string.IsNullOrEmpty(_prefs.Folder))
        {
            Session.Folder = _prefs.Folder;
        }
        // The File backstage is not reopened at startup; any other saved space is applied.
        if (!string.IsNullOrEmpty(_prefs.Space) && _prefs.Space != "file")
        {
            ApplySpace(_prefs.Space);
        }
        Refresh();
    }

    // Switching back to the window should feel like the mailbox is already
    // current: pull once on activation.
    private async void OnWindowActivated(object sender, WindowActivatedEventArgs e)
    {
        // Every state other than Deactivated (code or pointer activation) triggers a sync.
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            return;
        }
        if (Session is null)
        {
            return;
        }
        // A failed sync is ignored here so that the refresh below still runs and shows whatever
        // the session holds, including its error text.
        try
        {
            await Session.SyncAsync();
        }
        catch
        {
        }
        // RequestRefresh rather than Refresh, so this joins or queues behind a refresh that is
        // already under way.
        RequestRefresh();
    }

    /// <summary>
    /// Null when the hub has no active session, for example before any account is unlocked.
    /// </summary>
    private MailSession? Session => _hub.Active;

    /// <summary>
    /// Also caches _appWindow, which TryMinSize, OnRootSizeChanged and SetTitleBarPassthrough read;
    /// if this fails _appWindow stays null and those callers skip their work.
    /// </summary>
    private void TrySize(int width, int height)
    {
        try
        {
            var id = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            _appWindow = AppWindow.GetFromWindowId(id);
            _appWindow?.Resize(new Windows.Graphics.SizeInt32(width, height));
        }
        catch
        {
        }
    }

    private void TryMinSize()
    {
        try
        {
            // Minimums of 900 by 640 match the clamp in the constructor, so a window can never be
            // restored smaller than it can be dragged.
            if (_appWindow?.Presenter is OverlappedPresenter op)
            {
                op.PreferredMinimumWidth = 900;
            }
            if (_appWindow?.Presenter is OverlappedPresenter op2)
            {
                op2.PreferredMinimumHeight = 640;
            }
        }
        catch
        {
        }
    }

    private void ApplyLoadedPrefs()
    {
        // Any stored value other than "from" or "subject" falls back to date order, for example an
        // empty or unknown value becomes "date".
        _arrange = _prefs.Arrange is "from" or "subject" ? _prefs.Arrange : "date";
        _reverseSort = _prefs.ReverseSort;
        _tightSpacing = _prefs.TightSpacing;
        _focusedInbox = _prefs.FocusedInbox;
        // CompactRows is static, so this one assignment sets spacing for every conversation row.
        ConversationItem.CompactRows = _tightSpacing;
        _calendarView = string.IsNullOrEmpty(_prefs.CalendarView) ? "month" : _prefs.CalendarView;
        if (ReadingToggle is not null)
        {
            ReadingToggle.IsChecked = _prefs.ReadingPane;
            // A zero-width column hides the reading pane; a star width gives it the remaining
            // space.
            ReadingColumn.Width = _prefs.ReadingPane ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
    }

    private void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Column widths and label visibility follow every width change, not only the saved size.
        ApplyChromeForWidth(e.NewSize.Width);
        if (_appWindow is not null)
        {
            // The saved size comes from the AppWindow in physical pixels, the unit TrySize expects
            // when restoring, not from e.NewSize.
            _prefs.WindowWidth = _appWindow.Size.Width;
            _prefs.WindowHeight = _appWindow.Size.Height;
        }
        PersistPrefs();
    }

    private void ApplyChromeForWidth(double width)
    {
        // Column widths are looked up from ChromeLayout for the current width.
        var (folderWidth, listWidth) = ChromeLayout.ColumnsFor(width);
        if (FolderColumn is not null)
        {
            FolderColumn.Width = new GridLength(folderWidth);
        }
        if (ListColumn is not null)
        {
            ListColumn.Width = new GridLength(listWidth);
        }
        var narrow = ChromeLayout.NarrowRibbon(width);
        // The five ribbon labels are toggled as a group; only SnoozeLabel is null-checked,
        // standing in for all of them.
        if (SnoozeLabel is not null)
        {
            var visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            SnoozeLabel.Visibility = visibility;
            MuteLabel.Visibility = visibility;
            RecallLabel.Visibility = visibility;
            UnsubLabel.Visibility = visibility;
            JunkLabel.Visibility = visibility;
        }
        if (TitleWordmark is not null)
        {
            // Fixed breakpoints: at a width of 1050 the wordmark is visible and the agenda column
            // is 200 wide; at 1100 and above it is 280.
            TitleWordmark.Visibility = width < 1000 ? Visibility.Collapsed : Visibility.Visible;
        }
        if (AgendaColumn is not null)
        {
            AgendaColumn.Width = width < 1100 ? new GridLength(200) : new GridLength(280);
        }
    }

    private void PersistPrefs(bool flush = false)
    {
        // Nothing is written until AfterAccountsRestored sets _prefsReady.
        if (!_prefsReady)
        {
            return;
        }
        _prefs.Space = _hub.ActiveSpace;
        // With no active session the previous account and folder are kept, so starting with a
        // locked account does not erase the saved choice.
        _prefs.AccountId = Session?.AccountId ?? _prefs.AccountId;
        _prefs.Folder = Session?.Folder ?? _prefs.Folder;
        _prefs.Arrange = _arrange;
        _prefs.ReverseSort = _reverseSort;
        _prefs.TightSpacing = _tightSpacing;
        _prefs.FocusedInbox = _focusedInbox;
        // The pane counts as open unless the toggle is explicitly unchecked; a missing toggle or
        // an indeterminate state saves as open.
        _prefs.ReadingPane = ReadingToggle?.IsChecked != false;
        _prefs.CalendarView = _calendarView;
        if (flush)
        {
            _prefs.Save();
            return;
        }
        // Resizing fires per frame; one save per gesture, not per pixel.
        _prefsTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Removing before adding keeps exactly one Tick handler, however many times this method
        // runs.
        _prefsTimer.Tick -= OnPrefsTick;
        _prefsTimer.Tick += OnPrefsTick;
        // Stop then Start restarts the 400 ms countdown, so the save lands 400 ms after the last
        // call in a burst.
        _prefsTimer.Stop();
        _prefsTimer.Start();
    }

    private void OnPrefsTick(object sender, object e)
    {
        // Stopping first makes each burst of calls end in a single save.
        _prefsTimer?.Stop();
        _prefs.Save();
    }

    private void TryTitleBar()
    {
        try
        {
            // Content is drawn under the title bar, so AppTitleBar becomes the drag area and its
            // controls need passthrough regions.
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);
            // Buttons move when the bar resizes, so passthrough regions are recomputed on every
            // size change.
            AppTitleBar.SizeChanged += (_, _) => SetTitleBarPassthrough();
        }
        catch
        {
        }
    }

    // The title bar is a drag region: its buttons and search box get clicks only where they are
    // marked passthrough.
    private void SetTitleBarPassthrough()
    {
        try
        {
            if (_appWindow is null || AppTitleBar.XamlRoot is null) return;
            // Element bounds are in effective pixels but region rectangles are in physical pixels,
            // so each bound is scaled; at scale 1.5 a button at x 40 and 32 wide becomes x 60 and
            // 48 wide.
            var scale = AppTitleBar.XamlRoot.RasterizationScale;
            // Only buttons in the bar's first StackPanel, plus the search box, get passthrough; if
            // there is no StackPanel, First throws and the catch leaves the regions unchanged.
            var controls = AppTitleBar.Children.OfType<StackPanel>().First().Children.OfType<Button>().Cast<FrameworkElement>().Append(SearchBox);
            var rects = controls.Select(c =>
            {
                var r = c.TransformToVisual(null).TransformBounds(new Windows.Foundation.Rect(0, 0, c.ActualWidth, c.ActualHeight));
                return new Windows.Graphics.RectInt32((int)(r.X * scale), (int)(r.Y * scale), (int)(r.Width * scale), (int)(r.Height * scale));
            }).ToArray();
            // Setting the rectangles replaces the previous passthrough set.
            Microsoft.UI.Input.InputNonClientPointerSource.GetForWindowId(_appWindow.Id)
                .SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Passthrough, rects);
        }
        catch
        {
        }
    }

    private void TryIcon()
    {
        try
        {
            var id = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            var appWindow = AppWindow.GetFromWindowId(id);
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "seltania.ico");
            // A missing icon file leaves the default icon; a missing mark image leaves TitleMark
            // empty.
            if (File.Exists(iconPath))
            {
                appWindow?.SetIcon(iconPath);
            }

            var markPath = Path.Combine(AppContext.BaseDirectory, "Assets", "seltania-kite.png");
            if (File.Exists(markPath))
            {
                TitleMark.Source = new BitmapImage(new Uri(markPath));
            }
        }
        catch
        {
        }
    }

    private void EnsureLists()
    {
        // Binding is done once, from the first Refresh; later refreshes change collection contents
        // only.
        if (_listsBound)
        {
            return;
        }
        FolderTree.ItemsSource = _folders;
        ThreadList.ItemsSource = _threads;
        ContactList.ItemsSource = _contacts;
        ChatThreads.ItemsSource = _chats;
        ChatMessages.ItemsSource = _chatMessages;
        EventList.ItemsSource = _events;
        CalendarGrid.ItemsSource = _days;
        MessageStack.ItemsSource = _cards;
        _listsBound = true;
    }

    private void RequestRefresh()
    {
        // While messages are being marked read, requests are dropped, not queued.
        if (_markingRead)
        {
            return;
        }
        if (_refreshing)
        {
            // Any number of requests during a refresh collapse into the single extra pass that
            // Refresh schedules in its finally block.
            _refreshQueued = true;
            return;
        }
        Refresh();
    }

    private void PaintStatus()
    {
        var err = Session?.Error;
        // A session error takes the footer over the hub's general status text.
        StatusFooter.Text = string.IsNullOrEmpty(err) ? _hub.FooterStatus : err;
        UndoButton.Visibility = Session?.CanUndoSend == true ? Visibility.Visible : Visibility.Collapsed;
        UndoToastText.Text = Session?.Status ?? "";
        UndoToast.Visibility = Session?.CanUndoSend == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        EmptyTrashButton.Visibility = Session?.Folder == "trash" ? Visibility.Visible : Visibility.Collapsed;
        CountFooter.Text = Session is null ? "" : $"Items: {Session.Store.Messages.Count}";
        UnreadFooter.Text = Session is null ? "" : $"Unread: {Session.UnreadCount}";
        if (Session is not null && _hub.ActiveSpace == "mail")
        {
            var unread = Session.UnreadCount;
            // The unread count is written into the title only while the mail space is shown, for
            // example "(3) RenteMex".
            Title = unread > 0 ? $"({unread}) RenteMex" : "RenteMex";
        }
        // InitialsOf falls back from display name to address to a fixed letter when there is no
        // session.
        ProfileGlyph.Text = InitialsOf(Session?.DisplayName ?? Session?.Address ?? "Q");
        PaintCall();
        if (Session is not null)
        {
            // Counts are written onto existing folder rows in place, without rebuilding the tree:
            // folder rows of the active account get folder counts, and account rows of live
            // sessions get unread totals.
            var counts = Session.FolderCounts();
            foreach (var item in _folders.Where(f => !f.IsAccount && f.AccountId == Session.AccountId))
            {
                var n = counts.GetValueOrDefault(item.Folder);
                item.CountText = n > 0 ? n.ToString() : "";
            }
            foreach (var item in _folders.Where(f => f.IsAccount && _hub.Sessions.TryGetValue(f.AccountId, out _)))
            {
                var s = _hub.Sessions[item.AccountId];
                item.CountText = s.UnreadCount > 0 ? s.UnreadCount.ToString() : "";
            }
        }
    }

    private void Refresh()
    {
        // Re-entry is refused; outside callers go through RequestRefresh, which queues a later
        // pass instead.
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        // Selection handlers are detached so that selections set by the rebuilds below do not run
        // folder or thread selection again; finally reattaches them even if a rebuild throws.
        FolderTree.SelectionChanged -= OnFolderSelected;
        ThreadList.SelectionChanged -= OnThreadSelected;
        try
        {
            EnsureLists();
            PaintStatus();
            var space = _hub.ActiveSpace;
            // A null or empty space is treated as mail; only the active space is rebuilt.
            if (space is "mail" or "" or null)
            {
                RebuildFolders();
                RebuildThreads();
                RebuildReading();
            }
            if (space == "contacts")
            {
                PaintContactsAccounts();
                RebuildContacts();
            }
            if (space == "messages")
            {
                RebuildChat();
            }
            if (space == "calendar")
            {
                PaintCalendarAccounts();
                RebuildCalendar();
            }
            if (space == "settings")
            {
                RebuildSettings();
            }
            // While File shows, the hub is mail: applying it would close the backstage.
            if (FileBackstage.Visibility != Visibility.Visible) ApplySpace(space);
            PaintRibbon();
            if (FileBackstage.Visibility == Visibility.Visible)
            {
                PaintFileInfo();
            }
        }
        finally
        {
            FolderTree.SelectionChanged += OnFolderSelected;
            ThreadList.SelectionChanged += OnThreadSelected;
            _refreshing = false;
            if (_refreshQueued)
            {
                _refreshQueued = false;
                // The queued pass is enqueued rather than called, so it runs after the current
                // dispatcher work and after _refreshing has been cleared.
                _ui.TryEnqueue(Refresh);
            }
        }
    }

    private void RebuildFolders()
    {
        var keepAccount = Session?.AccountId;
        // With no session the folder defaults to "inbox", which only affects which row would be
        // selected.
        var keepFolder = Session?.Folder ?? "inbox";
        // Open the active mailbox on first paint only; never override a disclosure
        // triangle the user has already closed.
        if (!_folderExpandInitialized && !string.IsNullOrEmpty(keepAccount))
        {
            _expandedAccounts.Add(keepAccount);
            _folderExpandInitialized = true;
        }
        var tree = new List<FolderItem>();
        foreach (var account in _hub.Accounts)
        {
            var live = _hub.Sessions.TryGetValue(account.AccountId, out var session);
            var expanded = _expandedAccounts.Contains(account.AccountId);
            // An account row is selected only when the active session has an empty folder;
            // otherwise a folder row under it carries the selection.
            var isActive = account.AccountId == keepAccount;
            tree.Add(new FolderItem
            {
                Title = account.Address + (live ? "" : "  (locked)"),
                AccountId = account.AccountId,
                Folder = "",
                IsAccount = true,
                IsExpanded = expanded,
                Indent = 0,
                CountText = live && session!.UnreadCount > 0 ? session.UnreadCount.ToString() : "",
                IsSelected = isActive && string.IsNullOrEmpty(keepFolder)
            });
            if (!expanded)
            {
                continue;
            }
            // A locked account has no session yet; show a row that explains why
            // its folder list is still empty.
            if (!live || session is null)
            {
                tree.Add(new FolderItem { Title = "Unlock to open folders", AccountId = account.AccountId, Folder = "", IsHeader = true, Indent = 1 });
                continue;
            }
            var counts = session.FolderCounts();
            tree.Add(new FolderItem { Title = "Favorites", AccountId = account.AccountId, Folder = "", IsHeader = true, Indent = 1 });
            foreach (var folder in new[] { "inbox", "sent", "drafts", "trash" })
            {
                var n = counts.GetValueOrDefault(folder);
                // Inbox shows a plain count and the other favorites show it in brackets, for
                // example 3 drafts show "[3]" while 3 in inbox shows "3".
                tree.Add(new FolderItem { Title = OutlookLabel(folder), AccountId = account.AccountId, Folder = folder, Indent = 2, CountText = n > 0 ? (folder == "inbox" ? n.ToString() : "[" + n + "]") : "", IsSelected = isActive && folder == keepFolder });
            }
            tree.Add(new FolderItem { Title = "Folders", AccountId = account.AccountId, Folder = "", IsHeader = true, Indent = 1 });
            foreach (var folder in new[] { "unread", "scheduled", "starred", "snoozed", "archive", "junk" })
            {
                var n = counts.GetValueOrDefault(folder);
                tree.Add(new FolderItem { Title = OutlookLabel(folder), AccountId = account.AccountId, Folder = folder, Indent = 2, CountText = n > 0 ? n.ToString() : "", IsSelected = isActive && folder == keepFolder });
            }
            // User folders are keyed "custom:" plus their id, the same key FolderCounts and
            // Session.Folder use; folders with reserved names are skipped so they do not repeat
            // built-in rows.
            foreach (var userFolder in session.Store.Folders.Where(f => !MailSession.IsReservedFolderName(f.Name)))
            {
                var key = "custom:" + userFolder.Id;
                var n = counts.GetValueOrDefault(key);
                tree.Add(new FolderItem { Title = userFolder.Name, AccountId = account.AccountId, Folder = key, Indent = 2, CountText = n > 0 ? n.ToString() : "", IsSelected = isActive && key == keepFolder });
            }
        }
        // SameFolder and CopyFolder merge the new rows into the bound collection instead of
        // replacing it.
        SyncCollection(_folders, tree, SameFolder, CopyFolder);
        FolderItem? selected = null;
        // Expanding a second mailbox must not steal focus from the one that is
        // actually open; prefer its folder row, fall back to its mailbox row.
        if (!string.IsNullOrEmpty(keepAccount) && _expandedAccounts.Contains(keepAccount))
        {
            selected = _folders.FirstOrDefault(i => !i.IsAccount && !i.IsHeader && i.AccountId == keepAccount && i.Folder == keepFolder);
        }
        // Falls back to the account row when the active account is collapsed or its folder row is
        // not in the tree.
        selected ??= _folders.FirstOrDefault(i => i.IsAccount && i.AccountId == keepAccount);
        if (selected is not null)
        {
            FolderTree.SelectedItem = selected;
        }
    }

    private void RebuildThreads()
    {
        PaintFilterChips();
        var rows = new List<ConversationItem>();
        if (Session is null)
        {
            SyncCollection(_threads, rows, SameThread, CopyThread);
            ListCount.Text = "";
            return;
        }
        // The drafts folder lists drafts from VisibleDrafts rather than conversations, with no
        // filters, sorting or date headers.
        if (Session.Folder == "drafts")
        {
            foreach (var d in Session.VisibleDrafts)
            {
                rows.Add(new ConversationItem
                {
                    ThreadId = d.Id,
                    From = string.IsNullOrWhiteSpace(d.To) ? "(no recipients)" : d.To,
                    Subject = string.IsNullOrWhiteSpace(d.Subject) ? "(no subject)" : d.Subject,
                    Preview = HtmlText.Strip(d.Html),
                    When = When(d.UpdatedAt),
                    Initials = InitialsOf(d.To),
                    Draft = d
                });
            }
        }
        else
        {
            // Filters are combined with AND, so unread-only plus flagged-only shows conversations
            // that are both.
            var items = Session.VisibleConversations.AsEnumerable();
            if (_unreadOnly)
            {
                items = items.Where(c => c.Unread);
            }
            if (_flaggedOnly)
            {
                items = items.Where(c => c.Starred);
            }
            if (_attachOnly)
            {
                // A conversation counts as having attachments if any stored message with its
                // thread key has at least one.
                items = items.Where(c => Session.Store.Messages.Any(m => m.ThreadKey == c.ThreadId && m.Attachments.Count > 0));
            }
            if (_focusedInbox)
            {
                // Focused inbox keeps conversations that are unread or starred.
                items = items.Where(c => c.Unread || c.Starred);
            }
            // Date order is newest first by default and reverse makes it oldest first; for sender
            // and subject, reverse means descending.
            items = _arrange switch
            {
                "from" => _reverseSort ? items.OrderByDescending(c => c.FromLine) : items.OrderBy(c => c.FromLine),
                "subject" => _reverseSort ? items.OrderByDescending(c => c.Subject) : items.OrderBy(c => c.Subject),
                _ => _reverseSort ? items.OrderBy(c => c.SortAt) : items.OrderByDescending(c => c.SortAt)
            };
            // A header row is added whenever the date group changes from the previous item, so
            // with sender or subject order the same group title can appear more than once.
            string? group = null;
            foreach (var c in items)
            {
                var g = DateGroup(c.SortAt);
                if (g != group)
                {
                    rows.Add(new ConversationItem { ThreadId = "group:" + g, IsHeader = true, GroupTitle = g });
                    group = g;
                }
                rows.Add(new ConversationItem
                {
                    ThreadId = c.ThreadId,
                    From = c.FromLine,
                    Subject = c.Subject,
                    Preview = c.Preview,
                    When = When(c.SortAt),
                    CountText = c.Count > 1 ? c.Count.ToString() : "",
                    Unread = c.Unread,
                    Starred = c.Starred,
                    Initials = InitialsOf(c.FromLine),
                    AliasText = c.AliasChip,
                    Conversation = c
                });
            }
        }
        SyncCollection(_threads, rows, SameThread, CopyThread);
        // Header rows are excluded from the count shown beside the list.
        var shown = rows.Count(r => !r.IsHeader);
        ListCount.Text = shown == 0 ? "" : shown.ToString();
        // Drafts never show the empty-state panel, even when there are no drafts.
        ListEmptyState.Visibility = Session.Folder == "drafts" || shown > 0 ? Visibility.Collapsed : Visibility.Visible;
        if (shown == 0 && Session.Folder != "drafts")
        {
            ListEmptyTitle.Text = EmptyTitle(Session.Folder);
            ListEmptyDetail.Text = EmptyDetail(Session.Folder);
        }
        // The previous thread is reselected if it is still listed; when called from Refresh the
        // selection handler is detached, so this does not run thread selection again.
        if (!string.IsNullOrEmpty(_selectedThreadId))
        {
            var keep = _threads.FirstOrDefault(r => r.ThreadId == _selectedThreadId);
            if (keep is not null && ThreadList.SelectedItem != keep)
            {
                ThreadList.SelectedItem = keep;
            }
        }
    }
}
