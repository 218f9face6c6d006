/*
 * Shows one call of a MailSession in its own window and lets the user answer, refuse or hang up
 * through the session. Each button runs its session call through Run, which repaints when the call
 * succeeds. Paint reads the session's active call every time and closes the window when there is
 * none, so the same Paint serves both the first draw and every later state change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RenteMex.Session;

namespace RenteMex.App;

/// <summary>
/// The call in progress: who and its state, Accept and Decline while an incoming call rings,
/// else End call. It closes once the session has no call.
/// </summary>
public sealed class CallWindow : Window
{
    private readonly MailSession _session;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _accept = new() { Content = "Accept" };
    private readonly Button _decline = new() { Content = "Decline" };
    private readonly Button _end = new() { Content = "End call" };

    public CallWindow(MailSession session)
    {
        _session = session;
        _accept.Click += async (_, _) => await Run(() => _session.SendCallAcceptAsync());
        _decline.Click += async (_, _) => await Run(() => _session.SendCallDeclineAsync());
        _end.Click += async (_, _) => await Run(() => _session.EndCallAsync());
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(_accept);
        buttons.Children.Add(_decline);
        buttons.Children.Add(_end);
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 16 };
        panel.Children.Add(_status);
        panel.Children.Add(buttons);
        Content = panel;
        // A failed resize is ignored, and the window keeps its default size.
        try { AppWindow.Resize(new Windows.Graphics.SizeInt32(420, 220)); } catch { }
        Paint();
    }

    public void Paint()
    {
        var call = _session.ActiveCall;
        if (call is null) { Close(); return; }
        // Accept and Decline show only for an incoming call that is still ringing; every other
        // state shows End call alone.
        bool ringing = call.Direction == "incoming" && call.Status == "ringing";
        Title = (call.Kind == "video" ? "Video call" : "Voice call") + " · " + call.Peer;
        // A non-empty session status is shown in place of the call's own status.
        _status.Text = string.IsNullOrEmpty(_session.Status) ? call.Status : _session.Status;
        _accept.Visibility = _decline.Visibility = ringing ? Visibility.Visible : Visibility.Collapsed;
        _end.Visibility = ringing ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task Run(Func<Task> action)
    {
        // A failure leaves its message in the status text and skips Paint, which would otherwise
        // overwrite it.
        try { await action(); }
        catch (Exception ex) { _status.Text = ex.Message; return; }
        Paint();
    }
}
