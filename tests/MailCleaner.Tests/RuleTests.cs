/*
 * Exercises rule handling through xUnit facts: matching mails by sender, subject, read state and
 * age, turning rule problems into readable messages, refusing or cancelling runs, normalising
 * folder names, persisting settings and writing the monthly run log. Each test builds its own
 * rules and mails and checks one component. Tests that touch the disk work in a fresh temporary
 * directory and delete it at the end. All age checks use the fixed Now, so results never depend on
 * the clock.
 */
using DALSARIO.MailCleaner.Core;
using static MailCleaner.Tests.ProgramTests;

namespace MailCleaner.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Fixed instant for matching and logging; the log test expects it as 2024-03-15 12:00:00 and
    /// expects it to select 2024-03.log.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2024, 3, 15, 12, 0, 0, TimeSpan.FromHours(1));

    private static bool Matches(MailRule rule, MailItem mail) => RuleMatcher.Matches(rule, mail, Now);

    [Fact]
    public void Matcher_SenderPatterns()
    {
        // Age is ignored here, so only the sender list decides; the display name is searched as
        // well as the address.
        static bool Hits(MailRule rule, string address, string name = "") =>
            RuleMatcher.MatchesIgnoringAge(rule, new MailItem("1", address, name, "", Now, false));
        // Entries are trimmed and the empty one is ignored; an @ entry matches that domain or any
        // subdomain, case-insensitively, but not nichtfirma.de or a string without an address.
        var domain = new MailRule { Senders = { " @firma.de ", "" } };
        Assert.True(Hits(domain, "max@firma.de"));
        Assert.True(Hits(domain, "max@mail.FIRMA.de"));
        Assert.False(Hits(domain, "max@nichtfirma.de"));
        Assert.False(Hits(domain, "/o=exchange/cn=firma.de"));

        // An entry without @ is a case-insensitive substring test against the address or the
        // display name.
        var text = new MailRule { Senders = { "shop" } };
        Assert.True(Hits(text, "info@x.de", "Mein SHOP"));
        Assert.True(Hits(text, "info@shop.de"));
        Assert.False(Hits(text, "info@x.de"));
    }

    [Fact]
    public void Matcher_ReadStateSubjectsAndAge()
    {
        // Subjects need any SubjectContains word and no SubjectExcludes word, and OnlyRead rejects
        // unread mail.
        var rule = new MailRule { OnlyRead = true, SubjectContains = { "Rechnung", "Beleg" }, SubjectExcludes = { "Mahnung" } };
        // The cutoff is 12:00 on 14 March; with no MinAgeHours set, a mail received exactly then
        // matches and one a second later does not, so the default age is 24 hours, inclusive.
        var cutoff = Now.AddHours(-24);
        Assert.True(Matches(rule, Mail("1", "a@b.de", "Ihr BELEG", cutoff)));
        Assert.False(Matches(rule, Mail("1", "a@b.de", "Ihr Beleg", cutoff.AddSeconds(1))));
        Assert.False(Matches(rule, Mail("1", "a@b.de", "Ihr Beleg", cutoff, isRead: false)));
        Assert.False(Matches(rule, Mail("1", "a@b.de", "Rechnung und Mahnung", cutoff)));
        // A null subject gives no match rather than an exception.
        Assert.False(Matches(rule, new MailItem("1", "a@b.de", "", null!, cutoff, true)));
        Assert.True(RuleMatcher.MatchesIgnoringAge(rule, Mail("1", "a@b.de", "Rechnung", Now)));
    }

    [Fact]
    public void Validate_NamesEveryProblem()
    {
        // Starts from a valid rule and applies one change, so each assertion sees only the
        // messages that change causes.
        static IReadOnlyList<string> Errors(Action<MailRule> change)
        {
            var rule = new MailRule { Name = "R", AccountId = "outlook:a@b.de", Senders = { "@x.de" } };
            change(rule);
            return rule.Validate();
        }

        Assert.Empty(Errors(_ => { }));
        // Several problems are reported together in this order; 0.5 hours is below the one-hour
        // minimum.
        Assert.Equal(new[] { "Name fehlt.", "Konto fehlt.", "Ordner fehlt.", "Alter mindestens 1 Stunde." },
            Errors(r => { r.Name = " "; r.AccountId = ""; r.Folder = ""; r.MinAgeHours = 0.5; }));
        // Whitespace-only senders don't count, and an exclude word alone can't scope a delete
        // rule.
        Assert.Equal(new[] { "Löschen braucht mindestens einen Absender oder ein Betreff-Stichwort." },
            Errors(r => { r.Senders = new() { " " }; r.SubjectExcludes = new() { "x" }; }));
        Assert.Equal(new[] { "Zielordner fehlt." }, Errors(r => r.Action = RuleAction.Verschieben));
        // Folder comparison ignores case and a trailing slash, so posteingang/ is taken as the
        // rule's own default folder.
        Assert.Equal(new[] { "Zielordner ist derselbe wie der Ordner der Regel." },
            Errors(r => { r.Action = RuleAction.Verschieben; r.TargetFolder = "posteingang/"; }));
        // The target account here is outlook like the rule's; a graph target yields one message,
        // checked only by its start.
        Assert.Empty(Errors(r => { r.Action = RuleAction.Verschieben; r.TargetFolder = "Archiv"; r.TargetAccountId = "outlook:c@d.de"; }));
        Assert.StartsWith("In ein anderes Postfach verschieben geht nur",
            Assert.Single(Errors(r => { r.Action = RuleAction.Verschieben; r.TargetFolder = "Archiv"; r.TargetAccountId = "graph:c@d.de"; })));
    }

    [Fact]
    public async Task Runner_RefusesBeforeTouchingTheMailboxAndLogsACancelledRun()
    {
        var source = new MemorySource();
        source.Folders[FolderNames.Inbox].Add(Mail("1", "a@x.de", "", Now.AddDays(-3)));
        var folder = Directory.CreateTempSubdirectory("mailcleaner-").FullName;
        // The factory returns the same source for any account, and the log writes into the
        // temporary folder.
        var runner = new RuleRunner(_ => source, new RunLog(folder));
        var account = MailAccount.Create(AccountKind.Outlook, "a@b.de");
        var rule = new MailRule { Name = "R", AccountId = account.Id, Senders = { "@x.de" } };

        // Validation runs before anything else and the message is prefixed with the quoted rule
        // name.
        var invalid = await Assert.ThrowsAsync<MailSourceException>(() => runner.PreviewAsync(new MailRule { Name = "Leer", AccountId = account.Id }, account));
        Assert.StartsWith("Regel „Leer“: Löschen braucht", invalid.Message);
        var cross = new MailRule { Name = "Quer", AccountId = account.Id, Action = RuleAction.Verschieben, TargetFolder = "Archiv", TargetAccountId = "outlook:c@d.de" };
        // The cross-account move is rejected even with a target account passed, and no Archiv
        // folder is created in the source.
        await Assert.ThrowsAsync<MailSourceException>(() => runner.PreviewAsync(cross, account, targetAccount: account));
        Assert.False(source.Folders.ContainsKey("Archiv"));

        var preview = await runner.PreviewAsync(rule, account);
        // An already-cancelled token yields a cancelled result with nothing moved; the mail stays
        // in the inbox, yet the run is still logged with the ABGEBROCHEN marker.
        var result = await runner.ExecuteAsync(preview, ct: new CancellationToken(true));
        Assert.Equal((0, true), (result.Moved, result.Cancelled));
        Assert.Single(source.Folders[FolderNames.Inbox]);
        Assert.EndsWith("verschoben: 0  Fehler: 0  ABGEBROCHEN" + Environment.NewLine, File.ReadAllText(Directory.GetFiles(folder).Single()));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FolderNames_SplitSameAndWellKnown()
    {
        // Both slash kinds separate and parts are trimmed; doubled or trailing separators add no
        // empty parts, while a slash with spaces on both sides stays inside a name.
        Assert.Equal(new[] { "Archiv", "2024", "Personal / Klausuren" }, FolderNames.Split(@" Archiv\\2024/ Personal / Klausuren/"));
        Assert.Empty(FolderNames.Split(null!));
        // Both sides are split first, so separator style, case and a trailing slash don't matter,
        // but a different depth does.
        Assert.True(FolderNames.Same(@"Archiv\2024", "archiv/2024/"));
        Assert.False(FolderNames.Same("Archiv", "Archiv/2024"));
        // Display names, trimmed and case-insensitive, map to well-known identifiers; unknown
        // names give null.
        Assert.Equal("deleteditems", FolderNames.WellKnown(" Gelöschte Objekte"));
        Assert.Equal("inbox", FolderNames.WellKnown("INBOX"));
        Assert.Null(FolderNames.WellKnown("Projekte"));
    }

    [Fact]
    public void SettingsStore_RoundTripsAndReadsHandWrittenFiles()
    {
        var folder = Directory.CreateTempSubdirectory("mailcleaner-").FullName;
        // The sub folder doesn't exist yet, and loading a missing file yields empty settings.
        var store = new SettingsStore(Path.Combine(folder, "sub", "regeln.json"));
        Assert.Empty(store.Load().Accounts);

        var settings = new MailCleanerSettings { Accounts = { MailAccount.Create(AccountKind.Graph, "ä@firma.de") } };
        settings.Rules.Add(new MailRule { Name = "Ablage", AccountId = "graph:ä@firma.de", Action = RuleAction.Verschieben, TargetFolder = "Archiv" });
        store.Save(settings);
        var text = File.ReadAllText(store.Path);
        // Enums are stored by name under camel-case keys, and non-ASCII text is written as is.
        Assert.Contains("\"kind\": \"Graph\"", text);
        Assert.Contains("\"action\": \"Verschieben\"", text);
        Assert.Contains("ä@firma.de", text);
        var loaded = store.Load();
        Assert.Equal((AccountKind.Graph, RuleAction.Verschieben, "Archiv"),
            (loaded.Accounts[0].Kind, loaded.Rules[0].Action, loaded.Rules[0].TargetFolder));

        // Comments and trailing commas are tolerated, and a rule missing most fields still loads.
        File.WriteAllText(store.Path, "{ // von Hand\n \"rules\": [ { \"name\": \"X\", \"action\": \"Loeschen\" }, ], }");
        Assert.Equal("X", Assert.Single(store.Load().Rules).Name);

        File.WriteAllText(store.Path, "{ \"rules\": [ ");
        // Broken JSON becomes InvalidDataException naming the file.
        Assert.StartsWith("Regeldatei nicht lesbar: " + store.Path, Assert.Throws<InvalidDataException>(store.Load).Message);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RunLog_WritesOneFileAMonthAndOneLineAMail()
    {
        // The protokoll folder doesn't exist yet, so RunLog must create it; cleanup removes its
        // parent.
        var folder = Path.Combine(Directory.CreateTempSubdirectory("mailcleaner-").FullName, "protokoll");
        var log = new RunLog(folder);
        var rule = new MailRule { Name = "Shop" };
        var mail = Mail("1", "a@shop.de", "Zeile 1\r\nZeile 2", new DateTimeOffset(2024, 2, 1, 8, 5, 0, TimeSpan.Zero));

        // One run with the same mail once moved and once failed, then an empty cancelled run; both
        // append to the March file.
        log.Write(Now, "Speicher", rule, new[] { mail }, new[] { (mail, "kaputt\nwirklich") }, false);
        log.Write(Now, "Speicher", rule, Array.Empty<MailItem>(), Array.Empty<(MailItem, string)>(), true);

        Assert.Equal(Path.Combine(folder, "2024-03.log"), log.FileFor(Now));
        // A delete rule is logged as going to Gelöschte Elemente. Each CR or LF becomes a space,
        // so the subject's CRLF leaves two spaces, and mail times are written to the minute.
        Assert.Equal(new[]
        {
            "2024-03-15 12:00:00  Speicher  Regel „Shop“  in Gelöschte Elemente  verschoben: 1  Fehler: 1",
            "    ok      2024-02-01 08:05  a@shop.de  Zeile 1  Zeile 2",
            "    FEHLER  2024-02-01 08:05  a@shop.de  Zeile 1  Zeile 2  (kaputt wirklich)",
            "2024-03-15 12:00:00  Speicher  Regel „Shop“  in Gelöschte Elemente  verschoben: 0  Fehler: 0  ABGEBROCHEN",
        }, File.ReadAllLines(log.FileFor(Now)));
        Directory.Delete(Path.GetDirectoryName(folder)!, true);
    }
}
