/*
 * Reads the classic Outlook profile through late-bound COM automation. OpenNamespace resolves the
 * Outlook.Application ProgID, creates the application object and returns its MAPI namespace,
 * turning a missing registration or a COMException into MailSourceException. ListMailboxesAsync
 * runs on a thread-pool thread, listing configured accounts by SMTP address first and then any
 * remaining stores, with one case-insensitive name set preventing duplicates. FindStore matches an
 * address against account SMTP addresses first, then store display names.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DALSARIO.MailCleaner.Core.Outlook;

/// <summary>
/// Lesen des konfigurierten Outlook-Profils (klassisches Outlook über die COM-
/// Automatisierung). Late Binding – aufrufbar, sobald Outlook registriert ist;
/// ohne installiertes Outlook meldet sich eine verständliche Ausnahme statt
/// eines Absturzes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class OutlookProfile
{
    /// <summary>Outlook.Application starten bzw. an eine laufende Instanz anbinden.</summary>
    public static object OpenNamespace()
    {
        // GetTypeFromProgID returns null when the ProgID is not registered, so the ?? throws the
        // readable exception before CreateInstance is reached.
        var type = Type.GetTypeFromProgID("Outlook.Application")
            ?? throw new MailSourceException("Outlook (klassisch) ist auf diesem Rechner nicht installiert.");
        try
        {
            dynamic app = Activator.CreateInstance(type)!;
            return app.GetNamespace("MAPI");
        }
        catch (COMException ex)
        {
            throw new MailSourceException("Outlook lässt sich nicht öffnen: " + ex.Message, ex);
        }
    }

    /// <summary>Eigenes Postfach des angemeldeten Nutzers (Konto-SMTP-Adresse).</summary>
    internal static object? FindStore(dynamic ns, string address)
    {
        // Accounts are searched before stores, so a matching account's delivery store wins over a
        // store with the same display name; null means neither matched.
        foreach (var account in ns.Accounts)
        {
            if (string.Equals((string)account.SmtpAddress, address, StringComparison.OrdinalIgnoreCase))
                return account.DeliveryStore;
        }
        foreach (var store in ns.Stores)
        {
            if (string.Equals((string)store.DisplayName, address, StringComparison.OrdinalIgnoreCase))
                return store;
        }
        return null;
    }

    /// <summary>Alle im Outlook-Profil bekannten Postfächer (sperrt nicht den UI-Thread).</summary>
    public static Task<IReadOnlyList<OutlookMailbox>> ListMailboxesAsync() => Task.Run(() =>
    {
        dynamic ns = OpenNamespace();
        var result = new List<OutlookMailbox>();
        // The set holds both SMTP addresses and store display names, so the store loop skips any
        // store whose name equals an account address or an already listed delivery store.
        HashSet<string> known = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var account in ns.Accounts)
            {
                string smtp = (string)account.SmtpAddress;
                // Add returns false for a repeated address, so blank and duplicate accounts are
                // both skipped.
                if (string.IsNullOrWhiteSpace(smtp) || !known.Add(smtp)) continue;
                // Type 0 sets the Exchange flag to true; for example type 1 gives the label IMAP
                // with the flag false.
                int type = (int)account.AccountType;
                dynamic store = account.DeliveryStore;
                known.Add((string)store.DisplayName);
                result.Add(new OutlookMailbox(
                    smtp, account.DisplayName, type == 0,
                    type switch
                    {
                        0 => "Exchange/M365",
                        1 => "IMAP",
                        2 => "POP3",
                        5 => "Exchange ActiveSync",
                        _ => "Sonstiges",
                    },
                    InboxCount(store)));
            }
            foreach (var store in ns.Stores)
            {
                string name = (string)store.DisplayName;
                if (!known.Add(name)) continue;          // z.B. das eigene Exchange-Postfach schon als Konto bekannt
                int storeType;
                // An unreadable store type becomes -1, which falls through to the generic label
                // below.
                try { storeType = (int)store.ExchangeStoreType; }
                catch (COMException) { storeType = -1; }       // Store-Typ nicht lesbar
                if (storeType == 2) continue;           // öffentliche Ordner auslassen
                var count = InboxCount(store);
                // Only extra stores are dropped on an unreadable inbox; account mailboxes are kept
                // even with a count of -1.
                if (count < 0) continue;                 // Inbox nicht lesbar
                result.Add(new OutlookMailbox(
                    name, name, false, storeType == 1 ? "freigegebenes Postfach" : "Datendatei/Postfach", count));
            }
        }
        catch (COMException ex)
        {
            throw new MailSourceException("Outlook-Profil nicht lesbar: " + ex.Message, ex);
        }
        return (IReadOnlyList<OutlookMailbox>)result;
    });

    /// <summary>Anzahl Mails im Posteingang; negativ bei Fehler.</summary>
    private static int InboxCount(object store)
    {
        try
        {
            dynamic s = store;
            dynamic inbox = s.GetDefaultFolder(OutlookMailSource.OlFolderInbox);
            int c = (int)inbox.Items.Count;
            // Only the inbox folder is released here.
            Marshal.ReleaseComObject(inbox);
            return c;
        }
        catch (COMException) { return -1; }
    }
}
