using System.Collections.Generic;

namespace CustomerPortal.Services.Recognition.Training;

/// <summary>
/// What the system has read out of a training file: its text, word positions, facts and the
/// persons and locations found, along with what the file is expected to yield.
/// </summary>
public sealed class TrainingRead
{
    /// <summary>The file's text, plain and searchable.</summary>
    public string Text { get; set; } = "";

    /// <summary>Where each word sits in the file, per page.</summary>
    public List<PageBoxes> Pages { get; set; } = [];

    /// <summary>Every fact the recogniser found.</summary>
    public List<DocumentFact> Facts { get; set; } = [];

    /// <summary>The check keys learned from this file.</summary>
    public List<string> LearnedKeys { get; set; } = [];

    /// <summary>The reasons the recogniser could not settle the file on its own, in words, not codes.</summary>
    public List<string> Reasons { get; set; } = [];

    /// <summary>What the file must yield — this is an exercise's file and an answer to learn.</summary>
    public Dictionary<string, string> Expected { get; set; } = [];

    /// <summary>Every person the file reads.</summary>
    public List<FoundPerson> Persons { get; set; } = [];

    /// <summary>Every location the file reads.</summary>
    public List<FoundLocation> Locations { get; set; } = [];

    /// <summary>The answer an exercise's file is expected to yield.</summary>
    public System.Nullable<int> Year { get; set; }
    /// <summary>
    /// Left null rather than empty, so the WhenWritingNull option in TrainingStorage omits it from
    /// the stored read; a loaded read without these answers gets null, so callers must check.
    /// </summary>
    public List<FoundPerson> ExpectedPersons { get; set; } = null;
    /// <summary>
    /// Same rule as ExpectedPersons: null means no expected locations were stored, which differs
    /// from an empty list.
    /// </summary>
    public List<FoundLocation> ExpectedLocations { get; set; } = null;

    /// <summary>
    /// The reads that disagree with what was stored. Empty when the stored answers and the
    /// present reads agree.
    /// </summary>
    public List<EntityDifference> CheckDifferences { get; set; } = [];
}
