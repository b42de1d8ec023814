using CustomerPortal.Data;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// What a read of an identity document was taught to be.
///
/// Two shapes travel: a single character, kind `char`, field in
/// <see cref="MrzLearning.CheckedFields"/>; a short run, kind `field`, field in
/// <see cref="MrzLearning.ValueFields"/>. A row whose (Kind, Field) is neither is not in the file.
/// <c>Count</c> travels clamped.
public sealed class IdCorrectionsPart : KnowledgePart
{
    public override string Name => "id-corrections";
    public override Type Entity => typeof(MrzLearnedCorrection);
    public override string Title => "ID read corrections";

    public override IQueryable<object> Rows(AppDbContext db)
        => db.MrzLearnedCorrections.OrderBy(c => c.Field).ThenBy(c => c.ReadValue);

    /// <summary>
    /// The same (Kind, Field) pairs Check accepts, so nothing that would be refused on arrival is
    /// exported.
    /// </summary>
    public override bool Exportable(object row)
        => row is MrzLearnedCorrection c && ((c.Kind == "char" && MrzLearning.CheckedFields.Contains(c.Field)) || (c.Kind == "field" && MrzLearning.ValueFields.Contains(c.Field)));

    public override string Label(object row)
    {
        var c = (MrzLearnedCorrection)row;
        return $"{c.Field}: {c.ReadValue} → {c.CorrectValue}";
    }

    public override string NaturalKey(object row)
    {
        var c = (MrzLearnedCorrection)row;
        // Read and correct values are both in the key, so one misread with two learned corrections
        // gives two rows.
        return $"{c.Kind}|{c.Field}|{c.ReadValue}|{c.CorrectValue}";
    }

    public override string? Check(object row)
    {
        var c = (MrzLearnedCorrection)row;
        /// The same two shapes as <see cref="Exportable"/>, with the values checked as well.
        static bool Code(string s) => s.Length is >= 1 and <= 3 && s.All(c => char.IsAsciiLetterUpper(c) || c == '<');
        var ok = c.Kind switch
        {
            "char" => MrzLearning.CheckedFields.Contains(c.Field) && c.ReadValue.Length == 1 && c.CorrectValue.Length == 1
                      && char.IsAsciiLetterOrDigit(c.ReadValue[0]) && char.IsAsciiLetterOrDigit(c.CorrectValue[0]),
            "field" => MrzLearning.ValueFields.Contains(c.Field) && Code(c.ReadValue) && Code(c.CorrectValue),
            _ => false,
        };
        // Clamped even when the row is refused; an accepted row always has a count of 1 to 100000,
        // never zero.
        c.Count = Math.Clamp(c.Count, 1, 100_000);
        return ok ? null : "unknown_rule";
    }
}
