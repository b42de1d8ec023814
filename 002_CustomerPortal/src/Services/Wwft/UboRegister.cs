using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// A place the UBO register data — the record of who really owns or controls a
/// company — can come from.
/// </summary>
public interface IUboSource
{
    /// <summary>
    /// Tells the caller which enum value a result will carry, so it can be recorded with the data.
    /// </summary>
    UboSourceKind Kind { get; }

    /// <summary>False while there is nowhere to get the data from yet.</summary>
    bool CanFetch { get; }

    /// <param name="customerId">The registered company.</param>
    /// <param name="ct">Cancels it.</param>
    Task<UboSourceResult> GetAsync(Guid customerId, CancellationToken ct = default);
}

/// <summary>One row in a UBO register extract.</summary>
public sealed record UboRegisterEntry(
    string Name,
    DateOnly? DateOfBirth,
    string? Nature,
    string? Extent,
    DateOnly? Since);

/// <summary>
/// What a source returned. <paramref name="Available"/> false means it could not
/// answer, and the caller must keep whatever it already had.
/// </summary>
public sealed record UboSourceResult(
    bool Available,
    UboSourceKind Kind,
    DateOnly? CheckedOn,
    IReadOnlyList<UboRegisterEntry> Entries,
    string? Note = null);

/// <summary>
/// The register checked by hand: nothing is fetched, and the result says where
/// the check is kept instead.
/// </summary>
public sealed class ManualUboSource : IUboSource
{
    /// <summary>
    /// Always Manual, matching the kind on every result this source returns.
    /// </summary>
    public UboSourceKind Kind => UboSourceKind.Manual;

    /// <summary>
    /// Always false here, so a caller checking this first never calls GetAsync expecting register
    /// rows.
    /// </summary>
    public bool CanFetch => false;

    /// <summary>
    /// Returns Available false with no entries and no check date, so the caller keeps what the file
    /// already holds; the note says where the hand check lives.
    /// </summary>
    public Task<UboSourceResult> GetAsync(Guid customerId, CancellationToken ct = default)
        => Task.FromResult(new UboSourceResult(false, UboSourceKind.Manual, null, Array.Empty<UboRegisterEntry>(),
                                               "The UBO register is checked by hand and recorded in the WWFT file."));
}
