/*
 * Declares a part of the main window class that holds only state: a UI dispatcher queue, the
 * current selection, list filter and sort flags, refresh and sync flags, timers, pending update
 * and call window references, and fixed calendar grid sizes.
 */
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
    /// Readonly, so it can only be assigned in a constructor or initializer and then stays fixed
    /// for the window's lifetime.
    /// </summary>
    private readonly DispatcherQueue _ui;
    private MailConversation? _selected;
    private MailDraft? _selectedDraft;
    /// <summary>
    /// Starts as an empty string rather than null, as does _selectedContactAddress.
    /// </summary>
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
    /// If each hour row is CalHour tall, 24 rows at 84 give a full day height of 2016.
    /// </summary>
    private const int CalHours = 24;
    private Grid? _timedHeaderGrid;
}
