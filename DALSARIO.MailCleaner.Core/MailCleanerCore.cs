/*
 * Defines mail accounts, cleanup rules, settings and the matching logic that decides which mails a
 * rule affects, plus a cache that hands out one mail source per account. MailSources resolves a
 * source by account ID and creates Outlook or Graph sources on first use. Graph sources share one
 * GraphAuth for as long as ClientId and Tenant stay unchanged. Reset disposes the cached sources,
 * so the next For call builds new ones from the current settings. Rules refer to accounts by the
 * stable IDs from MailAccount.MakeId, Validate checks a rule, and RuleMatcher tests each MailItem
 * against a rule's age, read flag, sender and subject conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DALSARIO.MailCleaner.Core.Outlook;
using DALSARIO.MailCleaner.Core.Graph;




namespace DALSARIO.MailCleaner.Core;




/// <summary>
/// For and Reset both lock on the _sources dictionary. CreateGraph runs only inside that lock, so
/// changes to _auth and _authKey also happen under it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MailSources : IDisposable
{
    /// <summary>
    /// Die aktuellen Einstellungen — als Funktion, damit jede Auflösung den neuesten Stand sieht.
    /// </summary>
    private readonly Func<MailCleanerSettings> _settings;
    private readonly Dictionary<string, IMailSource> _sources;
    /// <summary>
    /// When set, this replaces both the Outlook and the Graph construction for every account.
    /// </summary>
    private readonly Func<MailAccount, IMailSource>? _factory;                  // Test-Naht (s. Konstruktor)
    private readonly HttpClient _http;
    private GraphAuth? _auth;                                // geteilt zwischen den Graph-Konten
    /// <summary>
    /// Holds the "ClientId|Tenant" key that the current _auth was built for.
    /// </summary>
    private string? _authKey;

    /// <param name="settings">Aktuelle Einstellungen (Graph-ClientId, Tenant); wird pro Auflösung gelesen.</param>
    /// <param name="factory">Optional: erzeugt die Quelle für ein Konto selbst (Tests).</param>
    public MailSources(Func<MailCleanerSettings> settings,
                       Func<MailAccount, IMailSource>? factory = null)
    {
        _settings = settings;
        _factory = factory;
        _sources = new Dictionary<string, IMailSource>(StringComparer.OrdinalIgnoreCase);
        // One client with a 100-second timeout, shared by all Graph sources and disposed only in
        // Dispose.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    }

    /// <summary>Holt die Quelle für ein Konto — eine je Konto, wiederverwendet.</summary>
    public IMailSource For(MailAccount account)
    {
        lock (_sources)
        {
            // A cache hit returns the existing instance even if the settings have changed since
            // then; only Reset drops it.
            if (_sources.TryGetValue(account.Id, out var existing)) return existing;

            IMailSource source;
            if (_factory is not null) source = _factory(account);
            else if (account.Kind == AccountKind.Outlook) source = new OutlookMailSource(account.Address);
            else source = CreateGraph(account);

            _sources[account.Id] = source;
            return source;
        }
    }

    /// <summary>
    /// Copied into GraphAuth only when a new GraphAuth is created, so setting it later does not
    /// reach an existing one.
    /// </summary>
    public Func<nint>? ParentWindow { get; set; }   // Fenster für die Anmeldung

    private GraphMailSource CreateGraph(MailAccount account)
    {
        var graph = _settings().Graph;   // je Auflösung aktuell
        // Example: ClientId "abc" and Tenant "organizations" give "abc|organizations"; a null
        // ClientId gives "|organizations".
        var key = graph.ClientId + "|" + graph.Tenant;
        // Ändern sich ClientId oder Tenant, braucht es eine frische Authentifizierung;
        // die bisherige Quelle (alter Auth/Zugriffstoken) ist dann nicht mehr zu gebrauchen.
        if (_auth is null || _authKey != key)
        {
            _auth = new GraphAuth(graph) { ParentWindow = ParentWindow };
            _authKey = key;
        }

        // The local copy is what the token lambda captures, so a later replacement of _auth does
        // not redirect this source's token requests.
        var auth = _auth;
        // The mailbox address doubles as the login name when no separate LoginUser is set.
        var login = string.IsNullOrWhiteSpace(account.LoginUser) ? account.Address : account.LoginUser;
        return new GraphMailSource(account.Address, ct => auth.GetTokenAsync(login, ct), _http, graph.Endpoint);
    }

    /// <summary>Nach einer Einstellungsänderung: Quellen neu aufbauen.</summary>
    public void Reset()
    {
        lock (_sources)
        {
            // Keeps _auth and _authKey; a new GraphAuth is created only when the key differs on
            // the next Graph resolution.
            foreach (var source in _sources.Values) source.Dispose();
            _sources.Clear();
        }
    }

    /// <summary>
    /// Completes immediately if no Graph source has been created yet.
    /// </summary>
    public Task SignOutAsync() => _auth?.SignOutAllAsync() ?? Task.CompletedTask;

    public void Dispose()
    {
        // Disposes the sources before the shared HttpClient they were given.
        Reset();
        _http.Dispose();
    }
}




public sealed class MailAccount
{
    public string Id { get; set; } = "";          // stabil — Regeln hängen daran
    public AccountKind Kind { get; set; }
    public string Address { get; set; } = "";     // Postfach-Adresse
    public string? DisplayName { get; set; }
    public string? LoginUser { get; set; }        // Graph: Anmelde-UPN, wenn abweichend

    public static string MakeId(AccountKind kind, string address) =>
        kind.ToString().ToLowerInvariant() + ":" + address.Trim().ToLowerInvariant();

    public static string AddressOf(string id) =>
        id.Contains(':') ? id.Substring(id.IndexOf(':') + 1) : id;   // Fallback: ID ohne Präfix

    /// <summary>Gehört die ID zum angegebenen Konto-Typ?</summary>
    public static bool IsKind(string id, AccountKind kind) =>
        id.StartsWith(kind.ToString().ToLowerInvariant() + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Address keeps its original case after trimming, while the ID is lowercased.
    /// </summary>
    public static MailAccount Create(AccountKind kind, string address, string? displayName = null, string? loginUser = null) =>
        new() { Id = MakeId(kind, address), Kind = kind, Address = address.Trim(), DisplayName = displayName, LoginUser = loginUser };

    [JsonIgnore]
    public string Label => (string.IsNullOrWhiteSpace(DisplayName) ? Address : DisplayName)
                           + " (" + (Kind == AccountKind.Graph ? "M365" : "Outlook") + ")";
    public override string ToString() => Label;
}




public sealed class MailRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Matches a MailAccount.Id, which is what For and FindAccount look up.
    /// </summary>
    public string AccountId { get; set; } = "";               // Konto-ID (stabil)

    // Wo geprüft wird
    public string Folder { get; set; } = FolderNames.Inbox;
    /// <summary>
    /// When true, unread mails never match.
    /// </summary>
    public bool OnlyRead { get; set; }

    /// <summary>Mindestalter in Stunden: nur Mails, die mindestens so alt sind, werden behandelt.</summary>
    public double MinAgeHours { get; set; } = 24;

    // Absender (leer = alle); Eintrag „@domain.tld“ trifft die ganze Domain
    public List<string> Senders { get; set; } = new();

    // Betreff
    public List<string> SubjectContains { get; set; } = new();   // leer = ohne diese Einschränkung
    public List<string> SubjectExcludes { get; set; } = new();   // Ausnahmeliste

    // Aktion
    public RuleAction Action { get; set; } = RuleAction.Loeschen;
    /// <summary>
    /// Split into segments by FolderNames.Split.
    /// </summary>
    public string? TargetFolder { get; set; }     // bei Verschieben — Pfad wie „03 Archiv/2024“
    public string? TargetAccountId { get; set; }  // Ziel-Konto bei Verschieben zwischen Postfächern

    /// <summary>
    /// Moving to a TargetAccountId that equals AccountId, ignoring case, counts as the same mailbox
    /// and not as cross-mailbox.
    /// </summary>
    [JsonIgnore]
    public bool IsCrossMailbox =>
        Action == RuleAction.Verschieben && !string.IsNullOrWhiteSpace(TargetAccountId) &&
        !string.Equals(TargetAccountId, AccountId, StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string ActionText => Action == RuleAction.Loeschen
        ? "in Gelöschte Elemente"
        : (string.IsNullOrWhiteSpace(TargetFolder) ? "in einen Ordner (noch wählen)"
            : IsCrossMailbox ? $"nach „{TargetFolder}“ in {MailAccount.AddressOf(TargetAccountId!)}"
                             : $"nach „{TargetFolder}“");

    [JsonIgnore]
    public string AgeText => FormatAge(MinAgeHours);

    /// <summary>
    /// Whole multiples of 24 hours are shown as days: 24 gives "1 Tag", 72 gives "3 Tage". Anything
    /// else stays in hours: 36 gives "36 Stunden", and fractions keep one optional decimal.
    /// </summary>
    public static string FormatAge(double hours) => hours >= 24 && hours % 24 == 0
        ? (hours == 24 ? "1 Tag" : $"{hours / 24:0} Tage")
        : (hours == 1 ? "1 Stunde" : $"{hours:0.#} Stunden");

    public MailRule Clone()
    {
        // The copy keeps the same Id. The three lists are copied so edits to the copy do not
        // change the original.
        var copy = (MailRule)MemberwiseClone();
        copy.Senders = Senders.ToList();
        copy.SubjectContains = SubjectContains.ToList();
        copy.SubjectExcludes = SubjectExcludes.ToList();
        return copy;
    }

    /// <summary>
    /// Returns every problem found; an empty list means the rule is valid.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Name)) errors.Add("Name fehlt.");
        if (string.IsNullOrWhiteSpace(AccountId)) errors.Add("Konto fehlt.");
        if (string.IsNullOrWhiteSpace(Folder)) errors.Add("Ordner fehlt.");
        if (MinAgeHours < 1) errors.Add("Alter mindestens 1 Stunde.");
        if (Action == RuleAction.Verschieben && string.IsNullOrWhiteSpace(TargetFolder)) errors.Add("Zielordner fehlt.");
        // The comparison ignores the separator and case, so "Posteingang/Alt" and
        // "posteingang\alt" count as the same folder.
        if (Action == RuleAction.Verschieben && !IsCrossMailbox && FolderNames.Same(TargetFolder, Folder)) errors.Add("Zielordner ist derselbe wie der Ordner der Regel.");
        // Both IDs must carry the "outlook:" prefix that MakeId writes.
        if (IsCrossMailbox && (!MailAccount.IsKind(AccountId, AccountKind.Outlook) ||
                               !MailAccount.IsKind(TargetAccountId!, AccountKind.Outlook)))
            errors.Add("In ein anderes Postfach verschieben geht nur, wenn beide Postfächer über Outlook laufen (Microsoft Graph kann das nicht).");
        // Only non-blank entries count, and SubjectExcludes alone do not, so a deleting rule
        // cannot match every mail of its folder.
        if (Action == RuleAction.Loeschen && Clean(Senders).Count == 0 && Clean(SubjectContains).Count == 0)
            errors.Add("Löschen braucht mindestens einen Absender oder ein Betreff-Stichwort.");
        return errors;
    }

    /// <summary>
    /// A null list gives an empty list; entries are trimmed and blank ones dropped.
    /// </summary>
    public static List<string> Clean(IEnumerable<string>? values) =>
        values?.Select(v => v.Trim()).Where(v => v.Length > 0).ToList() ?? new List<string>();
}




/// <param name="Id">Stabile Nachrichten-ID des Anbieters (EntryID / Graph-Id)</param>
/// <summary>
/// Eine einzelne E-Mail, wie die Bereinigung sie sieht.
/// </summary>
public sealed record MailItem(string Id, string SenderAddress, string SenderName,
                              string Subject, DateTimeOffset Received, bool IsRead);




public sealed class MailCleanerSettings
{
    public int Version { get; set; } = 1;
    public GraphSettings Graph { get; set; } = new();
    public List<MailAccount> Accounts { get; set; } = new();
    public List<MailRule> Rules { get; set; } = new();

    /// <summary>
    /// Returns null when nothing matches and the first entry when IDs repeat.
    /// </summary>
    public MailAccount? FindAccount(string id) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
}




public sealed class GraphSettings
{
    public string? ClientId { get; set; }                  // App-Registrierung in Microsoft Entra
    public string Tenant { get; set; } = "organizations";
    public string? Endpoint { get; set; }                  // Graph-Adresse; leer = Microsoft Graph (v1.0)
}




/// <summary>Ordnernamen der beiden festen Ablagen — wie Outlook sie deutsch nennt.</summary>
public static class FolderNames
{
    public const string Inbox = "Posteingang";
    public const string DeletedItems = "Gelöschte Elemente";

    /// <summary>
    /// Zerlegt einen Ordnerpfad: Trenner sind „\“ und „/“, außer ein „/“ mit Leerzeichen auf
    /// beiden Seiten (so bleibt „Personal / Klausuren“ ein Teil). Leere Teile fallen weg.
    /// </summary>
    public static string[] Split(string path) =>
        System.Text.RegularExpressions.Regex.Split(path ?? "", @"(?<! )/|/(?! )|\\")
                                            .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

    /// <summary>Zwei Ordnerpfade gleich (unabhängig von Trenner und Groß-/Kleinschreibung)?</summary>
    public static bool Same(string? a, string? b) =>
        string.Equals(string.Join('/', Split(a ?? "")), string.Join('/', Split(b ?? "")), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Well-Known-Name eines festen Ordners (deutsch oder englisch benannt), sonst <c>null</c>.
    /// </summary>
    public static string? WellKnown(string segment) => segment.Trim().ToLowerInvariant() switch
    {
        "posteingang" or "inbox" => "inbox",
        "gelöschte elemente" or "gelöschte objekte" or "deleted items" or "deleteditems" => "deleteditems",
        "gesendete elemente" or "gesendete objekte" or "sent items" or "sentitems" => "sentitems",
        "archiv" or "archive" => "archive",
        "junk-e-mail" or "junk email" or "junkemail" => "junkemail",
        _ => null,
    };
}




public static class RuleMatcher
{
    /// <summary>
    /// Example: now is 10:00 and MinAgeHours is 24, so the cutoff is 10:00 on the previous day.
    /// </summary>
    public static DateTimeOffset Cutoff(MailRule rule, DateTimeOffset now) =>
        now.AddHours(-rule.MinAgeHours);

    /// <summary>
    /// A mail received exactly at the cutoff still matches, because the test is &lt;=.
    /// </summary>
    public static bool Matches(MailRule rule, MailItem mail, DateTimeOffset now) =>
        mail.Received <= Cutoff(rule, now) && MatchesIgnoringAge(rule, mail);

    /// <summary>Prüft alle Bedingungen der Regel außer dem Alter.</summary>
    public static bool MatchesIgnoringAge(MailRule rule, MailItem mail)
    {
        if (rule.OnlyRead && !mail.IsRead) return false;

        // Sender entries are alternatives: one hit is enough.
        var senders = MailRule.Clean(rule.Senders);
        if (senders.Count > 0 && !senders.Any(s => SenderMatches(s, mail))) return false;

        // A null subject becomes empty, so a non-empty keyword list rejects the mail and
        // exclusions never apply.
        var subject = mail.Subject ?? "";
        var must = MailRule.Clean(rule.SubjectContains);
        // Keywords are also alternatives: ["Rechnung","Newsletter"] matches "Newsletter März".
        if (must.Count > 0 && !must.Any(s => Contains(subject, s))) return false;
        // Any exclusion hit rejects, so adding "wichtig" drops "Newsletter wichtig".
        if (MailRule.Clean(rule.SubjectExcludes).Any(s => Contains(subject, s))) return false;

        return true;
    }

    internal static bool SenderMatches(string pattern, MailItem mail)
    {
        var address = mail.SenderAddress ?? "";
        if (pattern.StartsWith('@'))
        {
            // "@example.de" matches the hosts example.de and sub.example.de but not myexample.de,
            // because a suffix match needs the leading dot.
            var domain = pattern[1..];
            // The last '@' is taken, so the host is everything after it.
            var at = address.LastIndexOf('@');
            if (at < 0) return false;   // kein '@' (Exchange-interner Absender o.ä.)
            var host = address[(at + 1)..];
            return host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }
        return Contains(address, pattern) || Contains(mail.SenderName ?? "", pattern);
    }

    private static bool Contains(string text, string value) =>
        text.Contains(value, StringComparison.OrdinalIgnoreCase);
}




/// <summary>
/// Count mirrors Matches.Count. TargetAccount is set only through an initializer and is otherwise
/// null.
/// </summary>
public sealed record RulePreview(MailRule Rule, MailAccount Account, DateTimeOffset CreatedAt, IReadOnlyList<MailItem> Matches)
{
    public MailAccount? TargetAccount { get; init; }

    public int Count => Matches.Count;
}




/// <summary>
/// Moved counts successful actions. Failed pairs each mail that could not be handled with its error
/// text.
/// </summary>
public sealed record RuleExecutionResult(
    MailRule Rule,
    int Moved,
    IReadOnlyList<(MailItem Mail, string Error)> Failed)
{
    public bool Cancelled { get; init; }         // auf Wunsch angehalten
}
