using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using RenteMex.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Networking.Connectivity;

namespace RenteMex.App;

/// <summary>
/// The shell: one workspace per requested space, the ribbon, and every command wired
/// to the core.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Draws content into the title bar area, so AppTitleBar must be set as the drag region or
        // the window can't be moved.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        AccountState = AccountStore.Load();
        // MailFacade takes AccountState, so the load must run first.
        MailFacade = new MailFacade(AccountState);

        // Handlers are attached before the background tasks start, so their earliest events are
        // caught.
        Activated += OnActivated;
        ThreadList.Items.VectorChanged += (_, _) => UpdateStatus();
        MessageStack.Items.VectorChanged += (_, _) => UpdateSelectionStates();
        Chat.Store.SnapshotChanged += OnChatSnapshot;
        Calls.StateChanged += OnCallState;
        NetworkInformation.NetworkStatusChanged += OnNetworkStatus;
        // These tasks run without being awaited.
        _ = RefreshAsync();
        _ = CheckForUpdatesAsync(initial: true);
        _ = StartChatAsync();
        _ = RestoreHostedRoomAsync();
        _ = StartSyncLoopAsync();
    }
}
