/*
 * Checks the analyzer that scans one folder's mails and proposes rules: category suggestions
 * grouping many senders (invoices, newsletters, no-reply) and per-sender patterns (invoices,
 * notifications merged by domain, frequent senders). Analyze always passes the fixed Graph account
 * and the Posteingang folder, so existing rules count as covering only through a matching account
 * and folder. The remaining tests cover the notification-address heuristic and deriving new rules
 * from a suggestion.
 */
using DALSARIO.MailCleaner.Core;
using static MailCleaner.Tests.ProgramTests;

namespace MailCleaner.Tests;

public sealed class SuggestionTests
{
    private static readonly MailAccount Account = MailAccount.Create(AccountKind.Graph, "info@firma.de");
    private static readonly DateTimeOffset Day = new(2024, 3, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Mail ids are the sender plus an index, and each subject is received a day after the previous
    /// one, so the last subject is newest.
    /// </summary>
    private static IEnumerable<MailItem> Mails(string from, params string[] subjects) =>
        subjects.Select((subject, i) => Mail(from + i, from, subject, Day.AddDays(i)));

    private static IReadOnlyList<Suggestion> Analyze(IEnumerable<MailItem> mails, SuggestionOptions? options = null,
        params MailRule[] existing) => SuggestionAnalyzer.Analyze(mails, Account, "Posteingang", existing, options);

    [Fact]
    public void Categories_AreOfferedOnlyForMatchingMails()
    {
        // One ordinary mail yields no suggestion at all.
        Assert.Empty(Analyze(Mails("eva@firma.de", "Termin")));

        var result = Analyze(Mails("newsletter@shop.de", "Angebote", "Ihre Rechnung")
            .Concat(Mails("news@blog.de", "Neu"))
            .Concat(Mails("noreply@dienst.de", "Passwort", "Beleg 7")));

        var categories = result.Where(s => s.IsCategory).ToList();
        // Categories come in the order invoices, newsletters, no-reply; the invoice category
        // gathers Ihre Rechnung and Beleg 7 across senders.
        Assert.Equal(new[] { SuggestionKind.KategorieRechnungen, SuggestionKind.KategorieNewsletter, SuggestionKind.KategorieNoreply },
            categories.Select(s => s.Kind));
        Assert.Equal(new[] { "newsletter@shop.de", "noreply@dienst.de" }, categories[0].Senders.Select(s => s.Address));
        var newsletter = categories[1];
        // Only two mails count, because shop.de's invoice mail is left out of the newsletter
        // category.
        Assert.Equal(2, newsletter.Count);
        // The label counts distinct senders and lists domains as first seen; Senders, tied at one
        // mail each, come by address.
        Assert.Equal("2 Absendern (shop.de, blog.de)", newsletter.SenderName);
        Assert.Equal(new[] { ("news@blog.de", 1), ("newsletter@shop.de", 1) }, newsletter.Senders.Select(s => (s.Address, s.Count)));
        // Only Passwort counts, since Beleg 7 already went to invoices.
        Assert.Equal(1, categories[2].Count);
        Assert.StartsWith("2 Mails von 2 Absendern (shop.de, blog.de) könnten Newsletter sein.", newsletter.Reason);
    }

    [Fact]
    public void Patterns_InvoicesWinNotificationsMergeByDomainFrequentSendersComeLast()
    {
        // versand.de mixes invoices with a parcel mail, dienst.de spreads notifications over two
        // addresses, klein.de has only two mails, and eva, tom and lisa have five, four and one.
        var mails = Mails("noreply@versand.de", "Rechnung 1", "Rechnung 2", "Ihr Paket")
            .Concat(Mails("alerts@dienst.de", "A", "B")).Concat(Mails("notify@dienst.de", "C"))
            .Concat(Mails("system@klein.de", "X", "Y"))
            .Concat(Mails("eva@firma.de", "1", "2", "3", "4", "5"))
            .Concat(Mails("tom@firma.de", "1", "2", "3", "4"))
            .Concat(Mails("lisa@firma.de", "Rechnung"));

        var patterns = Analyze(mails).Where(s => !s.IsCategory).ToList();

        // An invoice-sending noreply address becomes one Rechnung pattern with all three mails;
        // dienst.de merges to one domain pattern; klein.de and tom fall below the default
        // thresholds, and frequent senders come last.
        Assert.Equal(new[] { ("noreply@versand.de", SuggestionKind.Rechnung, 3), ("@dienst.de", SuggestionKind.Benachrichtigung, 3),
                             ("eva@firma.de", SuggestionKind.HaeufigerAbsender, 5) },
            patterns.Select(s => (s.SenderAddress, s.Kind, s.Count)));
        // Notifications are proposed for deletion after 24 hours, with the domain as the sender
        // entry.
        Assert.Equal((RuleAction.Loeschen, 24.0), (patterns[1].ProposedRule.Action, patterns[1].ProposedRule.MinAgeHours));
        Assert.Equal(new[] { "@dienst.de" }, patterns[1].ProposedRule.Senders);
        Assert.Equal("noreply – Rechnungen ablegen", patterns[0].ProposedRule.Name);
        // Frequent senders are archived after 336 hours, with the three newest subjects, newest
        // first, as examples.
        Assert.Equal(("Archiv", 336.0), (patterns[2].ProposedRule.TargetFolder, patterns[2].ProposedRule.MinAgeHours));
        Assert.Equal(new[] { "5", "4", "3" }, patterns[2].ExampleSubjects);

        // Lowering MinCount to 2 lets the two-mail system sender through as a notification.
        var small = new SuggestionOptions { MinCount = 2 };
        Assert.Contains(Analyze(Mails("system@klein.de", "X", "Y"), small), s => s.Kind == SuggestionKind.Benachrichtigung);
    }

    [Fact]
    public void Analyze_LeavesOutCoveredMailsAndCapsOnlyPatterns()
    {
        var mails = Mails("eva@firma.de", "1", "2", "3", "4", "5").Concat(Mails("tom@firma.de", "1", "2", "3", "4", "5"))
            .Concat(Mails("noreply@dienst.de", "x"));
        // Same account and the folder matches ignoring case and trailing slash, so tom's mails are
        // covered even though this rule's MinAgeHours is 10,000.
        var covering = new MailRule { AccountId = Account.Id, Folder = "posteingang/", Senders = { "tom" }, MinAgeHours = 10_000 };
        // A different folder, so eva's mails stay uncovered.
        var elsewhere = new MailRule { AccountId = Account.Id, Folder = "Archiv", Senders = { "eva" } };

        var result = Analyze(mails, null, covering, elsewhere);
        // The noreply category shows (alle Absender) and comes before the remaining eva pattern.
        Assert.Equal(new[] { "(alle Absender)", "eva@firma.de" }, result.Select(s => s.SenderAddress));

        // MaxSuggestions caps only patterns: one pattern survives next to the category.
        var capped = Analyze(mails, new SuggestionOptions { MaxSuggestions = 1 });
        Assert.Equal(new[] { SuggestionKind.KategorieNoreply, SuggestionKind.HaeufigerAbsender }, capped.Select(s => s.Kind));
    }

    /// <summary>
    /// Accepts no-reply and notification local parts and github.com with subdomains; rejects
    /// look-alike domains, a bare domain and a string without @.
    /// </summary>
    [Theory]
    [InlineData("no-reply@firma.de", true)]
    [InlineData("team.notifications@firma.de", true)]
    [InlineData("info@mail.github.com", true)]
    [InlineData("info@notgithub.com", false)]
    [InlineData("reply@firma.de", false)]
    [InlineData("@github.com", false)]
    [InlineData("noreply", false)]
    public void IsNotificationSender(string address, bool expected) =>
        Assert.Equal(expected, SuggestionAnalyzer.IsNotificationSender(address));

    [Fact]
    public void RuleForSenders_DerivesANewRuleAndLeavesTheProposalAlone()
    {
        var suggestion = Analyze(Mails("newsletter@shop.de", "A").Concat(Mails("news@blog.de", "B")))
            .Single(s => s.Kind == SuggestionKind.KategorieNewsletter);
        var addresses = new List<string> { "NEWS@blog.de" };

        // Each call builds a new rule with a new Id from the list as it stands, so adding an
        // address afterwards leaves the first rule unchanged.
        var one = suggestion.RuleForSenders(addresses);
        addresses.Add("x@y.de");
        var two = suggestion.RuleForSenders(addresses);

        // One sender names the rule after its local part, with the case kept; several senders name
        // it by count.
        Assert.Equal("news – Newsletter", one.Name);
        Assert.Equal(new[] { "NEWS@blog.de" }, one.Senders);
        Assert.Equal("Newsletter von 2 Absendern", two.Name);
        Assert.NotEqual(suggestion.ProposedRule.Id, one.Id);
        Assert.NotEqual(one.Id, two.Id);
        // The proposal keeps the generic newsletter senders, and derived rules inherit the invoice
        // words as excludes.
        Assert.Equal(SuggestionAnalyzer.NewsletterSenders, suggestion.ProposedRule.Senders);
        Assert.Equal(SuggestionAnalyzer.InvoiceKeywords, one.SubjectExcludes);
    }
}
