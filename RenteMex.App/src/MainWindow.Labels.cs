/*
 * Event handlers for the main window's calendar, help and label commands. Calendar export and
 * import move events between the calendar session's store and a .ics file chosen in a system file
 * picker. The label handlers change the mail session's non-reserved folders, or move the selected
 * conversations into one, through dialogs. Every handler stops first when its session is missing.
 * After a change to the store, Refresh is called so the view matches the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RenteMex.Calendar;
using RenteMex.Session;
using RenteMex.Vault;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace RenteMex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Writes all calendar events of the current calendar session to a .ics file, titled with the
    /// account address.
    /// </summary>
    private async void ExportCal_Click(object sender, RoutedEventArgs e)
    {
        var session = CalendarSession;
        if (session is null)
        {
            await NeedAccount();
            return;
        }
        var picker = new FileSavePicker { SuggestedFileName = "seltania-calendar.ics" };
        picker.FileTypeChoices.Add("iCalendar", new List<string> { ".ics" });
        // A desktop WinUI picker has no window of its own, so it must be bound to this window's
        // handle before it is shown.
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker, so nothing is written.
        if (file is null) return;
        await FileIO.WriteTextAsync(file, Ics.Build(session.Store.CalendarEvents, $"{session.Address} calendar"));
        StatusFooter.Text = "Calendar exported.";
    }

    /// <summary>
    /// The clicked element's Tag chooses the action. A missing sender or Tag falls back to
    /// "shortcuts", which shows the key list.
    /// </summary>
    private async void Shortcuts_Click(object sender, RoutedEventArgs e)
    {
        string tag = (sender as FrameworkElement)?.Tag?.ToString() ?? "shortcuts";
        if (tag == "support")
        {
            // A failure to start a mail client is swallowed, so this button simply does nothing
            // then.
            try { await Launcher.LaunchUriAsync(new Uri("mailto:support@mail.example")); }
            catch { }
            return;
        }
        var dlg = new ContentDialog
        {
            Title = "Keys",
            Content = "Ctrl+N new mail\nCtrl+R reply\nDelete trash\nA archive\nS star\nU unread\nCtrl+A select all\nF5 send/receive\n/ search",
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot,
        };
        await dlg.ShowAsync();
    }

    private async void ImportCal_Click(object sender, RoutedEventArgs e)
    {
        var session = CalendarSession;
        if (session is null)
        {
            await NeedAccount();
            return;
        }
        var picker = new FileOpenPicker { FileTypeFilter = { ".ics" } };
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        var text = await FileIO.ReadTextAsync(file);
        int imported = 0;
        // Every parsed event goes into the "personal" calendar through an upsert, and `imported` counts
        // each event handed over.
        foreach (var ev in Ics.Parse(text, "personal")) { session.UpsertCalendar(ev); imported++; }
        // The count decides the message: 1 gives "Imported 1 event.", 3 gives "Imported 3
        // events.", 0 gives the no-events text.
        StatusFooter.Text = imported > 0 ? $"Imported {imported} event{(imported == 1 ? "" : "s")}." : "No events in that file.";
        Refresh();
    }

    private async void ManageLabels_Click(object sender, RoutedEventArgs e)
    {
        if (Session is null)
        {
            await NeedAccount();
            return;
        }

        // System folders are left out, so only user labels can be renamed or removed here.
        var labels = Session.Store.Folders.Where(f => !MailSession.IsReservedFolderName(f.Name)).ToList();
        if (labels.Count == 0)
        {
            await new ContentDialog { Title = "Labels", Content = "No labels on this mailbox yet. Use New label.", CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
            return;
        }

        // The ListView shows names in the same order as `labels`, so its SelectedIndex indexes
        // that list directly.
        var list = new ListView
        {
            ItemsSource = labels.Select(f => f.Name).ToList(),
            Height = 220,
            SelectionMode = ListViewSelectionMode.Single,
        };
        var dlg = new ContentDialog
        {
            Title = $"Labels on {Session.Address}",
            Content = list,
            PrimaryButtonText = "Rename",
            SecondaryButtonText = "Delete",
            CloseButtonText = "Done",
            XamlRoot = Content.XamlRoot,
        };
        var result = await dlg.ShowAsync();
        // The selection is read after the dialog closes. With nothing selected, every button ends
        // the handler without a change.
        if (list.SelectedIndex < 0 || list.SelectedIndex >= labels.Count) return;
        var selected = labels[list.SelectedIndex];

        if (result == ContentDialogResult.Primary)
        {
            var box = new TextBox { Text = selected.Name };
            var rename = new ContentDialog { Title = "Rename label", Content = box, PrimaryButtonText = "Save", CloseButtonText = "Cancel", XamlRoot = Content.XamlRoot };
            // An empty or blank new name is ignored, as if Cancel had been pressed.
            if (await rename.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text))
            {
                // The session may reject the new name. Its exception message is then shown in a
                // dialog, and the view is not refreshed.
                try { Session.RenameFolder(selected.Id, box.Text.Trim()); Refresh(); }
                catch (Exception renameError)
                {
                    await new ContentDialog { Title = "Label", Content = renameError.Message, CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
                }
            }
        }
        else if (result == ContentDialogResult.Secondary)
        {
            Session.RemoveFolder(selected.Id);
            Refresh();
        }
    }

    /// <summary>
    /// With no session or no selected item, this handler returns without asking for an account.
    /// </summary>
    private async void MoveToLabel_Click(object sender, RoutedEventArgs e)
    {
        if (Session is null || _selected is null) return;

        var box = new TextBox { PlaceholderText = "Label name (creates if needed)" };
        var dlg = new ContentDialog
        {
            Title = "Move to label",
            Content = box,
            PrimaryButtonText = "Move",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot,
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(box.Text)) return;
        string name = box.Text.Trim();

        // A name matching a system folder is rejected before any lookup, so a label can't shadow a
        // system folder.
        if (MailSession.IsReservedFolderName(name))
        {
            await new ContentDialog { Title = "Label", Content = "That name is already a system folder. Pick something else.", CloseButtonText = "OK", XamlRoot = Content.XamlRoot }.ShowAsync();
            return;
        }

        // An existing folder is matched case-insensitively, so "Work" reuses a folder named
        // "work".
        var target = Session.Store.Folders.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            Session.CreateFolder(name);
            // The folder just created is taken as the last entry in the store's folder list.
            target = Session.Store.Folders.Last();
        }

        // Rows that carry a draft are skipped, so only conversations get the label. A move, not a
        // toggle: conversations that already carry the label keep it.
        Session.MoveThreads(SelectedRows().Where(r => r.Draft is null).Select(r => r.ThreadId), "custom:" + target.Id);
        Refresh();
    }
}
