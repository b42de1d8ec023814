using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// The contract every kind of learning travels by.
///
/// A part owns its own <i>natural key</i>: the stable description of a row that survives a round trip
/// to another database, where ids differ.
public abstract class KnowledgePart
{
    /// <summary>
    /// The part's identifier in a package; Find matches it exactly, so renaming it orphans packages
    /// already written.
    /// </summary>
    public abstract string Name { get; }
    public abstract Type Entity { get; }
    public abstract string Title { get; }

    /// <summary>
    /// Rows in a fixed order, so two exports of the same data list their rows alike.
    /// </summary>
    public abstract IQueryable<object> Rows(AppDbContext db);
    public abstract string Label(object row);
    /// <summary>
    /// Must not use database ids: two rows that agree on this key are the same lesson in any
    /// database.
    /// </summary>
    public abstract string NaturalKey(object row);

    /// <summary>Is this fit to travel?</summary>
    public virtual bool Exportable(object row) => true;

    /// <summary>The sender this row teaches sorting by — null when it teaches something by another means.</summary>
    public virtual string? Sender(object row) => null;

    /// <summary>
    /// What goes into a package: a copy, stripped of everything a package has no business saying.
    /// </summary>
    public virtual void Export(object row, JsonObject record) { }

    /// <summary>
    /// Replaces a global row with a modified copy of itself.
    /// </summary>
    public virtual void Overwrite(Microsoft.EntityFrameworkCore.Metadata.IEntityType type, object from, object to)
        => KnowledgeRecords.CopyLesson(type, from, to);

    /// <summary>The problem that keeps this row out, or null; the row is normalized on the way.</summary>
    public abstract string? Check(object row);

    /// <summary>
    /// Ordinal, case-sensitive match; an unknown name gives null rather than throwing.
    /// </summary>
    public static KnowledgePart? Find(string name) => All.FirstOrDefault(p => p.Name == name);

    /// <summary>Letters, spaces and the marks <c>' - . /</c>, at most <paramref name="max"/> characters.</summary>
    protected static bool IsWords(string? s, int max)
        => s is not null && s.Length <= max && s.All(c => char.IsLetter(c) || c is ' ' or '\'' or '-' or '.' or '/');
    /// <summary>The distinct entries that pass <paramref name="keep"/>, at most <paramref name="max"/> of them;
    /// null when none remain.</summary>
    protected static string? CleanList(string? json, Func<string, bool> keep, int max)
    {
        // Order of the first occurrence is kept; the filter runs before Distinct and Take, so
        // rejected entries never use up the max.
        List<string> list = [.. LearnedLayouts.ParseJson<string>(json).Where(s => s is not null && keep(s)).Distinct().Take(max)];
        return list.Count == 0 ? null : JsonSerializer.Serialize(list);
    }

    /// <summary>
    /// Each part appears once; Find returns the first match, so two parts sharing a Name would hide
    /// the later one.
    /// </summary>
    public static readonly IReadOnlyList<KnowledgePart> All = [new TemplatesPart(), new IntakeRulesPart(), new IdCorrectionsPart()];
}
