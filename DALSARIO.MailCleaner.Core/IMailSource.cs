using System.Text.Json.Serialization;

namespace DALSARIO.MailCleaner.Core;

/// <summary>
/// Gemeinsame Schnittstelle für Outlook-Postfach und M365-Konto. Ordner sind hier als
/// „Teilordner/Teilordner" adressiert; fehlende Ziel-Ordner legt der Aufrufer über
/// <see cref="EnsureFolderAsync"/> an.
/// </summary>
public interface IMailSource : IDisposable
{
    /// <summary>Anzeigename des Postfachs für Oberfläche und Protokoll.</summary>
    string Description { get; }

    /// <summary>
    /// Holt Mails aus einem Ordner, neueste zuerst.
    /// <paramref name="receivedBefore"/>: nur Mails, die VOR diesem Zeitpunkt eingegangen sind.
    /// <paramref name="max"/>: höchstens so viele. <paramref name="progress"/> meldet die bisher geholte Anzahl.
    /// </summary>
    Task<IReadOnlyList<MailItem>> GetMessagesAsync(
        string folder, DateTimeOffset? receivedBefore, int? max,
        IProgress<int>? progress, CancellationToken ct);

    /// <summary>Alle Ordner-Pfade, rekursiv, als „Teilordner/Teilordner".</summary>
    Task<IReadOnlyList<string>> GetFolderPathsAsync(CancellationToken ct);

    /// <summary>Legt den Ordner an, falls er fehlt (inklusive Mutter-Ordner).</summary>
    Task EnsureFolderAsync(string folder, CancellationToken ct);

    /// <summary>
    /// Moves to the deleted items folder; this does not delete permanently.
    /// </summary>
    Task MoveToDeletedAsync(MailItem mail, CancellationToken ct);
    /// <summary>
    /// targetFolder uses the "Teilordner/Teilordner" path form; how a missing folder is handled
    /// depends on the implementation.
    /// </summary>
    Task MoveAsync(MailItem mail, string targetFolder, CancellationToken ct);

    /// <summary>
    /// Verschiebt in ein anderes Postfach auf demselben Konto („SMTP wiederherstellen").
    /// Graph kann das nicht – die Quelle muss dann Outlook sein.
    /// </summary>
    Task MoveToMailboxAsync(MailItem mail, IMailSource target, string targetFolder, CancellationToken ct);
}
