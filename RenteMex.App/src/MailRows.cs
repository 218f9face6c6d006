using RenteMex.Vault;

namespace RenteMex.App;

// List rows. The XAML templates bind {Binding}, so each row shows through ToString();
// MainWindow.SyncCollection re-templates a row whose text has changed.

/// <summary>One row of the folder tree: an account, a group header or a folder.</summary>
public sealed class FolderItem
{
    public string Title { get; set; } = "";
    public string AccountId { get; set; } = "";
    /// <summary>"inbox", "sent", … or "custom:&lt;id&gt;"; empty on account and header rows.</summary>
    public string Folder { get; set; } = "";
    public bool IsAccount { get; set; }
    public bool IsHeader { get; set; }
    public bool IsExpanded { get; set; }
    public bool IsSelected { get; set; }
    public int Indent { get; set; }
    public string CountText { get; set; } = "";
    public bool IsDropTarget { get; set; }

    public override string ToString() =>
        new string(' ', Indent * 3)
        + (IsAccount ? (IsExpanded ? "▾ " : "▸ ") : "")
        + (IsHeader ? Title.ToUpperInvariant() : Title)
        + (CountText.Length > 0 ? "   " + CountText : "");
}

/// <summary>One row of the mail list: a conversation, a draft or a date group header.</summary>
public sealed class ConversationItem
{
    /// <summary>Tighter spacing: one line per row. Rows take it when built or on RefreshDensity.</summary>
    public static bool CompactRows { get; set; }
    private bool _compact = CompactRows;

    public string ThreadId { get; set; } = "";
    public string From { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Preview { get; set; } = "";
    public string When { get; set; } = "";
    public string Initials { get; set; } = "";
    public string CountText { get; set; } = "";
    public string AliasText { get; set; } = "";
    public string GroupTitle { get; set; } = "";
    public bool IsHeader { get; set; }
    public bool Starred { get; set; }
    public bool Unread { get; set; }
    public bool Selected { get; set; }
    public MailDraft? Draft { get; set; }
    public MailConversation? Conversation { get; set; }

    public void RefreshDensity() => _compact = CompactRows;

    public override string ToString()
    {
        if (IsHeader) return GroupTitle;
        var marks = (Unread ? "● " : "") + (Starred ? "⚑ " : "");
        var head = marks + From + (CountText.Length > 0 ? $" ({CountText})" : "") + (AliasText.Length > 0 ? $"  [{AliasText}]" : "");
        return _compact
            ? $"{head} · {Subject} · {When}"
            : $"{head}    {When}\n{Subject}\n{Preview}";
    }
}

/// <summary>One message of the open conversation in the reading pane.</summary>
public sealed class MessageCard
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string When { get; set; } = "";
    public string Body { get; set; } = "";

    public override string ToString() => $"{From} · {When}\n\n{Body}";
}

/// <summary>A generic two-line row: contacts, chats, chat messages and events.</summary>
public sealed class SimpleRow
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Id { get; set; } = "";
    public string Key { get; set; } = "";
    public object? Tag { get; set; }

    public override string ToString() => Subtitle.Length > 0 ? Title + "\n" + Subtitle : Title;
}
