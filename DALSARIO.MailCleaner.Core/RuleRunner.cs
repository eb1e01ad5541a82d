/*
 * Rules are applied in two steps: PreviewAsync validates a rule, fetches and filters the mails,
 * and returns a RulePreview. ExecuteAsync then acts only on that preview's matches and hands the
 * outcome to RunLog, which appends it to a monthly text file. SettingsStore reads and writes the
 * rule file as JSON. Both RunLog.Default and SettingsStore.Default place their files under the
 * shared DefaultFolder.
 */
namespace DALSARIO.MailCleaner.Core;

/// <summary>
/// Vorschau und Aufräumen für Regeln – auf dem von <see cref="IMailSource"/> abstrahierten
/// Postfach.
/// </summary>
public sealed class RuleRunner
{
    /// <summary>
    /// Called once per account, so a cross-mailbox run asks it for two sources: the reading account
    /// and the target account.
    /// </summary>
    private readonly Func<MailAccount, IMailSource> _sourceFor;
    private readonly RunLog? _log;
    private readonly TimeProvider _time;

    public RuleRunner(Func<MailAccount, IMailSource> sourceFor, RunLog? log = null, TimeProvider? time = null)
    {
        _sourceFor = sourceFor;
        _log = log;
        // Both the preview's reference time and the log timestamp come from this provider, so
        // replacing it also moves every age cutoff.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Zeigt exakt, was <see cref="ExecuteAsync"/> anfasst – ohne Mails zu verändern.</summary>
    public async Task<RulePreview> PreviewAsync(
        MailRule rule,
        MailAccount account,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        MailAccount? targetAccount = null)
    {
        var problems = rule.Validate();
        if (problems.Count > 0)
            throw new MailSourceException($"Regel „{rule.Name}“: {string.Join(" ", problems)}");

        // The time is read once and passed to both Cutoff and Matches, so the fetch window and the
        // per-mail age check use the same instant.
        var now = _time.GetLocalNow();
        var source = _sourceFor(account);

        // Target folders are created before any mail is fetched. A cross-mailbox rule creates its
        // folder in the target account; a same-mailbox move creates it in the reading account.
        if (rule.IsCrossMailbox)
        {
            // Ein fehlendes Ziel muss VOR dem Abruf auffallen, nicht erst mitten in der Verschiebung.
            if (targetAccount is null
                || !string.Equals(targetAccount.Id, rule.TargetAccountId, StringComparison.OrdinalIgnoreCase))
                throw new MailSourceException($"Regel „{rule.Name}“: Zielpostfach „{rule.TargetAccountId}“ fehlt in den Konten.");
            await _sourceFor(targetAccount).EnsureFolderAsync(rule.TargetFolder, ct);
        }
        else if (rule.Action == RuleAction.Verschieben)
            await source.EnsureFolderAsync(rule.TargetFolder, ct);

        // Cutoff narrows the fetch by date, and max: null requests every message in that window.
        // Matches then applies the rule's full conditions to each fetched mail.
        var messages = await source.GetMessagesAsync(rule.Folder, RuleMatcher.Cutoff(rule, now), max: null, progress: progress, ct: ct);
        var matches = messages.Where(m => RuleMatcher.Matches(rule, m, now)).ToList();
        // TargetAccount stays null for same-mailbox rules, and ExecuteAsync relies on this to
        // choose between MoveToMailboxAsync and MoveAsync.
        return new RulePreview(rule, account, now, matches)
        {
            TargetAccount = rule.IsCrossMailbox ? targetAccount : null,
        };
    }

    /// <summary>
    /// Führt die Vorschau aus und protokolliert das Ergebnis. Was sich seit der Vorschau
    /// geändert hat, gehört nicht zur Aktion.
    /// </summary>
    public async Task<RuleExecutionResult> ExecuteAsync(
        RulePreview preview,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        var source = _sourceFor(preview.Account);
        var rule = preview.Rule;

        // Mails are not fetched again; only the preview's list is processed, so mail that arrived
        // after the preview is untouched.
        var target = preview.TargetAccount is null ? null : _sourceFor(preview.TargetAccount);

        var failed = new List<(MailItem Mail, string Message)>();
        var moved = new List<MailItem>();
        var cancelled = false;

        foreach (var mail in preview.Matches)
        {
            // Mails handled before a cancellation stay moved and are still logged, and the result
            // is flagged Cancelled.
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            try
            {
                // A delete action is checked first, so it ignores any target account.
                if (rule.Action == RuleAction.Loeschen)
                    await source.MoveToDeletedAsync(mail, ct);
                else if (target is not null)
                    await source.MoveToMailboxAsync(mail, target, rule.TargetFolder, ct);
                else
                    await source.MoveAsync(mail, rule.TargetFolder, ct);
                // This list also counts deleted mails, and its size becomes the result's moved
                // count.
                moved.Add(mail);
            }
            catch (OperationCanceledException) { cancelled = true; break; }
            catch (Exception e) { failed.Add((mail, e.Message)); }
            // Progress is the number of mails processed so far. For example, 3 moved and 1 failed
            // reports 4. Nothing is reported for the mail on which cancellation stopped the loop.
            progress?.Report(moved.Count + failed.Count);
        }

        // The log entry is written even after cancellation or failures, so partial runs are
        // recorded.
        _log?.Write(_time.GetLocalNow(), source.Description, rule, moved, failed, cancelled);
        return new RuleExecutionResult(rule, moved.Count, failed) { Cancelled = cancelled };
    }
}

/// <summary>
/// Protokoll jeder Aufräum-Aktion, je Monat eine Datei.
/// </summary>
public sealed class RunLog
{
    public RunLog(string folder) => Folder = folder;

