/*
 * Runs a command-line tool that loads the rule settings and dispatches on a German command word.
 * The commands list accounts, add an account, preview rules or execute rules. Options turns the
 * remaining "--name value" arguments into a case-insensitive lookup used by AddAccount and Rules.
 * For preview and execute, Rules chooses the rule list and ScanPreviewsAsync prints one preview
 * per rule through a RuleRunner. Execution then reuses those preview objects rather than scanning
 * again. Exit codes are 0 for success, 1 for a handled error or cancellation, and 2 for a usage
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DALSARIO.MailCleaner.Core;
using DALSARIO.MailCleaner.Core.Outlook;

sealed class Options
{
    /// <summary>
    /// Every argument must start with "--". An option consumes the next argument as its value only
    /// when that argument does not start with "--", otherwise its value is null. For example,
    /// ["--alle", "--regel", "Alt"] yields --alle → null and --regel → "Alt". A repeated option
    /// keeps the last value because the indexer overwrites.
    /// </summary>
    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--"))
                throw new ArgumentException("Unerwartetes Argument „" + arg + "“.");
            var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            options._values[arg] = hasValue ? args[++i] : null;
        }
        return options;
    }

    /// <summary>
    /// Case-insensitive keys let "--REGEL" and "--regel" address the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _values =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Get returns null both for an absent option and for one given without a value, so value-less
    /// flags such as --alle must be tested with Has.
    /// </summary>
    public string Get(string name) => _values.TryGetValue(name, out var value) ? value : null;
    public bool Has(string name) => _values.ContainsKey(name);
}

internal class Program
{
    /// <summary>
    /// Befehl in args[0], der Rest sind Optionen: konten, aufnehmen, vorschau, ausfuehren.
    /// </summary>
    internal static async Task<int> Main(string[] args)
    {
        // With no arguments the command is empty, which falls into the usage text and exit code 2.
        var command = args.Length > 0 ? args[0] : "";
        if (command != "konten" && command != "aufnehmen" && command != "vorschau" && command != "ausfuehren")
        {
            Console.Error.WriteLine("Aufruf: konten | aufnehmen --outlook <adresse> | aufnehmen --graph <adresse> [--login <anmeldename>]");
            Console.Error.WriteLine("       | vorschau [--regel <name>] | ausfuehren --regel <name> | ausfuehren --alle");
            return 2;
        }

        var cancel = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so running awaits see the token,
        // surface OperationCanceledException, and the using block still disposes the sources.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancel.Cancel(); };
        try
        {
            // Parsing runs inside the try so a malformed argument becomes a printed message with
            // exit code 1.
            var options = Options.Parse(args.Skip(1).ToArray());
            var store = SettingsStore.Default();
            var settings = store.Load();
            if (command == "konten")
                return await KontenListeAsync(settings);
            if (command == "aufnehmen")
                return AddAccount(settings, store, options);

            // The lambda hands MailSources the settings loaded above, and its For method becomes
            // the runner's source lookup, so both are valid only inside this block.
            using (var sources = new MailSources(() => settings))
            {
                var runner = new RuleRunner(sources.For, RunLog.Default());
                var execute = command == "ausfuehren";
                // Preview falls back to all enabled rules, while execute only gets rules through
                // --regel or --alle, otherwise the list is empty and the code exits with 2.
                var rules = Rules(settings, options, allByDefault: !execute);
                if (execute && rules.Count == 0)
                {
                    Console.Error.WriteLine("Ausführen braucht --regel <name> oder --alle.");
                    return 2;
                }
                // Je Regel höchstens 10 Musterzeilen.
                var previews = await ScanPreviewsAsync(rules, settings, runner, 10, cancel.Token);
                // Preview stops after printing, and execute has printed the same previews before
                // anything is moved.
                if (!execute)
                    return 0;

                Console.WriteLine();
                // Rules with no matches are skipped, and so are rules whose preview failed, since
                // those never entered the list.
                foreach (var preview in previews.Where(p => p.Count > 0))
                {
                    var result = await runner.ExecuteAsync(preview, null, cancel.Token);
                    Console.WriteLine(result.Rule.Name + ": " + result.Moved + " verschoben, "
                        + result.Failed.Count + " Fehler" + (result.Cancelled ? ", abgebrochen" : ""));
                    foreach (var (mail, error) in result.Failed)
                        Console.WriteLine("   Fehler: " + Shorten(mail.Subject, 50) + " – " + error);
                    // One cancelled rule ends the loop, so later rules are not started.
                    if (result.Cancelled)
                        break;
                }
                return 0;
            }
        }
        catch (Exception error) when (error is ArgumentException || error is MailSourceException
                                      || error is System.IO.InvalidDataException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Abgebrochen.");
            return 1;
        }
    }

    /// <summary>
    /// Zeigt, was eine Regeldatei an Konten hat, und aus dem lokalen Outlook,
    /// welche Postfächer es dort gibt.
    /// </summary>
    internal static async Task<int> KontenListeAsync(MailCleanerSettings settings)
    {
        // Outlook errors are printed inside the second section and still end with exit code 0.
        Console.WriteLine("In der Regeldatei:");
        if (settings.Accounts.Count == 0)
            Console.WriteLine("  (keine)");
        foreach (var account in settings.Accounts)
            Console.WriteLine($"  {account.Id,-45} {account.Label}");

        Console.WriteLine();
        Console.WriteLine("Im lokalen Outlook:");
        try
        {
            foreach (var mailbox in await OutlookProfile.ListMailboxesAsync())
            {
                Console.WriteLine($"  {mailbox.Address,-40} {mailbox.Type,-24} "
                    + $"Posteingang: {mailbox.InboxCount}"
                    + (mailbox.IsM365 ? "  (auch über Graph)" : ""));
            }
        }
        catch (MailSourceException error)
        {
            Console.WriteLine("  " + error.Message);
        }
        return 0;
    }

    /// <summary>
    /// Nimmt ein Konto in die Regeldatei auf.
    /// </summary>
    internal static int AddAccount(MailCleanerSettings settings,
                                             SettingsStore store, Options options)
    {
        // If both --outlook and --graph are given, --outlook wins. --login is only read for a
        // Graph account.
        MailAccount account;
        var outlook = options.Get("--outlook");
        if (outlook != null)
        {
            account = MailAccount.Create(AccountKind.Outlook, outlook);
        }
        else
        {
            var graph = options.Get("--graph");
            if (graph != null)
            {
                account = MailAccount.Create(AccountKind.Graph, graph,
                    loginUser: options.Get("--login"));
            }
            else
            {
                throw new ArgumentException("--outlook <adresse> oder --graph <adresse> angeben.");
            }
        }

        // A duplicate Id is reported and returns 0 without saving, so repeating the command is
        // harmless.
        if (settings.FindAccount(account.Id) != null)
        {
            Console.WriteLine("Konto " + account.Id + " ist schon eingetragen.");
            return 0;
        }

        settings.Accounts.Add(account);
        store.Save(settings);
        Console.WriteLine("Aufgenommen: " + account.Id);
        return 0;
    }

    /// <summary>
    /// Die Regeln, die ein Befehl bearbeitet. Mit --regel &lt;name&gt; eine,
    /// sonst alle aktiven Regeln, wenn allByDefault oder --alle gesetzt ist.
    /// </summary>
    internal static List<MailRule> Rules(
        MailCleanerSettings settings, Options options, bool allByDefault)
    {
        // --regel takes precedence over --alle. A case-insensitive name match returns the first
        // rule with that name even if it is disabled, and an unknown name throws.
        var name = options.Get("--regel");
        if (name != null)
        {
            var rule = settings.Rules.FirstOrDefault(r =>
                string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Regel „" + name + "“ nicht gefunden.");
            return new List<MailRule> { rule };
        }
        if (!allByDefault && !options.Has("--alle"))
            return new List<MailRule>();
        return settings.Rules.Where(r => r.Enabled).ToList();
    }

    /// <summary>
    /// Sammelt für jede Regel eine Vorschau: wie viel, aus welchem Ordner, Musterzeilen.
    /// </summary>
    internal static async Task<List<RulePreview>> ScanPreviewsAsync(
        List<MailRule> rules, MailCleanerSettings settings,
        RuleRunner runner, int lines, CancellationToken ct)
    {
        var previews = new List<RulePreview>();
        foreach (var rule in rules)
        {
            // A rule pointing at a missing account throws and aborts the whole scan, whereas a
            // MailSourceException only prints an error for that rule and continues.
            var account = settings.FindAccount(rule.AccountId)
                ?? throw new ArgumentException(
                    "Regel „" + rule.Name + "“: Konto „" + rule.AccountId
                    + "“ fehlt in der Regeldatei.");
            Console.WriteLine("── " + rule.Name + " (" + account.Label + ", "
                + rule.Folder + ", älter als " + rule.AgeText + ", " + rule.ActionText + ")");
            try
            {
                // The target is null both when the rule names no target account and when that
                // account is not in the settings.
                var target = rule.TargetAccountId != null
                    ? settings.FindAccount(rule.TargetAccountId) : null;
                var preview = await runner.PreviewAsync(rule, account, null, ct, target);
                previews.Add(preview);

                Console.WriteLine($"   {preview.Count} Mails betroffen");
                foreach (var m in preview.Matches.Take(lines))
                    Console.WriteLine("   " + m.Received.ToString("dd.MM.yyyy HH:mm")
                        + "  " + Shorten(m.SenderAddress, 34).PadRight(34)
                        + "  " + Shorten(m.Subject, 70));
                // With 25 matches and 10 lines, ten rows are printed followed by "… und 15
                // weitere".
                if (preview.Count > lines)
                    Console.WriteLine("   … und " + (preview.Count - lines) + " weitere");
            }
            catch (MailSourceException error)
            {
                Console.WriteLine("   Fehler: " + error.Message);
            }
        }
        return previews;
    }

    /// <summary>
    /// The result never exceeds max characters including the ellipsis, so a 60-character subject
    /// with max 50 becomes 49 characters plus "…". Null or empty text gives "", and max must be at
    /// least 1 for longer text.
    /// </summary>
    internal static string Shorten(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length > max ? text.Substring(0, max - 1) + "…" : text;
    }
}
