using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using RenteMex.Vault;
using RenteMex.Updates;

namespace RenteMex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Being readonly, this queue can be set only in a constructor or initializer. WinUI elements
    /// may be touched only on the thread that owns their dispatcher queue.
    /// </summary>
    private readonly DispatcherQueue _ui;
    private MailConversation? _selected;
    private MailDraft? _selectedDraft;
    private string _selectedThreadId = "";
    private string _selectedContactAddress = "";
    private bool _refreshing;
    private bool _refreshQueued;
    private bool _listsBound;
    private bool _markingRead;
    private bool _unreadOnly;
    private bool _flaggedOnly;
    private bool _attachOnly;
    private bool _focusedInbox;
    private bool _reverseSort;
    private bool _tightSpacing;
    private bool _folderExpandInitialized;
    private string _lastAnimatedSpace = "";
    private bool _syncInFlight;
    private CancellationTokenSource? _errorToastTimer;
    private FolderItem? _dropTarget;
    private bool _prefsReady;
    private AppWindow? _appWindow;
    private DispatcherTimer? _prefsTimer;
    private DesktopReleaseOffer? _pendingUpdate;
    private bool _updateBusy;
    private CallWindow? _callWindow;

    // Calendar day/week grid geometry.
    private const double CalHour = 84;
    private const double CalGutter = 56;
    /// <summary>
    /// With CalHour, a whole day of 24 hours spans 24 × 84 = 2016, so changing either constant
    /// changes the full grid extent.
    /// </summary>
    private const int CalHours = 24;
    /// <summary>
    /// Nullable, so it stays null until a header grid is assigned; check before use.
    /// </summary>
    private Grid? _timedHeaderGrid;

    // Named parts of the window layout.
    private Grid AppTitleBar;
    /// <summary>
    /// None of these layout fields has an initializer, so each holds null until assigned, and
    /// reading one before that throws NullReferenceException.
    /// </summary>
    private StackPanel MailMenuRow;
    private Border RibbonBar;
    private Grid FileBackstage;
    private Grid MailWorkspace;
    private Grid ContactsWorkspace;
    private Grid ChatWorkspace;
    private Grid CalendarWorkspace;
    private ScrollViewer SettingsWorkspace;
    private Border UpdateBanner;
    private Border CallBanner;
    private TextBlock StatusFooter;
    private TextBlock CountFooter;
    private TextBlock UnreadFooter;
    private Button MailSpace;
    private Button CalendarSpace;
    private Button ContactsSpace;
    private Button ChatSpace;
    private Button SettingsSpace;
    private TextBlock CallStatus;
    private Button UpdateNowButton;
    private Button UpdateLaterButton;
    private TextBlock UpdateBannerTitle;
    private TextBlock UpdateBannerNotes;
    private TextBlock UpdateBannerStatus;
    private TextBlock SettingsAccount;
    private ListView AccountList;
    private TextBlock BackupStatus;
    private Image QrImage;
    private TextBlock QrStatus;
    private ListView RuleList;
    private TextBox RuleFrom;
    private TextBox RuleMove;
    private ListView BlockedList;
    private TextBox BlockAddress;
    private CheckBox AutoTrash;
    private ListView AliasList;
    private TextBox AliasName;
    private TextBox AliasLocal;
    private ColumnDefinition AgendaColumn;
    private TextBlock CalendarDayTitle;
    private ListView EventList;
    private Grid MonthWeekdays;
    private Grid HourGrid;
    private GridView CalendarGrid;
    private Grid AllDayArea;
    private ScrollViewer HourScroller;
    private Canvas HourCanvas;
    private ComboBox CalendarAccountBox;
    private TextBlock CalendarTitle;
    private Button CalMonthBtn;
    private Button CalWeekBtn;
    private Button CalFullWeekBtn;
    private Button CalDayBtn;
    private Button CalAgendaBtn;
    private ListView ChatMessages;
    private TextBlock ChatError;
    private TextBox ChatPeer;
    private TextBox ChatText;
    private TextBlock ChatHeader;
    private TextBlock ChatEmpty;
    private ListView ChatThreads;
    private ComboBox ChatAccountBox;
    private StackPanel ContactBlank;
    private ScrollViewer ContactEditor;
    private TextBox ContactNotes;
    private TextBox ContactName;
    private TextBox ContactAddress;
    private TextBox ContactCompany;
    private TextBox ContactPhone;
    private TextBox ContactSearch;
    private ListView ContactList;
    private ComboBox ContactsAccountBox;
    private TextBlock ContactsEmptyHint;
    private ColumnDefinition FolderColumn;
    private ColumnDefinition ListColumn;
    private ColumnDefinition ReadingColumn;
    private WebView2 ReaderWeb;
    private ScrollViewer ReaderFallback;
    private TextBlock ReadFallbackMeta;
    private TextBlock ReadBody;
    private Border ComposeHost;
    private Border UndoToast;
    private Border ErrorToast;
    private TextBlock ErrorToastText;
    private TextBlock UndoToastText;
    private RichEditBox DockBody;
    private TextBlock DockStatus;
    private TextBox DockSubject;
    private TextBox DockCc;
    private TextBox DockTo;
    private TextBlock ComposeTitle;
    private ItemsControl MessageStack;
    private TextBlock ReadSubject;
    private TextBlock ReadMeta;
    private TextBlock ReadLabels;
    private TextBlock ReadAvatar;
    private ListView ThreadList;
    private StackPanel ListEmptyState;
    private TextBlock ListEmptyTitle;
    private TextBlock ListEmptyDetail;
    private TextBlock ListCount;
    private Button ChipAll;
    private Button ChipUnread;
    private Button ChipFlagged;
    private Button ChipAttach;
    private ListView FolderTree;
    private TextBlock FileVacationStatus;
    private TextBlock FileAccountAddress;
    private TextBlock FileAccountKind;
    private TextBlock MailboxUsage;
    private ProgressBar MailboxBar;
    private StackPanel HomeRibbon;
    private StackPanel ViewRibbon;
    private StackPanel HelpRibbon;
    private ToggleButton ReadingToggle;
    private TextBlock SpacingLabel;
    private TextBlock ArrangeLabel;
    private TextBlock FocusedLabel;
    private Button EmptyTrashButton;
    private Button UndoButton;
    private TextBlock SelectionLabel;
    private TextBlock JunkLabel;
    private TextBlock UnsubLabel;
    private TextBlock RecallLabel;
    private TextBlock MuteLabel;
    private TextBlock SnoozeLabel;
    private Button TabFile;
    private Button TabHome;
    private Button TabSend;
    private Button TabView;
    private Button TabHelp;
    private AutoSuggestBox SearchBox;
    private ProgressRing SyncRing;
    private TextBlock ProfileGlyph;
    private Image TitleMark;
    private TextBlock TitleWordmark;
}
