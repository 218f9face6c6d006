using Microsoft.UI.Xaml;
using RenteMex.Session;

namespace RenteMex.App;

// Calls are signalled through the library (invite, accept, decline, end); no media runs here.
public sealed partial class MainWindow
{
    /// <summary>The account with a call in progress, the active account first.</summary>
    private MailSession? CallSession =>
        Session?.ActiveCall is not null ? Session : _hub.Sessions.Values.FirstOrDefault(s => s.ActiveCall is not null);

    private void OnVoiceCall(object sender, RoutedEventArgs e) => StartCall("voice");

    private void OnVideoCall(object sender, RoutedEventArgs e) => StartCall("video");

    // Calls the open conversation: a peer address, or a group id for a conference.
    private async void StartCall(string kind)
    {
        var s = ChatSession;
        if (s is null) { await NeedAccount(); return; }
        var peer = string.IsNullOrWhiteSpace(ChatPeer.Text) ? (ChatThreads.SelectedItem as SimpleRow)?.Id : ChatPeer.Text.Trim();
        ChatError.Visibility = Visibility.Collapsed;
        try
        {
            await s.StartCallAsync(peer ?? "", kind);
        }
        catch (Exception ex)
        {
            ChatError.Text = ex.Message;
            ChatError.Visibility = Visibility.Visible;
            ShowErrorToast(ex.Message);
        }
        PaintCall();
    }

    private async void OnEndCall(object sender, RoutedEventArgs e)
    {
        try
        {
            if (CallSession is { } s) await s.EndCallAsync();
        }
        catch (Exception ex) { ShowErrorToast(ex.Message); }
        PaintCall();
    }

    /// <summary>The call banner and the call window follow the call in progress; both go when it ends.</summary>
    private void PaintCall()
    {
        var s = CallSession;
        var call = s?.ActiveCall;
        CallBanner.Visibility = call is null ? Visibility.Collapsed : Visibility.Visible;
        if (s is null || call is null)
        {
            _callWindow?.Close();
            return;
        }
        CallStatus.Text = string.IsNullOrEmpty(s.Status) ? $"{call.Kind} call · {call.Peer}" : s.Status;
        if (_callWindow is null)
        {
            var window = new CallWindow(s);
            window.Closed += (_, _) => { if (ReferenceEquals(_callWindow, window)) _callWindow = null; };
            _callWindow = window;
            window.Activate();
        }
        _callWindow.Paint();
    }
}
