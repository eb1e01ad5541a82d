using System.Text.RegularExpressions;

namespace DALSARIO.MailCleaner.Core;

/// <summary>
/// Analyzes a folder's mails and suggests useful cleanup rules: grouping senders,
/// notification patterns (much of it German), and invoice detection. Purely a function
/// of mail metadata — no mailbox I/O — so it is deterministic and unit-testable.
/// </summary>
public static partial class SuggestionAnalyzer
{
    // Known notification / transactional domains.
    private static readonly string[] NotificationDomains =
    [
        "facebookmail.com", "linkedin.com", "xing.com", "instagram.com", "twitter.com",
        "x.com", "youtube.com", "accounts.google.com", "github.com", "willhaben.at",
        "aurena.at", "aurena-auctions.com", "nextdoor.com", "pinterest.com"
    ];

    // Invoice / receipt vocabulary, DE + EN.
    public static readonly string[] InvoiceKeywords =
    [
        "Rechnung", "Invoice", "Beleg", "Zahlungsbestätigung", "Receipt", "Gutschrift",
        "Abrechnung", "Kontoauszug", "Quittung", "Faktura", "Zahlungserinnerung", "Mahnung"
    ];

    // Exclusions keep the lists intent-pure: a newsletter containing an invoice, or an
    // "noreply@" transactional mail, is handled by the invoice rule instead.
    public static readonly string[] NewsletterSenders =
        ["newsletter", "news@", "@news.", "@mailing.", "marketing", "promo", "angebote@", "aktionen@", "@email.", "@mail."];
    public static readonly string[] NoreplySenders =
        ["noreply", "no-reply", "no_reply", "donotreply", "do-not-reply", "do_not_reply"];

    //language=regex
    [GeneratedRegex(@"(^|[._-])(no-?reply|do-?not-?reply|donotreply|notifications?|notify|benachrichtigung(en)?|alerts?|mailer|newsletter|news|updates?|automated|system)([._-]|\d|$)", RegexOptions.IgnoreCase)]
    private static partial Regex NotificationLocalPart();

    //language=regex
    [GeneratedRegex(@"\b(rechnung|e-rechnung|rechnungen|invoice|beleg|zahlungsbestätigung|zahlungsbeleg|receipt|gutschrift|kontoauszug|abrechnung)\b", RegexOptions.IgnoreCase)]
    private static partial Regex InvoiceSubject();

