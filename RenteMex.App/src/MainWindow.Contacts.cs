/*
 * Drives the People space: a searchable contact list for the account picked in the People box, and
 * an editor pane that creates, changes, mails and deletes contacts through that session.
 * RebuildContacts filters and sorts the store's contacts into rows and keeps the open contact
 * selected. _selectedContactAddress, set by ShowContactEditor and by saving, is the shared mark of
 * which contact is open. OnContactSelected ignores a reselect of that contact, so typed edits
 * survive rebuilds.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RenteMex.Crypto;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.App;

public sealed partial class MainWindow
{
    /// <summary>The account picked in the People account box, else the active one.</summary>
    private MailSession? ContactsSession => SessionFor(ContactsAccountBox);

    private void PaintContactsAccounts() => PaintAccountBox(ContactsAccountBox);

    private void OnContactsAccountChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while PaintAccountBox fills the box are ignored; only a user's
        // pick closes the editor and reloads the list.
        if (_paintingAccounts) return;
        ShowContactEditor(null);
        RebuildContacts();
    }

    private void RebuildContacts()
    {
        var rows = (ContactsSession?.Store.Contacts ?? [])
            .Where(c => _contactQuery.Length == 0
                || $"{c.Name} {c.Address} {c.Company} {c.Phone}".Contains(_contactQuery, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new SimpleRow
            {
                Title = string.IsNullOrWhiteSpace(c.Name) ? c.Address : c.Name,
                Subtitle = string.IsNullOrWhiteSpace(c.Name) ? c.Company : c.Address,
                Id = c.Address,
                Tag = c,
            })
            .ToList();
        // Rows are matched by address, so an existing row object is kept and only its text and
        // contact are updated.
        SyncCollection(_contacts, rows, (a, b) => a.Id == b.Id, (a, b) => { a.Title = b.Title; a.Subtitle = b.Subtitle; a.Tag = b.Tag; });
        ContactsEmptyHint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The open contact stays selected across rebuilds; its editor keeps what is being typed.
        var open = _contacts.FirstOrDefault(r => r.Id == _selectedContactAddress);
        if (open is not null) ContactList.SelectedItem = open;
    }

    private void OnContactSearch(object sender, TextChangedEventArgs e)
    {
        _contactQuery = ContactSearch.Text.Trim();
        RebuildContacts();
    }

    private void OnContactSelected(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the contact that is already open, as RebuildContacts does, leaves the editor
        // untouched.
        if (ContactList.SelectedItem is SimpleRow { Tag: MailContact c } && c.Address != _selectedContactAddress) ShowContactEditor(c);
    }

    private async void OnNewContact(object sender, RoutedEventArgs e)
    {
        if (ContactsSession is null) { await NeedAccount(); return; }
        // The list selection is cleared so no stored row looks open while a new contact is being
        // edited.
        ContactList.SelectedItem = null;
        ShowContactEditor(new MailContact());
        ContactName.Focus(FocusState.Programmatic);
    }

    // Null shows the blank pane; a contact (new or stored) opens the editor on it.
    private void ShowContactEditor(MailContact? c)
    {
        _selectedContactAddress = c?.Address ?? "";
        ContactName.Text = c?.Name ?? "";
        ContactAddress.Text = c?.Address ?? "";
        ContactCompany.Text = c?.Company ?? "";
        ContactPhone.Text = c?.Phone ?? "";
        ContactNotes.Text = c?.Notes ?? "";
        ContactEditor.Visibility = c is null ? Visibility.Collapsed : Visibility.Visible;
        ContactBlank.Visibility = c is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnSaveContact(object sender, RoutedEventArgs e)
    {
        var s = ContactsSession;
        if (s is null) { await NeedAccount(); return; }
        // An empty result from AnyMailAddress is treated as an invalid address, and nothing is
        // saved.
        var address = SeltaniaCrypto.AnyMailAddress(ContactAddress.Text);
        if (address.Length == 0) { ShowErrorToast("Enter a valid email address."); return; }
        // Fields the editor does not show (first/last name, nickname) are kept from the stored
        // contact. A changed address replaces the old entry.
        var contact = s.Store.Contacts.FirstOrDefault(c => c.Address.Equals(_selectedContactAddress, StringComparison.OrdinalIgnoreCase));
        // A changed address deletes the stored entry under the old address and reuses its object
        // under the new one, so the save acts as a rename.
        if (contact is not null && !contact.Address.Equals(address, StringComparison.OrdinalIgnoreCase)) s.DeleteContact(contact.Address);
        contact ??= new MailContact();
        contact.Address = address;
        contact.Name = ContactName.Text.Trim();
        contact.Company = ContactCompany.Text.Trim();
        contact.Phone = ContactPhone.Text.Trim();
        contact.Notes = ContactNotes.Text.Trim();
        contact.UpdatedAt = 0; // the library stamps the save time
        // The new address becomes the open contact so the list keeps it selected after the save.
        _selectedContactAddress = address;
        s.UpsertContact(contact);
        StatusFooter.Text = "Contact saved.";
    }

    private void OnMailContact(object sender, RoutedEventArgs e)
    {
        var s = ContactsSession;
        if (s is null || string.IsNullOrWhiteSpace(ContactAddress.Text)) return;
        // Uses the address as typed in the editor, whether or not it has been saved.
        new ComposeWindow(s, "new", to: ContactAddress.Text.Trim()).Activate();
    }

    private async void OnDeleteContact(object sender, RoutedEventArgs e)
    {
        var s = ContactsSession;
        // Works only while a contact is open; after deletion the editor goes back to the blank
        // pane.
        if (s is null || _selectedContactAddress.Length == 0) return;
        if (!await Confirm("Delete contact", $"Delete {_selectedContactAddress} from your contacts?", "Delete")) return;
        s.DeleteContact(_selectedContactAddress);
        ShowContactEditor(null);
    }
}
