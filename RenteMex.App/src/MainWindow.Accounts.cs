using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RenteMex.Session;

namespace RenteMex.App;

public sealed partial class MainWindow
{
    // Set while an account box is filled in code, so its SelectionChanged handler ignores it.
    private bool _paintingAccounts;

    /// <summary>
    /// One dialog for the hub's three ways in: create a SELTANIA address from recovery words the
    /// user types, recover one from its words, or sign in to a hosted domain. A failure keeps the
    /// dialog open with the library's message.
    /// </summary>
    private async void OnAddAccount(object sender, RoutedEventArgs e)
    {
        var mode = new ComboBox
        {
            Header = "Account",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { "Create a SELTANIA address", "Recover with recovery words", "Sign in to a hosted domain" },
            SelectedIndex = 0,
        };
        var words = new TextBox { Header = "Recovery words", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 80 };
        var user = new TextBox { Header = "Username" };
        var name = new TextBox { Header = "Display name" };
        var premium = new TextBox { Header = "Premium code (optional)" };
        var domain = new TextBox { Header = "Domain", PlaceholderText = "example.com" };
        var password = new PasswordBox { Header = "Password" };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Firebrick), Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 8, MinWidth = 360 };
        foreach (var field in new FrameworkElement[] { mode, words, user, name, premium, domain, password, error }) panel.Children.Add(field);
        void ShowFields()
        {
            int m = mode.SelectedIndex;
            words.Visibility = m != 2 ? Visibility.Visible : Visibility.Collapsed;
            user.Visibility = m != 1 ? Visibility.Visible : Visibility.Collapsed;
            name.Visibility = premium.Visibility = m == 0 ? Visibility.Visible : Visibility.Collapsed;
            domain.Visibility = password.Visibility = m == 2 ? Visibility.Visible : Visibility.Collapsed;
        }
        mode.SelectionChanged += (_, _) => ShowFields();
        ShowFields();
        var dlg = new ContentDialog
        {
            Title = "Add account",
            Content = new ScrollViewer { Content = panel },
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        dlg.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            error.Visibility = Visibility.Collapsed;
            try
            {
                await (mode.SelectedIndex switch
                {
                    // Blank words would make an account that anyone can recover.
                    not 2 when string.IsNullOrWhiteSpace(words.Text) => throw new SeltaniaException("Enter the recovery words."),
                    0 => _hub.CreateMeshAsync(words.Text.Trim(), user.Text.Trim(), name.Text.Trim(),
                        string.IsNullOrWhiteSpace(premium.Text) ? null : premium.Text.Trim()),
                    1 => _hub.RecoverMeshAsync(words.Text.Trim()),
                    _ => _hub.AddHostedAsync(domain.Text.Trim(), user.Text.Trim(), password.Password),
                });
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            deferral.Complete();
        };
        // The hub selects the new account; the other account's open message closes.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        _selected = null; _selectedDraft = null; _selectedThreadId = "";
        ApplySpace("mail");
        RequestRefresh();
    }

    // Removes the account picked in the Settings list (same order as _hub.Accounts), else the
    // active one, after a confirmation.
    private async void OnRemoveAccount(object sender, RoutedEventArgs e)
    {
        int i = AccountList.SelectedIndex;
        var record = i >= 0 && i < _hub.Accounts.Count
            ? _hub.Accounts[i]
            : _hub.Accounts.FirstOrDefault(a => a.AccountId == Session?.AccountId);
        if (record is null) return;
        if (!await Confirm("Remove account", $"Remove {record.Address} from this PC? Its mail stored here is deleted; the mailbox itself stays.", "Remove")) return;
        _hub.Remove(record.AccountId);
    }

    /// <summary>Fills an account box with the open accounts' addresses, keeping its choice, else the active account.</summary>
    private void PaintAccountBox(ComboBox box)
    {
        var addresses = _hub.Sessions.Values.Select(s => s.Address).ToList();
        var keep = box.SelectedItem as string;
        _paintingAccounts = true;
        try
        {
            if (box.ItemsSource is not List<string> shown || !shown.SequenceEqual(addresses)) box.ItemsSource = addresses;
            var pick = keep is not null && addresses.Contains(keep) ? keep : Session?.Address;
            if (!Equals(box.SelectedItem, pick)) box.SelectedItem = pick;
        }
        finally { _paintingAccounts = false; }
    }

    /// <summary>The session picked in an account box, else the active one.</summary>
    private MailSession? SessionFor(ComboBox box) =>
        _hub.Sessions.Values.FirstOrDefault(s => s.Address == box.SelectedItem as string) ?? Session;
}
