using System.Net;
using System.Text;
using DALSARIO.MailCleaner.Core;
using DALSARIO.MailCleaner.Core.Graph;
using static MailCleaner.Tests.ProgramTests;

namespace MailCleaner.Tests;

public sealed class GraphTests
{
    /// <summary>
    /// The mailbox handed to Source() with surrounding spaces is expected here trimmed, with '@'
    /// escaped as %40.
    /// </summary>
    private const string Base = "https://graph.microsoft.com/v1.0/users/info%40firma.de";

    /// <summary>Answers every request through the test's function and records it.</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(HttpMethod Method, string Url, string? Auth, string? Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // OriginalString keeps the URL exactly as the source wrote it, so escapes such as %2F
            // can be asserted.
            Requests.Add((request.Method, request.RequestUri!.OriginalString, request.Headers.Authorization?.ToString(),
                request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
            return answer(request);
        }
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static (GraphMailSource Source, Handler Handler) Source(Func<string, HttpResponseMessage> answer)
    {
        var handler = new Handler(request => answer(request.RequestUri!.OriginalString));
        return (new GraphMailSource(" info@firma.de ", _ => Task.FromResult("tok"), new HttpClient(handler)), handler);
    }

    /// <summary>
    /// Builds one page of message JSON with ids m{from} onward and an optional nextLink; the day is
    /// "0" plus i, so it is a valid date only for i from 1 to 9.
    /// </summary>
    private static string Messages(int from, int count, string? next = null) =>
        "{\"value\":[" + string.Join(",", Enumerable.Range(from, count).Select(i =>
            $"{{\"id\":\"m{i}\",\"subject\":\"S{i}\",\"sender\":{{\"emailAddress\":{{\"name\":\"N\",\"address\":\"a{i}@x.de\"}}}}," +
            $"\"receivedDateTime\":\"2024-03-0{i}T10:00:00Z\",\"isRead\":true}}")) + "]" +
        (next is null ? "" : $",\"@odata.nextLink\":\"{next}\"") + "}";

    [Fact]
    public async Task Messages_FollowNextLinkAndStopAtMax()
    {
        var (source, handler) = Source(url =>
            url.Contains("/mailFolders/inbox?") ? Json("{\"id\":\"IN\"}")
            : url == "https://next/page2" ? Json(Messages(4, 3))
            : Json(Messages(1, 3, "https://next/page2")));

        var mails = await source.GetMessagesAsync("Posteingang", null, 5, null, default);

        Assert.Equal(new[] { "m1", "m2", "m3", "m4", "m5" }, mails.Select(m => m.Id));
        Assert.Equal(new MailItem("m1", "a1@x.de", "N", "S1", new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero), true), mails[0]);
        Assert.Equal(3, handler.Requests.Count);
        Assert.Contains("/mailFolders/IN/messages?$select=id,subject,from,sender,receivedDateTime,isRead&$top=5&", handler.Requests[1].Url);
        Assert.All(handler.Requests, r => Assert.Equal("Bearer tok", r.Auth));
    }

    [Fact]
    public void MessagesUrl_WithAndWithoutCutoff()
    {
        var (source, _) = Source(_ => Json("{}"));
        // The slash in a/b is escaped as %2F; without cutoff or maximum the page size is 250 and
        // no $filter is sent.
        Assert.Equal(Base + "/mailFolders/a%2Fb/messages?$select=id,subject,from,sender,receivedDateTime,isRead&$top=250&$orderby=receivedDateTime desc",
            source.BuildMessagesUrl("a/b", null, null));
        // The cutoff is converted to UTC and loses its fraction of a second: 10:30:15.900+01:00
        // becomes 09:30:15Z.
        Assert.EndsWith("$top=40&$orderby=receivedDateTime desc&$filter=receivedDateTime le 2024-03-15T09:30:15Z",
            source.BuildMessagesUrl("IN", new DateTimeOffset(2024, 3, 15, 10, 30, 15, 900, TimeSpan.FromHours(1)), 40));
    }

    [Fact]
    public async Task Folders_ResolveWellKnownAndNestedNamesOnce()
    {
        // "archive" resolves to AR, whose child 2024 has id Y24; the top level lists only
        // Projekte, and every other folder list is empty.
        var (source, handler) = Source(url =>
            url.Contains("/mailFolders/archive?") ? Json("{\"id\":\"AR\"}")
            : url.StartsWith(Base + "/mailFolders/AR/childFolders") ? Json("{\"value\":[{\"id\":\"Y24\",\"displayName\":\"2024\"}]}")
            : url.StartsWith(Base + "/mailFolders?") ? Json("{\"value\":[{\"id\":\"PR\",\"displayName\":\"Projekte\"}]}")
            : Json("{\"value\":[]}"));

        // Backslash or slash separate levels, and case and a trailing slash don't matter; "Archiv"
        // is expected to go to the well-known archive folder.
        Assert.Equal("Y24", await source.ResolveFolderAsync(@"Archiv\2024", default));
        Assert.Equal("Y24", await source.ResolveFolderAsync("archiv/2024/", default));
        // The second lookup of the same path makes no request, so resolved folders are cached.
        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal("PR", await source.ResolveFolderAsync("projekte", default));
        // With no child Alt under Projekte, resolution throws, naming the full path and the
        // mailbox.
        var missing = await Assert.ThrowsAsync<MailSourceException>(() => source.ResolveFolderAsync("Projekte/Alt", default));
        Assert.Equal("Ordner „Projekte/Alt“ in info@firma.de nicht gefunden.", missing.Message);
        await Assert.ThrowsAsync<MailSourceException>(() => source.ResolveFolderAsync(" / ", default));
    }

