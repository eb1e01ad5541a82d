/*
 * Tests Program's command-line steps (listing accounts, adding one, previewing and running rules)
 * against MemorySource, an in-memory mailbox, plus a temporary folder for the rule file and run
 * log. Capture reads output by swapping Console.Out, so the assembly attribute runs the tests one
 * after another. MemorySource keeps mail lists by folder path regardless of case, fails on the
 * folder named in Broken, and moves a mail by removing it from whichever list holds it. GraphTests
 * also uses Capture and Mail.
 */
using DALSARIO.MailCleaner.Core;

// Die Tests lenken Console.Out um, darum nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailCleaner.Tests;

/// <summary>Ein Postfach im Speicher: Ordnerpfad → Mails. Ein Ordner in <see cref="Broken"/> lässt sich nicht lesen.</summary>
sealed class MemorySource : IMailSource
{
    /// <summary>
    /// Inbox and deleted items exist from the start, so deleting needs no EnsureFolderAsync;
    /// reading a folder that was never added throws KeyNotFoundException from the indexer.
    /// </summary>
    public Dictionary<string, List<MailItem>> Folders { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        [FolderNames.Inbox] = new(), [FolderNames.DeletedItems] = new(),
    };
    public string? Broken { get; set; }
    public string Description => "Speicher";

    public Task<IReadOnlyList<MailItem>> GetMessagesAsync(string folder, DateTimeOffset? receivedBefore, int? max,
        IProgress<int>? progress, CancellationToken ct)
    {
        if (string.Equals(folder, Broken, StringComparison.OrdinalIgnoreCase))
            throw new MailSourceException($"Ordner „{folder}“ nicht gefunden.");
        // The cutoff is inclusive, mails come newest first, and a null max takes all of them.
        return Task.FromResult<IReadOnlyList<MailItem>>(Folders[folder]
            .Where(m => receivedBefore is null || m.Received <= receivedBefore)
            .OrderByDescending(m => m.Received).Take(max ?? int.MaxValue).ToList());
    }

    public Task<IReadOnlyList<string>> GetFolderPathsAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<string>>(Folders.Keys.ToList());

    public Task EnsureFolderAsync(string folder, CancellationToken ct)
    {
        Folders.TryAdd(folder, new());
        return Task.CompletedTask;
    }

    public Task MoveToDeletedAsync(MailItem mail, CancellationToken ct) => MoveAsync(mail, FolderNames.DeletedItems, ct);

    public Task MoveAsync(MailItem mail, string targetFolder, CancellationToken ct)
    {
        // Any stops at the first list that held the mail. If no list held it, the mail counts as
        // gone, which Ausfuehren provokes by removing mail 1 after the preview.
        if (!Folders.Values.Any(list => list.Remove(mail)))
            throw new MailSourceException("Mail nicht mehr da.");
        // Besides the two initial folders, only EnsureFolderAsync adds a key, so a move to
        // Archiv/Rechnungen works only once that folder has been ensured.
        Folders[targetFolder].Add(mail);
        return Task.CompletedTask;
    }

    public Task MoveToMailboxAsync(MailItem mail, IMailSource target, string targetFolder, CancellationToken ct) =>
        throw new NotSupportedException();

    public void Dispose() { }
}

