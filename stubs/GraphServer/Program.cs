// Stand-in for the Microsoft Graph mail server: serves, from a JSON file of mailboxes, exactly the
// calls that Graph/GraphMailSource.cs makes, under /v1.0/users/{mailbox}/. The mailboxes live in
// memory for the server's lifetime, so moved mails stay moved until it stops; the file is only read.
// Start: dotnet run --project stubs/GraphServer -- --urls http://127.0.0.1:5080 <postfaecher.json>
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var file = args.LastOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
if (file is null)
{
    Console.Error.WriteLine("Aufruf: GraphServer --urls http://127.0.0.1:5080 <postfaecher.json>");
    return 2;
}
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
};
var mailboxes = JsonSerializer.Deserialize<List<Mailbox>>(File.ReadAllText(file), json) ?? new();

var builder = WebApplication.CreateBuilder(args.Where(a => a != file).ToArray());
var app = builder.Build();

IResult Error(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, json, statusCode: status);

// Graph's paging: $top per page (10 if not given), $skip in the absolute nextLink.
IResult Page<T>(HttpRequest request, IEnumerable<T> items)
{
    var top = int.TryParse(request.Query["$top"], out var t) && t > 0 ? t : 10;
    var skip = int.TryParse(request.Query["$skip"], out var s) ? s : 0;
    var list = items.ToList();
    string? next = null;
    if (skip + top < list.Count)
    {
        var query = QueryString.Create(request.Query.Where(q => q.Key != "$skip")
            .Append(new("$skip", (skip + top).ToString(CultureInfo.InvariantCulture))));
        next = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{query}";
    }
    return Results.Json(new Dictionary<string, object?>
    {
        ["value"] = list.Skip(skip).Take(top).ToList(),
        ["@odata.nextLink"] = next,
    }, json);
}

object FolderInfo(Folder f) => new { f.Id, f.DisplayName, ChildFolderCount = f.ChildFolders.Count };

IResult WithMailbox(string address, Func<Mailbox, IResult> work)
{
    lock (mailboxes)
    {
        var mailbox = mailboxes.FirstOrDefault(m => string.Equals(m.Address, address, StringComparison.OrdinalIgnoreCase));
        return mailbox is null
            ? Error(404, "ErrorInvalidUser", $"The mailbox '{address}' is not known on this server.")
            : work(mailbox);
    }
}

IResult FolderNotFound() => Error(404, "ErrorItemNotFound", "The specified folder was not found in the store.");

app.Use(async (context, next) =>
{
    // Any Authorization header that begins with "Bearer " passes, whatever token follows;
    // Microsoft Graph validates the access token and rejects an invalid one with 401.
    if (!context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
    {
        await Error(401, "InvalidAuthenticationToken", "Access token is empty.").ExecuteAsync(context);
        return;
    }
    await next();
});

var users = app.MapGroup("/v1.0/users/{mailbox}");

users.MapGet("/mailFolders", (string mailbox, HttpRequest request) =>
    WithMailbox(mailbox, m => Page(request, m.Folders.Select(FolderInfo))));

users.MapGet("/mailFolders/{id}", (string mailbox, string id) =>
    WithMailbox(mailbox, m => m.Find(id) is { } f ? Results.Json(FolderInfo(f), json) : FolderNotFound()));

users.MapGet("/mailFolders/{id}/childFolders", (string mailbox, string id, HttpRequest request) =>
    WithMailbox(mailbox, m => m.Find(id) is { } f ? Page(request, f.ChildFolders.Select(FolderInfo)) : FolderNotFound()));

users.MapGet("/mailFolders/{id}/messages", (string mailbox, string id, HttpRequest request) =>
    WithMailbox(mailbox, m =>
    {
        if (m.Find(id) is not { } f) return FolderNotFound();
        IEnumerable<Message> messages = f.Messages;
        var filter = request.Query["$filter"].ToString();
        if (filter.Length > 0)
        {
            // Only a $filter of exactly the form "receivedDateTime le <time>" is understood and
            // anything else gets 400, whereas Graph accepts general OData filter expressions.
            var le = Regex.Match(filter, @"^receivedDateTime le (\S+)$");
            if (!le.Success || !DateTimeOffset.TryParse(le.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stamp))
                return Error(400, "ErrorInvalidUrlQueryFilter", "The query filter is not supported: " + filter);
            messages = messages.Where(x => x.ReceivedDateTime <= stamp);
        }
        // The $select and $orderby query options are not read here: every stored message property
        // is returned, newest first, while Graph returns only the properties named in $select.
        return Page(request, messages.OrderByDescending(x => x.ReceivedDateTime));
    }));

users.MapPost("/messages/{id}/move", (string mailbox, string id, MoveRequest move) =>
    WithMailbox(mailbox, m =>
    {
        var from = m.All().FirstOrDefault(f => f.Messages.Any(x => x.Id == id));
        if (from is null) return Error(404, "ErrorItemNotFound", "The specified message was not found in the store.");
        if (m.Find(move.DestinationId ?? "") is not { } to) return FolderNotFound();
        var message = from.Messages.First(x => x.Id == id);
        from.Messages.Remove(message);
        to.Messages.Add(message);
        return Results.Json(message, json, statusCode: 201);
    }));

app.Run();
return 0;

sealed class Mailbox
{
    public string Address { get; set; } = "";
    public List<Folder> Folders { get; set; } = new();

    public IEnumerable<Folder> All() => Folders.SelectMany(f => f.All());

    /// <summary>A folder by its id or by its well-known name (inbox, deleteditems, …).</summary>
    public Folder? Find(string id) => All().FirstOrDefault(f => f.Id == id
        || string.Equals(f.WellKnownName, id, StringComparison.OrdinalIgnoreCase));
}

sealed class Folder
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? WellKnownName { get; set; }
    public List<Folder> ChildFolders { get; set; } = new();
    public List<Message> Messages { get; set; } = new();

    public IEnumerable<Folder> All() => ChildFolders.SelectMany(f => f.All()).Prepend(this);
}

sealed class Message
{
    public string Id { get; set; } = "";
    public string? Subject { get; set; }
    public Recipient? From { get; set; }
    public Recipient? Sender { get; set; }
    public DateTimeOffset ReceivedDateTime { get; set; }
    public bool IsRead { get; set; }
}

sealed record Recipient(EmailAddress EmailAddress);

sealed record EmailAddress(string? Name, string? Address);

sealed record MoveRequest(string? DestinationId);
