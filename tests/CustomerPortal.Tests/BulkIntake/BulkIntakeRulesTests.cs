/*
 * Tests the pure sorting rules of the bulk intake on in-memory objects. It covers how text folds
 * into comparison keys and which saved rule settles a file's pile. It also checks that keyword
 * rules need all their words, the filter applied on name and size before reading, and how an
 * address given in parts splits.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;

namespace CustomerPortal.Tests.BulkIntake;

/// <summary>The rules the bulk intake's sorting rests on: keys, saved rules and the checks before reading.</summary>
public class BulkIntakeRulesTests
{
    [Fact]
    public void Keys_fold_case_accents_and_signs_and_name_keys_drop_digits()
    {
        // Case is lowered, dots and other signs become spaces, and runs of spaces collapse and are
        // trimmed: Jansen B.V. gives jansen b v.
        Assert.Equal("jansen b v", BulkIntakeRules.Key("Jansen B.V."));
        Assert.Equal("cafe de rozen", BulkIntakeRules.Key("  Café  de Rozen! "));
        // NameKey also folds accents and drops digits: J. de Vriës 2 gives j de vries.
        Assert.Equal("j de vries", BulkIntakeRules.NameKey("J. de Vriës 2"));
    }

    [Fact]
    public void The_first_saved_rule_that_speaks_decides_unless_staff_placed_the_file_or_the_rule_has_no_pile()
    {
        var item = new BulkIntakeItem { Sender = "Belastingdienst", DocumentType = "vat-return", Subject = "Jan de Vries", Bucket = BulkBucket.Doubt };
        var topicOnly = new BulkIntakeRule { Kind = BulkRuleKind.Sender, Key = "belastingdienst", Bucket = null, Topic = "tax" };
        var byType = new BulkIntakeRule { Kind = BulkRuleKind.DocumentType, Key = "vat-return", Bucket = BulkBucket.Important };
        var byPerson = new BulkIntakeRule { Kind = BulkRuleKind.Person, Key = "jan de vries", Bucket = BulkBucket.NotNeeded };

        // The person rule is listed first, yet the document-type rule settles the file as
        // Important with reason rule_documenttype. The sender rule has no pile and so cannot
        // settle it.
        var outcome = BulkIntakeRules.Apply(item, [byPerson, topicOnly, byType], null);
        Assert.Equal((BulkBucket.Important, "rule_documenttype"), (outcome!.Value.Bucket, outcome.Value.Reason));

        Assert.Equal("rule_person", BulkIntakeRules.Apply(item, [byPerson], null)!.Value.Reason);
        // A rule with a topic but no pile settles nothing and yields null.
        Assert.Null(BulkIntakeRules.Apply(item, [topicOnly], null));
        item.BucketByStaff = true;
        // Once staff have placed the file, no rule moves it.
        Assert.Null(BulkIntakeRules.Apply(item, [byType], null));
    }

    [Fact]
    public void A_keyword_rule_needs_every_word_in_the_text()
    {
        var rule = new BulkIntakeRule { Kind = BulkRuleKind.Keywords, Key = "polisblad vermogensopbouw", Bucket = BulkBucket.NotNeeded };
        var item = new BulkIntakeItem();
        // TextWords folds case and strips the comma, so both key words are found. With one word
        // missing, the rule fails.
        Assert.True(BulkIntakeRules.Matches(rule, item, BulkIntakeRules.TextWords("Uw Polisblad voor vermogensopbouw, 2024")));
        Assert.False(BulkIntakeRules.Matches(rule, item, BulkIntakeRules.TextWords("Uw polisblad")));
    }

    [Fact]
    public void Before_reading_empty_files_and_invoices_are_not_needed_and_huge_files_are_a_doubt()
    {
        Assert.Equal("empty", BulkClassifier.PreFilter("scan.pdf", 0)!.Reason);
        Assert.Equal(BulkBucket.NotNeeded, BulkClassifier.PreFilter("factuur 2024.pdf", 100_000)!.Bucket);
        // 40 × 1024 × 1024 is 41,943,040 bytes, large enough to be sent to Doubt unread.
        Assert.Equal(BulkBucket.Doubt, BulkClassifier.PreFilter("archief.pdf", 40L * 1024 * 1024)!.Bucket);
        // Null means the filter decides nothing, so the file goes on to reading.
        Assert.Null(BulkClassifier.PreFilter("jaarrekening.pdf", 100_000));
    }

    [Fact]
    public void An_address_given_in_parts_keeps_its_city()
    {
        // The street line Damrak 12 splits into street and house number. BulkAddress takes
        // postcode, house number, street and city in that order.
        Assert.Equal(new BulkAddress("1011 AB", "12", "Damrak", "Amsterdam"), BulkEvidence.FromParts("Damrak 12", "1011 AB", "Amsterdam"));
    }
}
