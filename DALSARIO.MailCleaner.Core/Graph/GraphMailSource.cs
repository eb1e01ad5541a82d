/*
 * Reads and moves mails in one mailbox through Microsoft Graph REST calls under /users/{mailbox}.
 * Folder paths such as "Haus/Rechnungen" are turned into Graph folder ids, either through a
 * well-known folder name or by searching child folders by name, and the result is cached in
 * _folderIds, which GetFolderPathsAsync also fills. Message and folder listings follow
 * @odata.nextLink page by page. Every request runs through SendAsync, which fetches a bearer token
 * on each attempt, waits and retries on throttling, and turns other failures into a
 * MailSourceException worded by DescribeError.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALSARIO.MailCleaner.Core.Graph;

/// <summary>
/// Anbindung an Microsoft Graph.
/// </summary>
public sealed class GraphMailSource : IMailSource
{
    private const string Root = "https://graph.microsoft.com/v1.0";
    /// <summary>
    /// Upper bound for $top on every message and folder listing; larger results arrive through
    /// further pages.
    /// </summary>
    private const int PageSize = 250;

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client itself, so Dispose never disposes a client
    /// the caller passed in.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Called before every HTTP attempt, including retries, with the caller's cancellation token.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _token;
    private readonly string _mailbox;
    private readonly string _root;

    /// <summary>Zwischenspeicher für aufgelöste Ordner-Ids, Schlüssel: "Posteingang" bzw. "Haus/Rechnungen".</summary>
    private readonly Dictionary<string, string> _folderIds = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="root">Graph-Adresse statt <see cref="Root"/>; leer = Microsoft Graph.</param>
    public GraphMailSource(string mailbox, Func<CancellationToken, Task<string>> token, HttpClient? http = null, string? root = null)
    {
        _mailbox = mailbox.Trim();
        _root = string.IsNullOrWhiteSpace(root) ? Root : root.Trim().TrimEnd('/');
        _token = token;
        _ownsHttp = http == null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    }

    public string Description => "M365 " + _mailbox;

    private string Base => _root + "/users/" + Uri.EscapeDataString(_mailbox);

    // ---- Lesen ---------------------------------------------------------------

    public async Task<IReadOnlyList<MailItem>> GetMessagesAsync(
        string folder, DateTimeOffset? receivedBefore, int? max,
        IProgress<int>? progress, CancellationToken ct)
    {
        // Resolving first means a missing folder throws before any message is requested.
        var folderId = await ResolveFolderAsync(folder, ct);

        // $select nimmt nur die Felder mit, die Regeln auswerten – Graph liefert sonst den
        // ganzen Mail-Body mit, und bei 5.000 Mails sind das Dutzende Megabyte.
        var url = BuildMessagesUrl(folderId, receivedBefore, max);
        var result = new List<MailItem>();
        while (url != null)
        {
            var page = await GetAsync<Page<GraphMessage>>(url, ct);
            foreach (var m in page.Value)
            {
                result.Add(ToMailItem(m));
                // Returns in the middle of a page as soon as max is reached, so the progress
                // report for that last page is skipped.
                if (max.HasValue && result.Count >= max.Value) return result;
            }
            // Reports the running total after each full page, for example 250, then 500.
            progress?.Report(result.Count);
            url = page.NextLink;
        }
        return result;
    }

    /// <summary>$orderby und $filter auf receivedDateTime sind in Graph zusammen zulässig, wenn das gefilterte Datum in der Sortierung an erster Stelle steht.</summary>
    internal string BuildMessagesUrl(string folderId, DateTimeOffset? receivedBefore, int? max)
    {
        // With max null or 1000 the page size is 250; with max 40 only 40 are requested.
        var top = Math.Min(PageSize, max ?? PageSize);
        var url = $"{Base}/mailFolders/{Uri.EscapeDataString(folderId)}/messages" +
                  $"?$select=id,subject,from,sender,receivedDateTime,isRead&$top={top}" +
                  "&$orderby=receivedDateTime desc";
        if (receivedBefore != null)
        {
            // Das Datum kommt literal als fester UTC-Zeitstempel in den Filter.
            var stamp = receivedBefore.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture);
            // "le" also includes a mail received exactly at the stamp.
            url += "&$filter=receivedDateTime le " + stamp;
        }
        return url;
    }

    internal static MailItem ToMailItem(GraphMessage m)
    {
        // The From address is used first and Sender is the fallback; if both are missing, the
        // address and name become empty strings.
        var addr = m.From?.EmailAddress ?? m.Sender?.EmailAddress;
        return new MailItem(m.Id, addr?.Address ?? "", addr?.Name ?? "",
            m.Subject ?? "", m.ReceivedDateTime, m.IsRead);
    }

    public async Task<IReadOnlyList<string>> GetFolderPathsAsync(CancellationToken ct)
    {
        var result = new List<string>();
        // Starts at the top-level folders with an empty prefix and depth 0.
        await WalkAsync(Base + $"/mailFolders?$top={PageSize}&$select=id,displayName,childFolderCount", "", 0, result, ct);
        return result;
    }

    private async Task WalkAsync(string url, string prefix, int depth, List<string> result, CancellationToken ct)
    {
        while (url != null)
        {
            var page = await GetAsync<Page<GraphFolder>>(url, ct);
            foreach (var f in page.Value)
            {
                var path = prefix.Length == 0 ? f.DisplayName : prefix + "/" + f.DisplayName;
                // Fills the same cache that ResolveFolderAsync reads, so moves after a listing
                // need no further lookup.
                _folderIds[path] = f.Id;
                result.Add(path);
                // Only folders at depth 0 to 3 are expanded, so at most five levels appear in the
                // result and anything deeper is not listed.
                if (f.ChildFolderCount > 0 && depth < 4)
                    await WalkAsync(Base + "/mailFolders/" + f.Id +
                        $"/childFolders?$top={PageSize}&$select=id,displayName,childFolderCount",
                        path, depth + 1, result, ct);
            }
            url = page.NextLink;
        }
    }

    /// <summary>
    /// Only resolves the path and fills the cache; a missing segment surfaces as the
    /// MailSourceException from FindChildAsync.
    /// </summary>
    public async Task EnsureFolderAsync(string folder, CancellationToken ct) =>
        await ResolveFolderAsync(folder, ct);

    /// <summary>Löst „Haus/Rechnungen" zur Ordner-Id auf.</summary>
    internal async Task<string> ResolveFolderAsync(string path, CancellationToken ct)
    {
        var parts = FolderNames.Split(path);
        if (parts.Length == 0) throw new MailSourceException("Ordner fehlt.");
        var key = string.Join('/', parts);
        // The cache key is the split parts joined with "/", so the lookup does not depend on how
        // the caller wrote the path.
        if (_folderIds.TryGetValue(key, out var cached)) return cached;

        string id;

        // A first segment that maps to a well-known Graph folder is fetched directly by that name
        // instead of being searched for.
        var wellKnown = FolderNames.WellKnown(parts[0]);
        if (wellKnown != null)
        {
            var f = await GetAsync<GraphFolder>(Base + "/mailFolders/" + wellKnown + "?$select=id,displayName", ct);
            id = f.Id;
        }
        else
        {
            // Otherwise the first segment is searched among the top-level folders by display name.
            id = await FindChildAsync(Base + "/mailFolders", parts[0], path, ct);
        }

        // Each further segment is looked up under the previous id: for "Haus/Rechnungen",
        // "Rechnungen" is searched in the childFolders of "Haus".
        for (var i = 1; i < parts.Length; i++)
            id = await FindChildAsync(Base + "/mailFolders/" + id + "/childFolders", parts[i], path, ct);

        // Only the full path is cached, not its parent prefixes.
        _folderIds[key] = id;
        return id;
    }

    private async Task<string> FindChildAsync(string listUrl, string name, string fullPath, CancellationToken ct)
    {
        var url = listUrl + $"?$top={PageSize}&$select=id,displayName";
        while (url != null)
        {
            var page = await GetAsync<Page<GraphFolder>>(url, ct);
            // The name match ignores case, and when names repeat the first folder on the page
            // wins.
            var hit = page.Value.FirstOrDefault(f =>
                string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.Id;
            url = page.NextLink;
        }
        // Reached only after the last page has been searched without a match.
        throw new MailSourceException($"Ordner „{fullPath}“ in {_mailbox} nicht gefunden.");
    }

    // ---- Schreiben -----------------------------------------------------------

    /// <summary>
    /// Verschiebt in Graphs vordefinierten Ordner Gelöschte Elemente. Die Mail ist danach auch
    /// in Outlook weg, der Papierkorb leert sich nach seiner normalen Frist.
    /// </summary>
    public Task MoveToDeletedAsync(MailItem mail, CancellationToken ct) =>
        MoveToIdAsync(mail, "deleteditems", ct);

    public async Task MoveAsync(MailItem mail, string targetFolder, CancellationToken ct)
    {
        var id = await ResolveFolderAsync(targetFolder, ct);
        await MoveToIdAsync(mail, id, ct);
    }

    /// <summary>
    /// Always throws, whatever the target is.
    /// </summary>
    public Task MoveToMailboxAsync(MailItem mail, IMailSource target, string targetFolder, CancellationToken ct) =>
        throw new MailSourceException(
            "Microsoft Graph kann nicht in ein anderes Postfach verschieben. " +
            "Beide Postfächer über Outlook übernehmen.");

    private async Task MoveToIdAsync(MailItem mail, string destinationId, CancellationToken ct)
    {
        // Graph also accepts well-known names such as "deleteditems" as destinationId; the
        // response body is discarded.
        using var response = await SendAsync(() =>
            new HttpRequestMessage(HttpMethod.Post, Base + "/messages/" + Uri.EscapeDataString(mail.Id) + "/move")
            { Content = JsonContent.Create(new { destinationId }) }, ct);
    }

    // ---- HTTP ----------------------------------------------------------------

    internal static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private async Task<T> GetAsync<T>(string url, CancellationToken ct)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct);
        // The Web defaults map camelCase JSON to these properties; a JSON null body becomes a
        // MailSourceException.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct)
            ?? throw new MailSourceException("Leere Antwort von Microsoft Graph.");
    }

    /// <summary>
    /// Schickt eine Anfrage und behandelt Drosselung (429/503) mit einfachem Warten. Token wird
    /// je Versuch neu geholt – bei gecachtem Konto ist das lokal.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> create, CancellationToken ct)
    {
        // The loop only ends by returning a success or by throwing.
        for (var attempt = 1; ; attempt++)
        {
            // A new request is built on each attempt because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var request = create();
            var token = await _token(ct);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await _http.SendAsync(request, ct);
            // On success the response is returned undisposed; the caller disposes it.
            if (response.IsSuccessStatusCode) return response;

            // Throttling is retried at most four times; on the fifth attempt a 429 or 503 falls
            // through to the error path.
            if ((response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                && attempt < 5)
            {
                // Uses the Retry-After delta when the server gives one, otherwise waits 2, 4, 6
                // and 8 seconds.
                var wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 * attempt);
                response.Dispose();
                await Task.Delay(wait, ct);
                continue;
            }

            // The body is read before disposing so that DescribeError can quote Graph's message.
            var body = await response.Content.ReadAsStringAsync(ct);
            response.Dispose();
            throw new MailSourceException(DescribeError(response.StatusCode, body));
        }
    }

    /// <summary>Übersetzt die typischen Graph-Fehler in Sätze, mit denen Nutzer etwas anfangen.</summary>
    internal string DescribeError(HttpStatusCode status, string body)
    {
        string? message = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Expects {"error":{"message":...}}; any other body leaves message null.
            message = doc.RootElement.GetProperty("error").GetProperty("message").GetString();
        }
        catch (Exception)
        {
            // kein standardisierter Fehlerkörper – der rohe Status reicht
        }

        // A 403 always counts as missing mailbox access; a 404 counts only if Graph's message
        // mentions "mailbox".
        if (status == HttpStatusCode.Forbidden ||
            (status == HttpStatusCode.NotFound && (message?.Contains("mailbox", StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            return $"Kein Zugriff auf das Postfach {_mailbox} ({(int)status}: {message}). " +
                   "Für freigegebene Postfächer braucht der angemeldete Benutzer Vollzugriff.";
        }
        if (status == HttpStatusCode.Unauthorized)
            return "Anmeldung abgelaufen oder ungültig (" + message + ").";

        // Without a message the enum name is used, for example "Microsoft Graph: 500
        // InternalServerError".
        return $"Microsoft Graph: {(int)status} {message ?? status.ToString()}";
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    // ---- Antwortformen -------------------------------------------------------

    internal sealed class Page<T>
    {
        public List<T> Value { get; set; } = new();
        [JsonPropertyName("@odata.nextLink")]
        public string? NextLink { get; set; }
    }

    internal sealed class GraphFolder
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// WalkAsync uses this only to decide whether to descend into the folder.
        /// </summary>
        public int ChildFolderCount { get; set; }
    }

    internal sealed class GraphMessage
    {
        public string Id { get; set; } = "";
        public string? Subject { get; set; }
        public Recipient? From { get; set; }
        public Recipient? Sender { get; set; }
        public DateTimeOffset ReceivedDateTime { get; set; }
        public bool IsRead { get; set; }
    }

    internal sealed class Recipient
    {
        public EmailAddress? EmailAddress { get; set; }
    }

    internal sealed class EmailAddress
    {
        public string? Name { get; set; }
        public string? Address { get; set; }
    }
}