    [Fact]
    public async Task Moves_GoToDeletedItemsAndNeverToAnotherMailbox()
    {
        var (source, handler) = Source(_ => Json("{\"id\":\"neu\"}", HttpStatusCode.Created));
        var mail = Mail("A/1", "a@x.de", "", DateTimeOffset.Now);

        await source.MoveToDeletedAsync(mail, default);

        var request = Assert.Single(handler.Requests);
        // The message id A/1 is escaped as A%2F1, and the move targets the well-known name
        // deleteditems.
        Assert.Equal((HttpMethod.Post, Base + "/messages/A%2F1/move"), (request.Method, request.Url));
        Assert.Equal("{\"destinationId\":\"deleteditems\"}", request.Body);
        // A move to another mailbox throws before any request, so the count stays at one.
        await Assert.ThrowsAsync<MailSourceException>(() => source.MoveToMailboxAsync(mail, source, "Archiv", default));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task Errors_AreTranslatedAndThrottlingIsRetried()
    {
        var (source, handler) = Source(_ => Json("{}"));
        // A 403 and this 404 both give the no-access text with status and server message. A body
        // that isn't JSON gives only status and reason. A 401 gives the expired sign-in text.
        Assert.StartsWith("Kein Zugriff auf das Postfach info@firma.de (403: nein).", source.DescribeError(HttpStatusCode.Forbidden, "{\"error\":{\"message\":\"nein\"}}"));
        Assert.StartsWith("Kein Zugriff auf das Postfach info@firma.de (404: ", source.DescribeError(HttpStatusCode.NotFound, "{\"error\":{\"message\":\"The mailbox is unknown\"}}"));
        Assert.Equal("Microsoft Graph: 404 NotFound", source.DescribeError(HttpStatusCode.NotFound, "kein JSON"));
        Assert.Equal("Anmeldung abgelaufen oder ungültig (abgelaufen).", source.DescribeError(HttpStatusCode.Unauthorized, "{\"error\":{\"message\":\"abgelaufen\"}}"));

        var calls = 0;
        (source, handler) = Source(url =>
        {
            // The first answer is 429 with Retry-After 0, so the source retries without waiting
            // and the second request returns IN.
            if (calls++ > 0) return Json("{\"id\":\"IN\"}");
            var throttled = Json("{}", HttpStatusCode.TooManyRequests);
            throttled.Headers.Add("Retry-After", "0");
            return throttled;
        });
        Assert.Equal("IN", await source.ResolveFolderAsync("Posteingang", default));
        Assert.Equal(2, handler.Requests.Count);

        (source, _) = Source(_ => Json("{\"error\":{\"message\":\"Zugriff verweigert\"}}", HttpStatusCode.Forbidden));
        var denied = await Assert.ThrowsAsync<MailSourceException>(() => source.GetFolderPathsAsync(default));
        Assert.Contains("Zugriff verweigert", denied.Message);
    }

    [Fact]
    public void MailSources_OneSourceAnAccountGraphNeedsAClientIdAndTakesTheEndpoint()
    {
        var created = 0;
        // The factory counts the sources built. The same Outlook address in another case reuses
        // the first source, while a Graph account for it needs its own, giving 2.
        using var sources = new MailSources(() => new MailCleanerSettings(), _ => { created++; return new MemorySource(); });
        var first = sources.For(MailAccount.Create(AccountKind.Outlook, "A@b.de"));
        Assert.Same(first, sources.For(MailAccount.Create(AccountKind.Outlook, "a@B.de")));
        sources.For(MailAccount.Create(AccountKind.Graph, "a@b.de"));
        Assert.Equal(2, created);

        using var real = new MailSources(() => new MailCleanerSettings());
        var error = Assert.Throws<MailSourceException>(() => real.For(MailAccount.Create(AccountKind.Graph, "a@b.de")));
        Assert.Contains("Anwendungs-ID der App-Registrierung", error.Message);

        var settings = new MailCleanerSettings { Graph = { ClientId = Guid.NewGuid().ToString(), Endpoint = "http://127.0.0.1:5080/v1.0/" } };
        using var local = new MailSources(() => settings);
        var graph = Assert.IsType<GraphMailSource>(local.For(MailAccount.Create(AccountKind.Graph, "a@b.de")));
        Assert.StartsWith("http://127.0.0.1:5080/v1.0/users/a%40b.de/mailFolders/IN/messages?", graph.BuildMessagesUrl("IN", null, null));
    }
}
