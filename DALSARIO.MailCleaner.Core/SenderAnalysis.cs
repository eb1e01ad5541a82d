namespace DALSARIO.MailCleaner.Core;

/// <summary>Absender-Aufschlüsselung einer Kategorie-Vorgabe.</summary>
public sealed record SenderBreakdown(string Address, string Name, int Count, DateTimeOffset Newest, IReadOnlyList<string> Subjects);

/// <summary>
/// Ein Regelvorschlag samt Nachweis, warum. Vorschläge sind nie bindend: Der Nutzer
/// entscheidet, der Vorschlag liefert fertige Bedingungen zum Bestätigen.
/// </summary>
public sealed record Suggestion(
    SuggestionKind Kind,
    string SenderAddress,
    string SenderName,
    int Count,
    DateTimeOffset Oldest,
    DateTimeOffset Newest,
    IReadOnlyList<string> ExampleSubjects,
    MailRule ProposedRule)
{
    /// <summary>
    /// Only the three category kinds count; Senders is filled only for them.
    /// </summary>
    public bool IsCategory => Kind is SuggestionKind.KategorieRechnungen or SuggestionKind.KategorieNewsletter or SuggestionKind.KategorieNoreply;

    /// <summary>Absender-Aufschlüsselung; nur bei Kategorie-Vorgaben gesetzt.</summary>
    public IReadOnlyList<SenderBreakdown> Senders { get; init; } = Array.Empty<SenderBreakdown>();

    /// <summary>Regel auf genau diese Absender eingeschränkt.</summary>
    public MailRule RuleForSenders(IReadOnlyCollection<string> addresses)
    {
        // Works on a clone with a fresh Id, so ProposedRule stays unchanged and each derived rule
        // can be saved beside the others.
        var rule = ProposedRule.Clone();
        rule.Id = Guid.NewGuid();
        // Copied into a new list so later changes to the caller's collection do not reach the
        // rule.
        rule.Senders = addresses.ToList();
        // Any kind other than the first two falls back to "noreply"; meant for category
        // suggestions.
        var what = Kind switch
        {
            SuggestionKind.KategorieRechnungen => "Rechnungen",
            SuggestionKind.KategorieNewsletter => "Newsletter",
            _ => "noreply",
        };
        // One sender: its display name from Senders, or the address if not listed, e.g. "Shop –
        // Newsletter". Several: "Newsletter von 3 Absendern".
        rule.Name = addresses.Count == 1
            ? (Senders.FirstOrDefault(s =>
                  s.Address.Equals(addresses.First(), StringComparison.OrdinalIgnoreCase))?.Name
               ?? addresses.First()) + " – " + what
            : $"{what} von {addresses.Count} Absendern";
        return rule;
    }

    /// <summary>Kurzform für die Liste.</summary>
    public string KindText => Kind switch
    {
        SuggestionKind.KategorieRechnungen => "Kategorie Rechnungen",
        SuggestionKind.KategorieNewsletter => "Kategorie Newsletter",
        SuggestionKind.KategorieNoreply => "Kategorie noreply",
        SuggestionKind.Benachrichtigung => "Benachrichtigung",
        SuggestionKind.Rechnung => "Rechnung",
        _ => "Häufiger Absender",
    };

    /// <summary>Nachweis in Prosa für das Vorschlagsfenster.</summary>
    public string Reason => Kind switch
    {
        _ when IsCategory =>
            $"{Count} Mails von {SenderName} könnten {CategoryNoun} sein. " +
            $"Vorschlag: älter als {ProposedRule.AgeText} {ProposedRule.ActionText}. " +
            "Vor dem Ausführen die Vorschau durchsehen.",
        SuggestionKind.Benachrichtigung =>
            $"Automatische Benachrichtigungen, {Count} im Ordner. " +
            $"Vorschlag: älter als {ProposedRule.AgeText} löschen.",
        SuggestionKind.Rechnung =>
            $"Betreff deutet auf Rechnungen, {Count} im Ordner. " +
            $"Vorschlag: älter als {ProposedRule.AgeText} {ProposedRule.ActionText}.",
        _ => $"{Count} Mails von diesem Absender. Vorschlag: älter als {ProposedRule.AgeText} {ProposedRule.ActionText}.",
    };

    /// <summary>
    /// Matches the word used in RuleForSenders, except that noreply gets a longer wording for the
    /// prose reason.
    /// </summary>
    private string CategoryNoun => Kind switch
    {
        SuggestionKind.KategorieRechnungen => "Rechnungen",
        SuggestionKind.KategorieNewsletter => "Newsletter",
        _ => "automatische Mails (noreply)",
    };
}

/// <summary>Einstellungen der Absender-Analyse.</summary>
public sealed class SuggestionOptions
{
    /// <summary>Ordner, in dem Rechnungen bearbeitet werden. Leer: keiner.</summary>
    public string? InvoiceFolder { get; set; }

    /// <summary>Konto des Rechnungsordners; leer = das lesende Konto.</summary>
    public string? InvoiceAccountId { get; set; }

    /// <summary>Mindestanzahl Mails, ab der ein Absender vorgeschlagen wird.</summary>
    public int MinCount { get; set; } = 5;

    /// <summary>Vorschläge je Lauf, damit die Liste prüfbar bleibt.</summary>
    public int MaxSuggestions { get; set; } = 25;

    /// <summary>Archivordner für zur-Ablage-Regeln, falls der Nutzer noch keinen gesetzt hat.</summary>
    public string ArchiveFolder { get; set; } = "Archiv";
}
