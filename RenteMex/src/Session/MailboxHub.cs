using RenteMex.Accounts;

namespace RenteMex.Session;

/// <summary>
/// Holds the currently unlocked accounts and which one is active. Drives the
/// account rail and keeps the footer status in sync with the active account.
/// </summary>
public sealed class MailboxHub
{
    public AccountRegistry Registry { get; } = AccountRegistry.Load();
    public Dictionary<string, MailSession> Sessions { get; } = new(StringComparer.Ordinal);
    public MailSession? Active { get; private set; }

    /// <summary>"mail" or "settings" — the sidebar space the user is in.</summary>
    public string ActiveSpace { get; set; } = "mail";

    public event EventHandler? Changed;
    public event EventHandler? StatusChanged;
    public event EventHandler<Vault.MailMessage>? NewMail;

    public IReadOnlyList<Vault.AccountRecord> Accounts => Registry.Accounts;

    /// <summary>Restores every activated account the vault can reopen.</summary>
    public void RestoreUnlocked()
    {
        // Attach upserts into the registry, so iterate over a copy to avoid modifying the list
        // being enumerated.
        foreach (var record in Registry.Accounts.ToList())
        {
            var session = MailSession.Restore(record);
            if (session != null) Attach(session);
        }

        Active ??= Sessions.Values.FirstOrDefault();
        Raise();
    }

    public async Task CreateMeshAsync(string words, string username, string displayName,
                                      string? premiumCode, CancellationToken ct = default)
    {
        var (session, _) = await MailSession.CreateMeshAsync(words, username, displayName,
            premiumCode, ct: ct);
        Attach(session);
        Select(session.AccountId);
    }

    public async Task RecoverMeshAsync(string words, CancellationToken ct = default)
    {
        var session = await MailSession.RecoverMeshAsync(words, ct: ct);
        Attach(session);
        Select(session.AccountId);
    }

    public async Task AddHostedAsync(string domain, string localPart, string password,
                                     CancellationToken ct = default)
    {
        var session = await MailSession.OpenHostedAsync(domain, localPart, password, ct: ct);
        Attach(session);
        Select(session.AccountId);
    }

    public void Select(string accountId)
    {
        // Unknown ids and re-selecting the active account do nothing, so Changed is not raised
        // needlessly.
        if (!Sessions.TryGetValue(accountId, out var session) || ReferenceEquals(Active, session)) return;
        Active = session;
        Raise();
    }

    /// <summary>Locks one account: stops its sync without deleting anything.</summary>
    public void Lock(string accountId)
    {
        if (!Sessions.TryGetValue(accountId, out var session)) return;
        session.StopPump();
        Sessions.Remove(accountId);
        // Falls back to the first remaining session, or null when none are left.
        if (Active?.AccountId == accountId) Active = Sessions.Values.FirstOrDefault();
        Raise();
    }

    /// <summary>Removes one account and its locally stored copy of its mail.</summary>
    public void Remove(string accountId)
    {
        if (Sessions.TryGetValue(accountId, out var session))
        {
            session.StopPump();
            session.Store.Clear();
            Sessions.Remove(accountId);
        }
        // A locked account has no open session, but the mail stored here goes all the same.
        else new Vault.VaultStore(accountId).Clear();
        // The token and registry entry are deleted even when the account is locked and has no open
        // session.
        CredentialStore.DeleteToken(accountId);
        Registry.Remove(accountId);
        if (Active?.AccountId == accountId) Active = Sessions.Values.FirstOrDefault();
        Raise();
    }

    /// <summary>Footer text for the active account — its address, never network details.</summary>
    public string FooterStatus
    {
        get
        {
            if (Active is null) return Sessions.Count == 0 ? "No accounts" : "Select an account";
            var status = string.IsNullOrEmpty(Active.Status) ? "Idle" : Active.Status;
            return Active.Address + " · " + status;
        }
    }

    private void Attach(MailSession session)
    {
        Registry.Upsert(session.Record);
        // Re-attaching an account id that is already open stops the old session's pump before
        // replacing it, so two pumps never sync the same account.
        if (Sessions.TryGetValue(session.AccountId, out var existing)) existing.StopPump();
        Sessions[session.AccountId] = session;
        session.Changed += (_, _) => Raise();
        session.StatusChanged += (_, _) => StatusChanged?.Invoke(this, EventArgs.Empty);
        // The sender is the session rather than the hub, so listeners can tell which account the
        // mail arrived in.
        session.NewMail += (_, mail) => NewMail?.Invoke(session, mail);
        session.StartPump();
        // Only the first attached session becomes active here. The Create, Recover and Add methods
        // call Select afterwards to switch to the new account.
        Active ??= session;
        Raise();
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
