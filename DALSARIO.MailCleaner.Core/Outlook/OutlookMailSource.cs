/*
 * Reads, moves and deletes mails in one mailbox of a classic Outlook profile through COM
 * automation. Each public operation goes through Run, which takes a shared one-slot lock, opens
 * the store on first use and wraps automation errors as MailSourceException, so calls on one
 * instance never overlap. Folder listings are read as a table sorted newest first, and the last
 * complete read of one folder is kept for three minutes. Resolved folder objects are cached by
 * path until Dispose, and every move clears the mail cache.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DALSARIO.MailCleaner.Core.Outlook;

/// <summary>
/// Ein Postfach aus Outlook (klassisch, über Automation): Ordner und Mails lesen, Mails verschieben
/// und in den Ordner für gelöschte Elemente legen. Die Absenderadresse kommt bevorzugt aus der
/// SMTP-Eigenschaft des Absenders, sonst aus SenderEmailAddress.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class OutlookMailSource : IMailSource, IDisposable
{
    // Ordnertypen nach Outlook
    private const int OlFolderDeletedItems = 3;
    private const int OlFolderSentMail = 5;
    internal const int OlFolderInbox = 6;
    private const int OlFolderJunk = 23;

    private const int OlNotExchange = 3;
    private const string PrSenderSmtp = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
    private const string CachedDeleted = "\0deleted";
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(3);

    private readonly string _address;
    private dynamic? _ns;
    private dynamic? _store;
    private string _storeId = null!;
    private bool _isImap;
    /// <summary>
    /// Holds only one folder's mails, and only after the whole table was read, so a list cut short
    /// by a limit is never served later as the full folder.
    /// </summary>
    private (string Folder, DateTime At, List<MailItem> Mails)? _cache;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Keys are folder paths joined with '/', compared without regard to case; the deleted-items
    /// folder is also stored here under CachedDeleted.
    /// </summary>
    private readonly Dictionary<string, object> _folders = new(StringComparer.OrdinalIgnoreCase);

    public OutlookMailSource(string address)
    {
        _address = address.Trim();
    }

    public string Description => "Outlook " + _address;

    /// <summary>
    /// The work runs on the thread pool under _lock. If the wait is cancelled, the exception is
    /// thrown before the try, so no release happens for a lock that was never taken.
    /// </summary>
    private Task<T> Run<T>(Func<T> work, CancellationToken ct) =>
        Task.Run(async () =>
        {
            await _lock.WaitAsync(ct);
            try
            {
                EnsureStore();
                return work();
            }
            catch (COMException ex)
            {
                throw new MailSourceException("Outlook (" + _address + "): " + ex.Message, ex);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)
            {
                throw new MailSourceException($"Outlook ({_address}): unerwartete Antwort ({ex.Message})", ex);
            }
            finally
            {
                _lock.Release();
            }
        }, ct);

    /// <summary>
    /// Runs on the first call only: a later call sees _store set and returns. A store type that
    /// cannot be read counts as not IMAP.
    /// </summary>
    private void EnsureStore()
    {
        if (_store != null)
        {
            return;
        }

        _ns = OutlookProfile.OpenNamespace();
        _store = OutlookProfile.FindStore(_ns, _address)
            ?? throw new MailSourceException("Postfach „" + _address + "“ ist im Outlook-Profil nicht zu finden.");
        _storeId = (string)_store.StoreID;
        try
        {
            _isImap = (int)_store.ExchangeStoreType == OlNotExchange;
        }
        catch (COMException)
        {
            _isImap = false;
        }
    }

    /// <summary>
    /// The limit is passed to the folder read only when no date filter is set. With a filter, the
    /// newest mails may all be too recent, so the whole folder is read, then filtered, then cut to
    /// max.
    /// </summary>
    public Task<IReadOnlyList<MailItem>> GetMessagesAsync(
        string folder, DateTimeOffset? receivedBefore, int? max, IProgress<int>? progress, CancellationToken ct) =>
        Run<IReadOnlyList<MailItem>>(() =>
        {
            IEnumerable<MailItem> mails = ReadFolder(folder, receivedBefore is null ? max : null, progress, ct);
            if (receivedBefore is not null)
            {
                mails = mails.Where(m => m.Received <= receivedBefore.Value);
            }
            if (max is not null)
            {
                mails = mails.Take(max.Value);
            }
            // ToList copies, so callers never hold the cached list itself.
            return mails.ToList();
        }, ct);

    private List<MailItem> ReadFolder(
        string folder, int? limit, IProgress<int>? progress, CancellationToken ct)
    {
        // A hit needs the same folder by FolderNames.Same and an entry younger than three minutes;
        // a hit returns the cached list even when a limit is given.
        if (_cache is { } c && FolderNames.Same(c.Folder, folder) && DateTime.UtcNow - c.At < CacheTime)
        {
            return c.Mails;
        }

        dynamic f = ResolveFolder(folder);
        dynamic table = f.GetTable("", 0);
        dynamic cols = table.Columns;
        // Column order fixes the row indexes used below: 0 EntryID, 1 Subject, 2 ReceivedTime, 3
        // SenderName, 4 SenderEmailAddress, 5 UnRead, 6 SMTP sender.
        cols.RemoveAll();
        cols.Add("EntryID");
        cols.Add("Subject");
        cols.Add("ReceivedTime");
        cols.Add("SenderName");
        cols.Add("SenderEmailAddress");
        cols.Add("UnRead");
        // If the store refuses the SMTP property column, index 6 is never read and only
        // SenderEmailAddress is used.
        bool smtp = true;
        try
        {
            cols.Add(PrSenderSmtp);
        }
        catch (COMException)
        {
            smtp = false;
        }
        // Descending sort puts the newest mails first, so a limit or Take keeps the most recent
        // ones.
        table.Sort("[ReceivedTime]", true);

        var list = new List<MailItem>();
        const int chunk = 500;
        bool complete;
        try
        {
            // The limit is checked only between chunks, so up to 499 rows beyond it may be read;
            // with limit 600 the loop reads two chunks and returns 1000 items.
            while (!table.EndOfTable && (limit is null || list.Count < limit.Value))
            {
                ct.ThrowIfCancellationRequested();
                object[,] rows = table.GetArray(chunk);
                int upper = rows.GetUpperBound(0);
                int lower = rows.GetLowerBound(1);
                for (int i = rows.GetLowerBound(0); i <= upper; i++)
                {
                    // Rows whose received value is not a DateTime, or lies after year 4000, are
                    // skipped.
                    if (rows[i, lower + 2] is not DateTime received || received.Year > 4000)
                    {
                        continue;
                    }
                    string? sender = smtp ? rows[i, lower + 6] as string : null;
                    if (string.IsNullOrWhiteSpace(sender))
                    {
                        sender = (rows[i, lower + 4] as string) ?? "";
                    }
                    list.Add(new MailItem(
                        (string)rows[i, lower],
                        sender,
                        (rows[i, lower + 3] as string) ?? "",
                        (rows[i, lower + 1] as string) ?? "",
                        new DateTimeOffset(DateTime.SpecifyKind(received, DateTimeKind.Local)),
                        rows[i, lower + 5] is bool unread && !unread));
                }
                progress?.Report(list.Count);
            }
            complete = table.EndOfTable;
        }
        finally
        {
            // The table is released on every path, also when a cancellation or an automation error
            // ends the read.
            Marshal.ReleaseComObject(table);
        }

        if (complete)
        {
            _cache = (folder, DateTime.UtcNow, list);
        }
        return list;
    }

    public Task<IReadOnlyList<string>> GetFolderPathsAsync(CancellationToken ct) =>
        Run<IReadOnlyList<string>>(() =>
        {
            var paths = new List<string>();
            // Listing starts below the root folder, so the root itself is not in the result.
            Walk(_store.GetRootFolder(), "", 0, paths);
            return paths;
        }, ct);

    public Task EnsureFolderAsync(string folder, CancellationToken ct) =>
        Run<object>(() => ResolveFolder(folder), ct);

    public Task MoveToDeletedAsync(MailItem mail, CancellationToken ct) =>
        Run(() => { MoveItem(mail, DeletedFolder()); return true; }, ct);

    public Task MoveAsync(MailItem mail, string targetFolder, CancellationToken ct) =>
        Run(() => { MoveItem(mail, ResolveFolder(targetFolder)); return true; }, ct);

    public async Task MoveToMailboxAsync(MailItem mail, IMailSource target, string targetFolder, CancellationToken ct)
    {
        if (target is not OutlookMailSource other)
        {
            throw new MailSourceException("In ein anderes Postfach verschieben geht nur, wenn beide Postfächer über Outlook laufen.");
        }

        if (ReferenceEquals(other, this))
        {
            await MoveAsync(mail, targetFolder, ct);
            return;
        }

        // The target folder is resolved under the other source's lock, then the move runs under
        // this source's lock. The two locks are taken one after the other, never nested.
        object folder = await other.Run(() => other.ResolveFolder(targetFolder), ct);
        await Run(() => { MoveItem(mail, folder); return true; }, ct);
        // The mail now lies in the other mailbox, so that source's cached list is dropped as well.
        await other.Run(() => other._cache = null, CancellationToken.None);
    }

    private void MoveItem(MailItem mail, object target)
    {
        // The item is looked up by its entry id within this store. Both the item and the moved
        // copy are released at once.
        dynamic obj = _ns!.GetItemFromID(mail.Id, _storeId);
        try
        {
            object moved = obj.Move(target);
            Marshal.ReleaseComObject(moved);
        }
        finally
        {
            Marshal.ReleaseComObject(obj);
        }
        // Any move changes a folder's contents, so the single cached list is dropped whatever
        // folder it holds.
        _cache = null;
    }

    /// <summary>Ordner für gelöschte Mails: bei IMAP der Papierkorb des Postfachs (per Namen),
    /// sonst der Outlook-Ordner für gelöschte Elemente.</summary>
    private object DeletedFolder()
    {
        if (_folders.TryGetValue(CachedDeleted, out var cached))
        {
            return cached;
        }
        object? folder = null;
        // For IMAP stores the trash is first looked up by name below the root. If that fails, or
        // for other stores, the default deleted-items folder is tried, then a name search in a
        // different preference order.
        if (_isImap)
        {
            folder = FindChild(_store.GetRootFolder(), "Trash", "Papierkorb", "Gelöschte Elemente", "Deleted Items", "Deleted");
        }
        if (folder is null)
        {
            try
            {
                folder = _store.GetDefaultFolder(OlFolderDeletedItems);
            }
            catch (COMException)
            {
                folder = null;
            }
        }
        if (folder is null)
        {
            folder = FindChild(_store.GetRootFolder(), "Gelöschte Elemente", "Deleted Items", "Trash", "Papierkorb")
                ?? throw new MailSourceException("In " + _address + " gibt es keinen Ordner für gelöschte Elemente.");
        }
        _folders[CachedDeleted] = folder;
        return folder;
    }

    private object ResolveFolder(string path)
    {
        string[] parts = FolderNames.Split(path);
        if (parts.Length == 0)
        {
            throw new MailSourceException("Ordner fehlt.");
        }
        // Splitting and joining gives one key per path, so paths that FolderNames.Split turns into
        // the same parts share one cache entry.
        string key = string.Join('/', parts);
        if (_folders.TryGetValue(key, out var cached))
        {
            return cached;
        }

        object f;
        // Only the first segment may be a well-known folder; the later segments are always looked
        // up by name.
        switch (FolderNames.WellKnown(parts[0]))
        {
            case "inbox":
                f = _store.GetDefaultFolder(OlFolderInbox);
                break;
            case "deleteditems":
                f = DeletedFolder();
                break;
            case "sentitems":
                f = _store.GetDefaultFolder(OlFolderSentMail);
                break;
            case "junkemail":
                f = _store.GetDefaultFolder(OlFolderJunk);
                break;
            default:
                // Example: "Archiv/Kunden" looks for "Archiv", then "Archive", below the root,
                // then for "Kunden" inside the folder found.
                f = FindChild(_store.GetRootFolder(), parts[0], parts[0] == "Archiv" ? "Archive" : parts[0])
                    ?? throw NotFound(path);
                break;
        }
        for (int i = 1; i < parts.Length; i++)
        {
            f = FindChild(f, parts[i]) ?? throw NotFound(path);
        }
        _folders[key] = f;
        return f;
    }

    private MailSourceException NotFound(string path) =>
        new($"Ordner „{path}“ in {_address} nicht gefunden.");

    /// <summary>Unterordner per Namen (Groß-/Kleinschrift egal).</summary>
    private static object? FindChild(dynamic parent, params string[] names)
    {
        foreach (string name in names)
        {
            foreach (dynamic folder in parent.Folders)
            {
                if (string.Equals((string)folder.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return folder;
                }
            }
        }
        return null;
    }

    private static void Walk(dynamic folder, string prefix, int depth, List<string> paths)
    {
        foreach (dynamic sub in folder.Folders)
        {
            // Folders whose default item type is not 0, the mail item type, are skipped together
            // with their subfolders.
            if ((int)sub.DefaultItemType != 0)
            {
                continue;
            }
            string name = prefix.Length == 0 ? (string)sub.Name : $"{prefix}/{sub.Name}";
            paths.Add(name);
            // Depth runs from 0 to 4, so paths have at most five segments.
            if (depth < 4 && (int)sub.Folders.Count > 0)
            {
                Walk(sub, name, depth + 1, paths);
            }
        }
    }

    /// <summary>
    /// Releases the cached folders and the store. The namespace is only dropped, and the next Run
    /// would open the store again.
    /// </summary>
    public void Dispose()
    {
        foreach (object? folder in _folders.Values)
        {
            if (folder is not null && Marshal.IsComObject(folder))
            {
                Marshal.ReleaseComObject(folder);
            }
        }
        _folders.Clear();
        if (_store is not null)
        {
            Marshal.ReleaseComObject(_store);
        }
        _store = null;
        _ns = null;
    }
}
