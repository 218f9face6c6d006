/*
 * A WinUI window for composing an outgoing message, filled in from a saved draft, a source message
 * (forward or reply) or a blank start with a signature, and handed to the MailSession. The
 * constructor seeds the fields in order of precedence: a draft wins and returns early, then a
 * source message, and otherwise a signature is appended. Send, schedule and draft save all read
 * the same controls through From, Split and RichHtml.From, and close the window only after the
 * session call returns. _threadId and _draftId are fixed at construction, and _attachments is the
 * one list that draft loading, forwarding, the file picker and PaintAttach all work on. Keyboard
 * shortcuts call the same handlers as the toolbar buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RenteMex.Session;
using RenteMex.Vault;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace RenteMex.App;

public sealed partial class ComposeWindow : Window
{
    private readonly MailSession _session;
    /// <summary>
    /// Taken from the source message's thread key, else the draft's thread, else empty. It is fixed
    /// for the window's lifetime and passed unchanged to every send and draft save.
    /// </summary>
    private readonly string _threadId;
    private readonly string _draftId;
    /// <summary>
    /// Filled from a draft, from cloned forward attachments or from the file picker. Sends receive
    /// this list itself, while drafts receive a copy ([.. _attachments]).
    /// </summary>
    private readonly List<MailAttachment> _attachments = [];
    /// <summary>
    /// Starts true, so the first OnToggleCc call flips it to false and takes the hide branch.
    /// </summary>
    private bool _ccOpen = true;
    private bool _important;

    public ComposeWindow(MailSession session, string mode = "new", MailMessage? source = null, MailDraft? draft = null, string? to = null)
    {
        InitializeComponent();
        _session = session;
        _threadId = source?.ThreadKey ?? draft?.ThreadId ?? "";
        _draftId = draft?.Id ?? ""; // re-editing a draft continues it
        // This title is temporary: every constructor path ends in PaintTitle, which replaces it
        // with one built from the subject.
        Title = mode switch { "forward" => "Fw: Message", "reply" or "replyall" => "Re: Message", "draft" => "Draft", _ => "Untitled - Message" };
        TrySize(920, 680);

        foreach (var address in session.FromAddresses) FromBox.Items.Add(address);
        // If the session has no From addresses, nothing is selected and From() falls back to
        // session.Address, which the placeholder shows.
        if (FromBox.Items.Count > 0) FromBox.SelectedIndex = 0;
        FromBox.PlaceholderText = session.Address;
        // The handler sits on the content root, so shortcuts reach it from any child control that
        // lets the key bubble up.
        if (Content is not null) Content.KeyDown += OnWindowKey;

        // Draft restore returns early, so a draft overrides both source and to, and
        // AppendSignature is never called on this path.
        if (draft is not null)
        {
            SelectFrom(draft.From);
            ToBox.Text = draft.To; CcBox.Text = draft.Cc; BccBox.Text = draft.Bcc;
            SubjectBox.Text = draft.Subject;
            _attachments.AddRange(draft.Attachments);
            PaintAttach();
            // The body is loaded through SetBody with TextSetOptions.None, so the editor receives
            // the text that HtmlText.Strip returns, not HTML.
            SetBody(string.IsNullOrWhiteSpace(draft.Html) ? "" : HtmlText.Strip(draft.Html));
            PaintTitle();
            return;
        }

        // Applied before the source branch: the reply modes overwrite ToBox with the sender, while
        // forward keeps this value.
        if (!string.IsNullOrWhiteSpace(to)) ToBox.Text = to;
        if (source is not null)
        {
            // Any other mode given with a source, including "new" or "draft", takes the reply
            // branch.
            if (mode == "forward")
            {
                // Forward stands alone: no To/Cc seed, just subject and quoted body.
                SubjectBox.Text = source.Subject.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase) ? source.Subject : "Fwd: " + source.Subject;
                SetBody("\r\n\r\n---------- Forwarded message ----------\r\n" + BodyOf(source));
                // Carry its files so the recipient gets a copy.
                foreach (var attachment in source.Attachments) _attachments.Add(CloneAttachment(attachment));
                PaintAttach();
            }
            else
            {
                ToBox.Text = source.FromAddress;
                // Cc gets the original To plus Cc, minus the session's own Address compared
                // case-insensitively. For example, To [me@x, a@x] with Cc [b@x] gives "a@x, b@x".
                if (mode == "replyall") CcBox.Text = string.Join(", ", source.To.Concat(source.Cc).Where(a => !a.Equals(session.Address, StringComparison.OrdinalIgnoreCase)));
                SubjectBox.Text = source.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? source.Subject : "Re: " + source.Subject;
                SetBody("\r\n\r\nOn previous message:\r\n" + BodyOf(source));
            }
            PaintTitle();
            return;
        }
        // Only a message with neither draft nor source reaches this call.
        AppendSignature();
        PaintTitle();
    }

    private void OnWindowKey(object sender, KeyRoutedEventArgs e)
    {
        // Ctrl is read from the current thread's keyboard state at the moment of the key event.
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        if (ctrl && e.Key == Windows.System.VirtualKey.Enter) { OnSend(sender, e); e.Handled = true; return; }
        if (ctrl && e.Key == Windows.System.VirtualKey.S) { OnDraft(sender, e); e.Handled = true; return; }
        if (ctrl && e.Key == Windows.System.VirtualKey.B) { OnBold(sender, e); e.Handled = true; return; }
        if (ctrl && e.Key == Windows.System.VirtualKey.I) { OnItalic(sender, e); e.Handled = true; return; }
        if (ctrl && e.Key == Windows.System.VirtualKey.U) { OnUnderline(sender, e); e.Handled = true; return; }
        if (ctrl && e.Key == Windows.System.VirtualKey.Number2) { OnAttach(sender, e); e.Handled = true; return; }
        // Each shortcut sets Handled so the key goes no further. Escape needs no modifier and
        // starts the discard check without awaiting it.
        if (e.Key == Windows.System.VirtualKey.Escape) { _ = ConfirmDiscardAsync(); e.Handled = true; }
    }

    private void OnDiscard(object sender, RoutedEventArgs e) => _ = ConfirmDiscardAsync();

    private async Task ConfirmDiscardAsync()
    {
        // Nothing written yet: close quietly rather than asking for an empty draft.
        BodyBox.Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out var body);
        if (string.IsNullOrWhiteSpace(ToBox.Text) && string.IsNullOrWhiteSpace(CcBox.Text) && string.IsNullOrWhiteSpace(BccBox.Text)
            && string.IsNullOrWhiteSpace(SubjectBox.Text) && _attachments.Count == 0 && string.IsNullOrWhiteSpace(body)) { Close(); return; }
        var dialog = new ContentDialog
        {
            Title = "Discard message?",
            Content = "This draft and its attachments will be permanently discarded.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content!.XamlRoot,
        };
        // Cancel is the default button. The window closes only on the Primary result.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) Close();
    }

    private void OnToggleFormatting(object sender, RoutedEventArgs e)
    {
        // The new state is derived from the current visibility, and the tooltip follows it.
        var show = FormatGroup.Visibility == Visibility.Collapsed;
        FormatGroup.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(FormatToggle, show ? "Hide formatting" : "Show formatting");
    }

    private void OnSend(object sender, RoutedEventArgs e)
    {
        // Recipients are split on commas and semicolons, and 0 is passed for the time argument
        // where OnSchedule passes Unix milliseconds. If QueueSend throws, the message goes to
        // Status and the window stays open with its contents.
        try { _session.QueueSend(From(), Split(ToBox.Text), Split(CcBox.Text), Split(BccBox.Text), SubjectBox.Text, RichHtml.From(BodyBox), _threadId, _draftId, 0, _attachments, AskConfirmBox.IsChecked == true); Close(); }
        catch (Exception exception) { Status.Text = exception.Message; }
    }

    /// <summary>
    /// A new draft carries an empty _draftId, while a re-edited one carries its own Id. Attachments
    /// are copied into a new list.
    /// </summary>
    private void OnDraft(object sender, RoutedEventArgs e)
    { _session.SaveDraft(new MailDraft { Id = _draftId, ThreadId = _threadId, From = From(), To = ToBox.Text, Cc = CcBox.Text, Bcc = BccBox.Text, Subject = SubjectBox.Text, Html = RichHtml.From(BodyBox), Attachments = [.. _attachments] }); Close(); }

    private async void OnSchedule(object sender, RoutedEventArgs e)
    {
        // Proposes one hour from now in "yyyy-MM-dd HH:mm", which DateTime.TryParse reads back
        // under the current culture.
        var box = new TextBox { Header = "Send at (local)", Text = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm") };
        var dialog = new ContentDialog { Title = "Schedule send", Content = box, PrimaryButtonText = "Schedule", CloseButtonText = "Cancel", XamlRoot = Content!.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Unparseable or non-future times stop here: at 14:00, entering 13:59 today shows the
        // message and sends nothing.
        if (!DateTime.TryParse(box.Text, out var local) || local <= DateTime.Now) { Status.Text = "Pick a future time."; return; }
        // The parsed time is turned into Unix milliseconds using the local offset (DateTimeOffset
        // treats an unspecified kind as local).
        try { _session.QueueSend(From(), Split(ToBox.Text), Split(CcBox.Text), Split(BccBox.Text), SubjectBox.Text, RichHtml.From(BodyBox), _threadId, _draftId, new DateTimeOffset(local).ToUnixTimeMilliseconds(), _attachments, AskConfirmBox.IsChecked == true); Close(); }
        catch (Exception exception) { Status.Text = exception.Message; }
    }

    private async void OnPickTo(object sender, RoutedEventArgs e)
    {
        // Sorted by name, or by address when the name is blank, and shown as "Name <address>" or
        // the bare address.
        var contacts = _session.Store.Contacts.OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name)
            .Select(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : $"{c.Name} <{c.Address}>").ToList();
        // With no contacts there is nothing to pick, so the To box just gets focus for typing.
        if (contacts.Count == 0) { ToBox.Focus(FocusState.Programmatic); return; }
        var list = new ListView { ItemsSource = contacts, SelectionMode = ListViewSelectionMode.Multiple, Height = 220 };
        var picker = new ContentDialog { Title = "To", Content = list, PrimaryButtonText = "Add", CloseButtonText = "Cancel", XamlRoot = Content!.XamlRoot };
        if (await picker.ShowAsync() != ContentDialogResult.Primary) return;
        // ExtractAddress turns each picked line back into an address, and empty results are
        // dropped.
        var chosen = list.SelectedItems.OfType<string>().Select(ExtractAddress).Where(a => a.Length > 0);
        var addresses = Split(ToBox.Text).ToList();
        // Existing entries keep their order and new ones are appended unless already present,
        // ignoring case. For example, "a@x; B@x" plus b@x and c@x becomes "a@x, B@x, c@x".
        foreach (var address in chosen) if (!addresses.Contains(address, StringComparer.OrdinalIgnoreCase)) addresses.Add(address);
        ToBox.Text = string.Join(", ", addresses);
    }

    private async void OnSaveTemplate(object sender, RoutedEventArgs e)
    {
        // The name defaults to the subject, or "Untitled" when the subject is blank. A blank name
        // is also saved as "Untitled".
        var nameBox = new TextBox { Header = "Template name", Text = string.IsNullOrWhiteSpace(SubjectBox.Text) ? "Untitled" : SubjectBox.Text };
        var dialog = new ContentDialog { Title = "Save template", Content = nameBox, PrimaryButtonText = "Save", CloseButtonText = "Cancel", XamlRoot = Content!.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only the subject and body HTML are stored; recipients and attachments are not.
        _session.SaveTemplate(new MailTemplate { Name = string.IsNullOrWhiteSpace(nameBox.Text) ? "Untitled" : nameBox.Text.Trim(), Subject = SubjectBox.Text, Html = RichHtml.From(BodyBox) });
        Status.Text = "Template saved on this account.";
    }

    private async void OnUseTemplate(object sender, RoutedEventArgs e)
    {
        var templates = _session.Store.Settings.Templates;
        if (templates.Count == 0) { Status.Text = "No templates yet."; return; }
        var templateBox = new ComboBox { ItemsSource = templates.Select(t => t.Name).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog { Title = "Insert template", Content = templateBox, PrimaryButtonText = "Insert", CloseButtonText = "Cancel", XamlRoot = Content!.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // If SelectedIndex is -1, ElementAtOrDefault yields null and nothing is inserted.
        var template = templates.ElementAtOrDefault(templateBox.SelectedIndex);
        if (template is null) return;
        // The template subject only fills an empty subject, but the body is always replaced, which
        // drops any signature or quoted text already there.
        if (string.IsNullOrWhiteSpace(SubjectBox.Text)) SubjectBox.Text = template.Subject;
        SetBody(HtmlText.Strip(template.Html));
    }

    private async void OnAttach(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker { FileTypeFilter = { "*" } };
        // A desktop WinUI picker must be tied to the window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        // If AttachmentFromFile throws, the list is unchanged and the error appears in Status.
        try { _attachments.Add(MailSession.AttachmentFromFile(file.Path)); PaintAttach(); }
        catch (Exception exception) { Status.Text = exception.Message; }
    }

    /// <summary>
    /// For example, a.pdf and b.png show as "a.pdf · b.png"; an empty list clears the label.
    /// </summary>
    private void PaintAttach() => AttachLabel.Text = _attachments.Count == 0 ? "" : string.Join(" · ", _attachments.Select(a => a.Name));

    private void OnToggleCc(object sender, RoutedEventArgs e)
    {
        // Cc and Bcc reveal together
        _ccOpen = !_ccOpen;
        // Opening shows both boxes and relabels the button "Bcc"; closing collapses only BccBox,
        // so CcBox stays visible.
        if (_ccOpen)
        {
            CcBox.Visibility = Visibility.Visible; BccBox.Visibility = Visibility.Visible;
            CcToggle.Content = "Bcc"; CcBox.Focus(FocusState.Programmatic);
        }
        else
        {
            // Keep any typed Bcc: hide only the input; the value is retained.
            BccBox.Visibility = Visibility.Collapsed; CcToggle.Content = "Cc";
        }
    }

    private void OnFontChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BodyBox is null) return; // Fires while the toolbar is still being built.
        ApplyFont();
    }

    /// <summary>
    /// Reads the selection's paragraph format, switches the list type between Bullet and None, and
    /// writes it back, because the format is only applied on assignment.
    /// </summary>
    private void OnBullets(object sender, RoutedEventArgs e)
    { var paragraph = BodyBox.Document.Selection.ParagraphFormat; paragraph.ListType = paragraph.ListType == Microsoft.UI.Text.MarkerType.Bullet ? Microsoft.UI.Text.MarkerType.None : Microsoft.UI.Text.MarkerType.Bullet; BodyBox.Document.Selection.ParagraphFormat = paragraph; }

    private void OnImportance(object sender, RoutedEventArgs e) { _important = !_important; Status.Text = _important ? "High importance" : ""; }

    private void OnSubjectChanged(object sender, TextChangedEventArgs e) => PaintTitle();

    private void OnBold(object sender, RoutedEventArgs e) => ToggleFormat(style => style.Bold = style.Bold == Microsoft.UI.Text.FormatEffect.On ? Microsoft.UI.Text.FormatEffect.Off : Microsoft.UI.Text.FormatEffect.On);
    private void OnItalic(object sender, RoutedEventArgs e) => ToggleFormat(style => style.Italic = style.Italic == Microsoft.UI.Text.FormatEffect.On ? Microsoft.UI.Text.FormatEffect.Off : Microsoft.UI.Text.FormatEffect.On);
    private void OnUnderline(object sender, RoutedEventArgs e) => ToggleFormat(style => style.Underline = style.Underline == Microsoft.UI.Text.UnderlineType.Single ? Microsoft.UI.Text.UnderlineType.None : Microsoft.UI.Text.UnderlineType.Single);

    private void ToggleFormat(Action<Microsoft.UI.Text.ITextCharacterFormat> apply)
    { var style = BodyBox.Document.Selection.CharacterFormat; apply(style); BodyBox.Document.Selection.CharacterFormat = style; ApplyFont(); }

    private void ApplyFont()
    {
        var style = BodyBox.Document.Selection.CharacterFormat;
        if (FontName.SelectedItem is string name) style.Name = name;
        // Sizes come from the combo as strings, and a non-numeric entry leaves the size unchanged.
        if (FontSize.SelectedItem is string size && float.TryParse(size, out var pt)) style.Size = pt;
        BodyBox.Document.Selection.CharacterFormat = style;
    }

    private void PaintTitle()
    {
        // Null-guarded and trimmed: "  Hello " gives "Hello - Message".
        var subject = (SubjectBox.Text ?? "").Trim();
        Title = string.IsNullOrEmpty(subject) ? "Untitled - Message" : subject + " - Message";
    }

    private void SetBody(string text) => BodyBox.Document.SetText(Microsoft.UI.Text.TextSetOptions.None, text ?? "");

    /// <summary>
    /// Returns the selected From entry, or the session's Address when nothing is selected.
    /// </summary>
    private string From() => FromBox.SelectedItem as string ?? _session.Address;

    private static string ExtractAddress(string value)
    {
        // Uses the last pair of angle brackets: "Ann <ann@x>" gives "ann@x". With no brackets, or
        // with them reversed, it returns the whole value trimmed.
        var open = value.LastIndexOf('<'); var close = value.LastIndexOf('>');
        return open >= 0 && close > open ? value[(open + 1)..close].Trim() : value.Trim();
    }

    /// <summary>
    /// Trims entries and drops empty ones: "a@x; ,b@x" gives [a@x, b@x], and a blank input gives an
    /// empty sequence.
    /// </summary>
    internal static IEnumerable<string> Split(string text)
        => string.IsNullOrWhiteSpace(text) ? [] : text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private void SelectFrom(string address)
    {
        // A blank or unmatched address leaves the constructor's default selection, the first
        // entry, in place. Matching ignores case.
        if (string.IsNullOrWhiteSpace(address)) return;
        for (var i = 0; i < FromBox.Items.Count; i++)
            if (string.Equals(FromBox.Items[i]?.ToString(), address, StringComparison.OrdinalIgnoreCase))
            { FromBox.SelectedIndex = i; break; }
    }

    // The From address carries its own signature; fall back to the account's single one.
    private void AppendSignature()
    {
        var from = From();
        // The profile is looked up by the chosen From address. When a profile exists, its
        // SignatureEnabled decides; otherwise the account-wide flag does.
        var profile = _session.Store.Settings.AliasProfiles.GetValueOrDefault(from);
        var enabled = profile?.SignatureEnabled ?? _session.Store.Settings.SignatureEnabled;
        // The profile's HTML is used only when the profile is enabled and its HTML is non-blank;
        // otherwise the account signature is used. For example, an enabled profile with a blank
        // signature gets the account's text.
        var html = profile is { SignatureEnabled: true } && !string.IsNullOrWhiteSpace(profile.SignatureHtml)
            ? profile.SignatureHtml
            : _session.Store.Settings.SignatureHtml;
        if (!enabled || string.IsNullOrWhiteSpace(html)) return;
        var text = HtmlText.Strip(html);
        // SetBody replaces the whole body, which is still unset on this path, and two line breaks
        // come before the signature.
        if (text.Length > 0) SetBody("\r\n\r\n" + text);
    }

    private void TrySize(int width, int height)
    { try { Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)))?.Resize(new Windows.Graphics.SizeInt32(width, height)); } catch { } }
    private static string BodyOf(MailMessage source) => HtmlText.FullText(source);

    /// <summary>
    /// Copies each field and builds a new Chunks collection from the source's, so adding to the
    /// clone's chunks leaves the source's collection unchanged.
    /// </summary>
    private static MailAttachment CloneAttachment(MailAttachment source) => new()
    {
        Id = source.Id, Name = source.Name, Type = source.Type, Size = source.Size, Hash = source.Hash,
        Mode = source.Mode, DataB64 = source.DataB64, ChunkSize = source.ChunkSize, TotalChunks = source.TotalChunks,
        OpenUrl = source.OpenUrl, LocalPath = source.LocalPath, TransferId = source.TransferId, State = source.State,
        Chunks = new(source.Chunks)
    };
}
