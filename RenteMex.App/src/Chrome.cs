using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RenteMex.Vault;

namespace RenteMex.App;

/// <summary>Column widths and ribbon labels for the window width.</summary>
internal static class ChromeLayout
{
    /// <summary>Folder and mail-list widths; the reading pane takes the rest.</summary>
    public static (double Folder, double List) ColumnsFor(double width) =>
        width < 1100 ? (190, 300) : width < 1400 ? (220, 360) : (250, 420);

    /// <summary>Below this width the secondary ribbon commands drop their labels.</summary>
    public static bool NarrowRibbon(double width) => width < 1250;
}

/// <summary>The Help ribbon's topics.</summary>
internal static class Help
{
    public static (string Title, string Body) Find(string tag) => tag.ToLowerInvariant() switch
    {
        "shortcuts" => ("Keyboard shortcuts",
            "N or Ctrl+N  new mail\nCtrl+R  reply\nJ / K  next / previous conversation\nE or A  archive\nDelete  delete\n"
            + "S  flag\nU  read / unread\nCtrl+A  select all\nF5  send / receive\nCtrl+F, F3 or /  search\nC  chat"),
        "about" => ("About",
            $"RenteMex {Endpoints.AppVersion}\nEnd-to-end encrypted mail, chat, calendar and calls.\n"
            + "Mail between SELTANIA addresses is encrypted on this device before it leaves."),
        _ => ("Getting started",
            "Add an account from File > Add account. Folders are on the left, the conversation list in the "
            + "middle and the reading pane on the right. Switch to Calendar, People, Chat and Settings at the bottom."),
    };
}

/// <summary>Shows content in a small window of its own.</summary>
internal static class ContentWindow
{
    /// <summary>Completes when the window is closed.</summary>
    public static Task ShowAsync(string title, UIElement content)
    {
        var closed = new TaskCompletionSource();
        var window = new Window { Title = title, Content = new ScrollViewer { Content = content, Padding = new Thickness(16) } };
        window.Closed += (_, _) => closed.TrySetResult();
        window.Activate();
        return closed.Task;
    }
}

/// <summary>HTML from a rich edit box, through its RTF.</summary>
internal static class RichHtml
{
    public static string From(RichEditBox box)
    {
        box.Document.GetText(TextGetOptions.FormatRtf, out var rtf);
        return HtmlText.FromRtf(rtf);
    }
}