public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own temporary folder, which
    /// Dispose deletes with its content.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("mailcleaner-").FullName;
    private static readonly DateTimeOffset Old = DateTimeOffset.Now.AddDays(-30);

    public void Dispose() => Directory.Delete(_folder, true);

    internal static async Task<string> Capture(Func<Task> work)
    {
        var before = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // Console.Out is restored in finally, so a failing test doesn't leave later tests writing
        // into its buffer.
        try { await work(); }
        finally { Console.SetOut(before); }
        return output.ToString();
    }

    internal static MailItem Mail(string id, string from, string subject, DateTimeOffset received, bool isRead = true) =>
        new(id, from, from.Split('@')[0], subject, received, isRead);

    [Fact]
    public async Task Konten_ListsTheRuleFileAndReportsThatOutlookIsMissing()
    {
        var settings = new MailCleanerSettings { Accounts = { MailAccount.Create(AccountKind.Graph, "info@firma.de") } };

        var output = await Capture(() => Program.KontenListeAsync(settings));

        Assert.Contains("graph:info@firma.de", output);
        Assert.Contains("info@firma.de (M365)", output);
        Assert.Contains("Outlook (klassisch) ist auf diesem Rechner nicht installiert.", output);
        Assert.Equal(2, await Program.Main(new[] { "unbekannt" }));
    }

    [Fact]
    public async Task Aufnehmen_SavesANewAccountOnlyOnce()
    {
        var store = new SettingsStore(Path.Combine(_folder, "regeln.json"));
        var settings = store.Load();

        await Capture(() => Task.FromResult(Program.AddAccount(settings, store,
            Options.Parse(new[] { "--graph", " Info@Firma.de", "--login", "max@firma.de" }))));
        var saved = Assert.Single(store.Load().Accounts);
        Assert.Equal(("graph:info@firma.de", AccountKind.Graph, "max@firma.de"), (saved.Id, saved.Kind, saved.LoginUser));

        // With the rule file deleted, adding the account again against the unchanged settings
        // reports it as already present and writes nothing, so no file reappears.
        File.Delete(store.Path);
        var again = await Capture(() => Task.FromResult(Program.AddAccount(settings, store, Options.Parse(new[] { "--graph", "info@firma.de" }))));
        Assert.Contains("schon eingetragen", again);
        Assert.False(File.Exists(store.Path));

        // --login alone, without an account address, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Program.AddAccount(settings, store, Options.Parse(new[] { "--login", "max@firma.de" })));
    }

    [Fact]
    public async Task Vorschau_ShowsCountsAndSamplesSkipsDisabledRulesAndGoesOnAfterAnError()
    {
        var source = new MemorySource { Broken = "Kaputt" };
        for (var i = 0; i < 12; i++)
            source.Folders[FolderNames.Inbox].Add(Mail("n" + i, "newsletter@shop.de", "Angebot " + i, Old.AddHours(i)));
        var account = MailAccount.Create(AccountKind.Graph, "info@firma.de");
        var settings = new MailCleanerSettings
        {
            Accounts = { account },
            Rules =
            {
                new MailRule { Name = "Defekt", AccountId = account.Id, Folder = "Kaputt", Senders = { "@shop.de" } },
                new MailRule { Name = "Newsletter", AccountId = account.Id, Senders = { "@shop.de" } },
                new MailRule { Name = "Abgeschaltet", Enabled = false, AccountId = account.Id, Senders = { "@shop.de" } },
            },
        };
        using var sources = new MailSources(() => settings, _ => source);
        var runner = new RuleRunner(sources.For, new RunLog(_folder));
        List<RulePreview> previews = null!;

        var output = await Capture(async () => previews = await Program.ScanPreviewsAsync(
            Program.Rules(settings, Options.Parse(Array.Empty<string>()), allByDefault: true), settings, runner, 10, default));

        // Defekt fails on the broken folder, is reported and left out, and Abgeschaltet is skipped
        // as disabled, so only Newsletter yields a preview.
        Assert.Equal("Newsletter", Assert.Single(previews).Rule.Name);
        Assert.Contains("Fehler: Ordner „Kaputt“ nicht gefunden.", output);
        Assert.Contains("12 Mails betroffen", output);
        // Samples go newest first: Angebot 11 down to Angebot 2 fill the ten lines, leaving
        // Angebot 0 and 1 as the two further mails.
        Assert.Contains(Old.AddHours(11).ToString("dd.MM.yyyy HH:mm") + "  newsletter@shop.de", output);
        Assert.Contains("Angebot 2", output);
        Assert.DoesNotContain("Angebot 0", output);
        Assert.Contains("… und 2 weitere", output);
        Assert.DoesNotContain("Abgeschaltet", output);
        // Naming a disabled rule with --regel, in any case, selects it anyway.
        Assert.Equal("Abgeschaltet", Assert.Single(Program.Rules(settings, Options.Parse(new[] { "--regel", "abgeschaltet" }), false)).Name);
    }

    [Fact]
    public async Task Ausfuehren_MovesExactlyThePreviewedMailsAndLogsTheRun()
    {
        var source = new MemorySource();
        var inbox = source.Folders[FolderNames.Inbox];
        // Mail 3 matches @shop.de but was received an hour ago and stays in the inbox, so the Shop
        // rule as configured leaves recent mail alone.
        inbox.AddRange(new[]
        {
            Mail("1", "news@shop.de", "Angebot", Old), Mail("2", "news@shop.de", "Sale", Old.AddDays(1)),
            Mail("3", "news@shop.de", "Neu", DateTimeOffset.Now.AddHours(-1)), Mail("4", "chef@firma.de", "Termin", Old),
            Mail("5", "buchhaltung@stadtwerke.de", "Rechnung März", Old),
        });
        var account = MailAccount.Create(AccountKind.Outlook, "max@firma.de");
        var settings = new MailCleanerSettings
        {
            Accounts = { account },
            Rules =
            {
                new MailRule { Name = "Shop", AccountId = account.Id, Senders = { "@shop.de" } },
                new MailRule { Name = "Rechnungen", AccountId = account.Id, SubjectContains = { "Rechnung" },
                               Action = RuleAction.Verschieben, TargetFolder = "Archiv/Rechnungen" },
            },
        };
        using var sources = new MailSources(() => settings, _ => source);
        var log = new RunLog(_folder);
        var runner = new RuleRunner(sources.For, log);
        // With allByDefault false, nothing is selected unless --alle or a rule name is given.
        Assert.Empty(Program.Rules(settings, Options.Parse(Array.Empty<string>()), allByDefault: false));
        var rules = Program.Rules(settings, Options.Parse(new[] { "--alle" }), allByDefault: false);
        List<RulePreview> previews = null!;
        await Capture(async () => previews = await Program.ScanPreviewsAsync(rules, settings, runner, 10, default));
        inbox.RemoveAll(m => m.Id == "1");   // seit der Vorschau anderswo verschoben

        var results = new List<RuleExecutionResult>();
        foreach (var preview in previews)
            results.Add(await runner.ExecuteAsync(preview));

        // Shop previewed mails 1 and 2 and moves only 2, failing on 1; Rechnungen moves mail 5.
        Assert.Equal(new[] { (1, 1), (1, 0) }, results.Select(r => (r.Moved, r.Failed.Count)));
        Assert.Equal("2", Assert.Single(source.Folders[FolderNames.DeletedItems]).Id);
        Assert.Equal("5", Assert.Single(source.Folders["Archiv/Rechnungen"]).Id);
        Assert.Equal(new[] { "3", "4" }, inbox.Select(m => m.Id).Order());
        // The run log is the only file in the temporary folder and records per-rule totals and
        // each failure.
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(_folder)));
        Assert.Contains("Speicher  Regel „Shop“  in Gelöschte Elemente  verschoben: 1  Fehler: 1", text);
        Assert.Contains("FEHLER  " + Old.ToString("yyyy-MM-dd HH:mm") + "  news@shop.de  Angebot  (Mail nicht mehr da.)", text);
        Assert.Contains("Regel „Rechnungen“  nach „Archiv/Rechnungen“  verschoben: 1  Fehler: 0", text);
    }
}