    public static RunLog Default() => new(Path.Combine(SettingsStore.DefaultFolder, "protokoll"));

    public string Folder { get; }

    /// <summary>
    /// Runs are grouped into one file per year and month of the timestamp, named yyyy-MM.log.
    /// </summary>
    public string FileFor(DateTimeOffset when) => Path.Combine(Folder, $"{when:yyyy-MM}.log");

    public void Write(
        DateTimeOffset when,
        string source,
        MailRule rule,
        IReadOnlyCollection<MailItem> moved,
        IReadOnlyCollection<(MailItem Mail, string Message)> failed,
        bool cancelled)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine($"{when:yyyy-MM-dd HH:mm:ss}  {source}  Regel „{rule.Name}“  {rule.ActionText}  " +
                        $"verschoben: {moved.Count}  Fehler: {failed.Count}{(cancelled ? "  ABGEBROCHEN" : "")}");
        foreach (var mail in moved)
            text.AppendLine($"    ok      {mail.Received:yyyy-MM-dd HH:mm}  {mail.SenderAddress}  {OneLine(mail.Subject)}");
        foreach (var (mail, message) in failed)
            text.AppendLine($"    FEHLER  {mail.Received:yyyy-MM-dd HH:mm}  {mail.SenderAddress}  {OneLine(mail.Subject)}  ({OneLine(message)})");

        Directory.CreateDirectory(Folder);
        // The directory is created beforehand; AppendAllText creates the file if needed and writes
        // UTF-8 without a byte-order mark.
        File.AppendAllText(FileFor(when), text.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Line breaks in subjects and error messages become spaces, so each mail stays on one log
    /// line.
    /// </summary>
    private static string OneLine(string? text) => (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
}

/// <summary>Die eine Regeldatei der Anwendung.</summary>
public sealed class SettingsStore
{
    public SettingsStore(string path) => Path = path;

    public static SettingsStore Default() => new(System.IO.Path.Combine(DefaultFolder, "regeln.json"));

    /// <summary>Geteilter %APPDATA%\DALSARIO\MailCleaner\-Ordner.</summary>
    public static string DefaultFolder { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "DALSARIO", "MailCleaner");

    public string Path { get; }

    public MailCleanerSettings Load()
    {
        // A missing file yields empty default settings instead of an error.
        if (!File.Exists(Path)) return new MailCleanerSettings();

        try
        {
            var result = System.Text.Json.JsonSerializer.Deserialize<MailCleanerSettings>(File.ReadAllText(Path, System.Text.Encoding.UTF8), Json);
            // A file containing the JSON literal null also falls back to defaults.
            return result ?? new MailCleanerSettings();
        }
        catch (System.Text.Json.JsonException e)
        {
            // Lesbarer statt JSON-Rohtext; die Ursache bleibt in der Kette erhalten.
            throw new InvalidDataException($"Regeldatei nicht lesbar: {Path} ({e.Message})", e);
        }
    }

    public void Save(MailCleanerSettings settings)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Ueber eine Temp-Datei, damit ein eventueller Absturz ein vorhandenes Regelwerk nicht zerstoert.
        var tmp = Path + ".tmp";
        // The temp file sits next to the target, so File.Move with overwrite replaces the existing
        // rule file in one step.
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(settings, Json), new System.Text.UTF8Encoding(false));
        File.Move(tmp, Path, overwrite: true);
    }

    /// <summary>
    /// Load and Save share these options. Reading tolerates comments and trailing commas, property
    /// names are camelCase, and relaxed escaping writes non-ASCII characters such as umlauts
    /// unescaped.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
