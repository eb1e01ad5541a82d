// Beispiel für die Bibliothek: die Ordner eines Postfachs, Regelvorschläge für einen Ordner, Abmelden.
//   dotnet run --project examples/Vorschlaege [--property:SignInStandIn=true] -- <konto-id> [ordner]
using DALSARIO.MailCleaner.Core;

// No account id gives exit code 2. An account missing from the rule file, or a
// MailSourceException, gives 1. Success gives 0.
if (args.Length == 0)
{
    Console.Error.WriteLine("Aufruf: Vorschlaege <konto-id> [ordner]");
    return 2;
}
var settings = SettingsStore.Default().Load();
var account = settings.FindAccount(args[0]);
if (account is null)
{
    Console.Error.WriteLine($"Konto „{args[0]}“ steht nicht in der Regeldatei.");
    return 1;
}
// The optional second argument names the folder to analyse; without it the inbox is read.
var folder = args.Length > 1 ? args[1] : FolderNames.Inbox;
using var cancel = new CancellationTokenSource();
// Setting e.Cancel keeps the process running after Ctrl+C, so the pending source call sees the
// cancelled token and the finally block still signs out.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
using var sources = new MailSources(() => settings);
try
{
    var source = sources.For(account);
    Console.WriteLine($"Ordner in {source.Description}:");
    foreach (var path in await source.GetFolderPathsAsync(cancel.Token))
        Console.WriteLine("  " + path);

    // The three nulls pass no receive-date cutoff, no maximum and no progress reporter.
    var mails = await source.GetMessagesAsync(folder, null, null, null, cancel.Token);
    Console.WriteLine($"\nVorschläge für {folder} ({mails.Count} Mails):");
    foreach (var suggestion in SuggestionAnalyzer.Analyze(mails, account, folder, settings.Rules))
    {
        Console.WriteLine($"- {suggestion.KindText}: {suggestion.ProposedRule.Name}");
        Console.WriteLine("  " + suggestion.Reason);
        foreach (var sender in suggestion.Senders)
            Console.WriteLine($"    {sender.Address} ({sender.Count})");
    }
    return 0;
}
catch (MailSourceException error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
finally
{
    await sources.SignOutAsync();
}
