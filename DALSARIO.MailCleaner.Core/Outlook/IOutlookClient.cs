using System.Text.Json;

namespace DALSARIO.MailCleaner.Core.Outlook;

/// <summary>Common interface for Outlook mail client strategies.</summary>
public interface IOutlookClient
{
    /// <summary>Discovers all accessible mailboxes for the current user.</summary>
    Task<List<OutlookMailbox>> DiscoverMailboxesAsync();
}

/// <summary>Represents a discovered Outlook mailbox.</summary>
public sealed record OutlookMailbox(
    string Address,
    string DisplayName,
    bool IsM365,
    string Type,
    int InboxCount
);
