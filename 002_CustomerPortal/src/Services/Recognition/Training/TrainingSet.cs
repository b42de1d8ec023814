using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition.Training;

/// <summary>The example pool: how many queued entries, stored examples and files it holds.</summary>
public sealed record TrainingStored(int Queue, int Examples, int Files);

/// <summary>
/// The outcome of clearing a kind's example pool: how many queued entries, stored examples and files were
/// removed, and how many files could not be removed.
/// </summary>
public sealed record TrainingFilesDeleted(int Queue, int Examples, int Files, int Failed);

/// <summary>
/// Training status for one recognition model: how many stored examples it has and when it was last trained.
/// </summary>
public sealed record VariantOverview(
    Guid Id, string Name, bool IsVariant, int Examples, int Fields, int Labels, DateTimeOffset? TrainedAt,
    int Checked, int Correct, bool Recognisable, IReadOnlyList<string> LabelList, int Blocks = 0);

/// <summary>Training status for a recognition kind; <see cref="Variants"/> carries the per-variant detail.</summary>
public sealed record KindOverview(
    string Kind, IReadOnlyList<VariantOverview> Variants, int StoredExamples, DateTimeOffset? LastTrained,
    int Checked, int Correct, int Regressions)
{
    /// <summary>Agreement between automatic recognition and the stored ground truth, across all variants, in
    /// percent — or <c>null</c> before any check has run.</summary>
    public int? Accuracy => Checked == 0 ? null : (int)Math.Round(Correct * 100.0 / Checked);
}