    /// <summary>True for addresses that look like automated/notification senders.</summary>
    public static bool IsNotificationSender(string address)
    {
        var at = address.LastIndexOf('@');
        // A missing '@', or one in the first position, means there is no local part, so the
        // address is never treated as a notification sender.
        if (at <= 0) return false;
        var local = address[..at];
        var domain = address[(at + 1)..];
        // Domains match exactly or as a subdomain, so "mail.github.com" matches and
        // "notgithub.com" does not.
        return NotificationLocalPart().IsMatch(local)
               || NotificationDomains.Any(d => domain.Equals(d, StringComparison.OrdinalIgnoreCase)
                                               || domain.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null subject is treated as empty, so it never counts as an invoice.
    /// </summary>
    public static bool IsInvoiceSubject(string subject) => InvoiceSubject().IsMatch(subject ?? "");

    /// <summary>
    /// The always-available cleanup rules for a folder — one proposal per invoice /
    /// newsletter / no-reply sender question everyone has — expressed as real rules so
    /// the suggestions dialog shows and applies them exactly like any other.
    /// </summary>
    public static IReadOnlyList<(SuggestionKind Kind, MailRule Rule)> CategoryRules(MailAccount account, string folder, SuggestionOptions options)
        =>
        [
            // Everything that could be an invoice, whatever the sender, once it is
            // older than 48h.
            (SuggestionKind.KategorieRechnungen, new MailRule
            {
                Name = "Alles, was eine Rechnung sein könnte",
                AccountId = account.Id,
                Folder = folder,
                SubjectContains = InvoiceKeywords.ToList(),
                Action = RuleAction.Verschieben, TargetFolder = options.InvoiceFolder,
                TargetAccountId = options.InvoiceAccountId, MinAgeHours = 48,
            }),
            (SuggestionKind.KategorieNewsletter, new MailRule
            {
                Name = "Alles, was ein Newsletter sein könnte",
                AccountId = account.Id,
                Folder = folder,
                Senders = NewsletterSenders.ToList(),
                SubjectExcludes = InvoiceKeywords.ToList(),
                Action = RuleAction.Loeschen, MinAgeHours = 168,
            }),
            (SuggestionKind.KategorieNoreply, new MailRule
            {
                Name = "Alles von noreply@",
                AccountId = account.Id,
                Folder = folder,
                Senders = NoreplySenders.ToList(),
                SubjectExcludes = InvoiceKeywords.ToList(),
                Action = RuleAction.Loeschen, MinAgeHours = 168,
            }),
        ];

    /// <summary>
    /// Proposes rules for a folder's mails: one rule per notification campaign (all of a
    /// domain's sender addresses), one per invoice sender and one per frequent regular
    /// sender (both punted to the invoices folder / archive).
    /// Mails that an existing rule already covers are left out.
    /// </summary>
    public static IReadOnlyList<Suggestion> Analyze(
        IEnumerable<MailItem> mails, MailAccount account, string folder,
        IEnumerable<MailRule> existingRules, SuggestionOptions? options = null)
    {
        options ??= new SuggestionOptions();
        var rules = existingRules
            .Where(r => string.Equals(r.AccountId, account.Id, StringComparison.OrdinalIgnoreCase)
                        && FolderNames.Same(r.Folder, folder))
            .ToList();
        // Mails without a sender address are dropped, so the Trim and LastIndexOf calls on
        // SenderAddress below never see null or whitespace. Age is ignored so that mails still too
        // young for an existing rule count as covered.
        var uncovered = mails
            .Where(m => !string.IsNullOrWhiteSpace(m.SenderAddress)
                        && !rules.Any(r => RuleMatcher.MatchesIgnoringAge(r, m)))
            .ToList();

        // The standing category rules first (always offered when their messages exist),
        // then per-sender pattern rules from what the folder actually contains.
        var categories = new List<Suggestion>();
        foreach (var (kind, rule) in CategoryRules(account, folder, options))
        {
            // Matching also ignores age, so the counts include mails newer than the rule's
            // MinAgeHours that it would not act on yet.
            var matches = uncovered.Where(m => RuleMatcher.MatchesIgnoringAge(rule, m))
                .OrderByDescending(m => m.Received).ToList();
            // A category is offered only when at least one uncovered mail matches it, so
            // matches[0] and matches[^1] below are always valid.
            if (matches.Count == 0) continue;
            var domains = matches.GroupBy(m => Domain(m.SenderAddress)).OrderByDescending(g => g.Count()).ToList();
            // Only the four largest domains are named, and the summary gets an ellipsis when more
            // exist.
            var domainSummary = string.Join(", ", domains.Take(4).Select(g => g.Key));
            // A per-sender breakdown the dialog can expand into "Absender (Anzahl)" rows.
            var senders = matches.GroupBy(m => m.SenderAddress.Trim().ToLowerInvariant())
                .Select(g =>
                {
                    var list = g.ToList();
                    // The group key is lowercased, but the displayed address keeps the casing of
                    // the first mail in the group.
                    return new SenderBreakdown(list[0].SenderAddress.Trim(),
                        list.Select(m => m.SenderName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? list[0].SenderAddress,
                        list.Count, list[0].Received,
                        list.Select(m => m.Subject).Distinct().Take(3).ToList());
                })
                .OrderByDescending(b => b.Count).ThenBy(b => b.Address).ToList();
            // Because matches are sorted newest first, the oldest date is taken from the last
            // element and the newest from the first.
            categories.Add(new Suggestion(kind, "(alle Absender)",
                $"{senders.Count} Absendern ({domainSummary}{(domains.Count > 4 ? " …" : "")})",
                matches.Count, matches[^1].Received, matches[0].Received,
                matches.Select(m => $"{m.SenderAddress}: {m.Subject}").Distinct().Take(3).ToList(), rule)
            {
                Senders = senders,
            });
        }

        // Per-sender pattern analysis of the uncovered mails.
        var candidates = new List<(SuggestionKind Kind, string Sender, string Name, List<MailItem> Matches)>();
        var notifications = new List<(string Sender, string Name, List<MailItem> Matches)>();

        foreach (var group in uncovered.GroupBy(m => m.SenderAddress.Trim().ToLowerInvariant()))
        {
            var list = group.ToList();
            var sender = list[0].SenderAddress.Trim();
            var name = list.Select(m => m.SenderName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? sender;
            // The count is never zero here, because a group always holds at least one mail.
            var invoiceShare = (double)list.Count(m => IsInvoiceSubject(m.Subject)) / list.Count;

            // Invoice detection wins over notification detection, so a no-reply sender whose
            // subjects are mostly invoices is filed, not deleted. Two mails are required, so one
            // stray invoice subject does not create a rule. Example: 3 of 5 subjects matching
            // gives 0.6, which qualifies.
            if (invoiceShare >= 0.5 && list.Count >= 2) candidates.Add((SuggestionKind.Rechnung, sender, name, list));
            else if (IsNotificationSender(sender)) notifications.Add((sender, name, list));
            else if (list.Count >= options.MinCount) candidates.Add((SuggestionKind.HaeufigerAbsender, sender, name, list));
        }

        // Notifications are grouped per domain: one suggestion, one combined rule.
        var campaigns = notifications.GroupBy(n => n.Sender[(n.Sender.LastIndexOf('@') + 1)..].ToLowerInvariant())
            .Select(g =>
            {
                var list = g.ToList();
                // A domain with several notification addresses becomes one "@domain" rule whose
                // Matches concatenate every sender's mails. A lone address keeps its own full
                // address as the rule key.
                return list.Count > 1
                    ? (Kind: SuggestionKind.Benachrichtigung, Sender: "@" + g.Key, Name: g.Key, Matches: list.SelectMany(m => m.Matches).ToList())
                    : (Kind: SuggestionKind.Benachrichtigung, Sender: list[0].Sender, Name: list[0].Name, Matches: list[0].Matches);
            });

        var patterns = new List<Suggestion>();
        // Campaigns are evaluated lazily here, after every sender group has been classified.
        foreach (var (kind, key, name, matches) in candidates.Concat(campaigns))
        {
            // Notification groups below the threshold are dropped silently rather than offered as
            // frequent senders. The threshold is capped at 3, so a higher MinCount never hides a
            // campaign of three or more mails.
            if (kind == SuggestionKind.Benachrichtigung && matches.Count < Math.Min(3, options.MinCount)) continue;

            var byRecent = matches.OrderByDescending(m => m.Received).ToList();
            // The rule key is either a full address or "@domain", and it goes into Senders exactly
            // as the suggestion shows it.
            var rule = new MailRule { Name = $"{name} {KindName(kind)}", AccountId = account.Id, Folder = folder, Senders = [key] };
            switch (kind)
            {
                case SuggestionKind.Benachrichtigung:
                    rule.Action = RuleAction.Loeschen; rule.MinAgeHours = 24; break;
                case SuggestionKind.Rechnung:
                    rule.Action = RuleAction.Verschieben; rule.TargetFolder = options.InvoiceFolder;
                    rule.TargetAccountId = options.InvoiceAccountId; rule.MinAgeHours = 48; break;
                default:
                    // Frequent regular senders are archived only after two weeks, which is 336
                    // hours.
                    rule.Action = RuleAction.Verschieben; rule.TargetFolder = options.ArchiveFolder; rule.MinAgeHours = 24 * 14; break;
            }
            patterns.Add(new Suggestion(kind, key, name,
                byRecent.Count, byRecent[^1].Received, byRecent[0].Received,
                byRecent.Select(m => m.Subject).Distinct().Take(3).ToList(), rule));
        }

        // Frequent regular senders rank below invoice and notification proposals.
        var frequent = patterns.OrderBy(s => s.Kind == SuggestionKind.HaeufigerAbsender ? 1 : 0)
            .ThenByDescending(s => s.Count).Take(options.MaxSuggestions);
        return categories.Concat(frequent).ToList();
    }

    private static string Domain(string address)
    {
        var at = address.LastIndexOf('@');
        // Without an '@', the whole address is returned unchanged and without lowercasing.
        return at >= 0 ? address[(at + 1)..].ToLowerInvariant() : address;
    }

    private static string KindName(SuggestionKind kind) => kind switch
    {
        SuggestionKind.Benachrichtigung => "– Benachrichtigungen löschen",
        SuggestionKind.Rechnung => "– Rechnungen ablegen",
        _ => "– archivieren",
    };
}
