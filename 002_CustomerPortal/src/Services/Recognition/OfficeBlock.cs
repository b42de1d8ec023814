using System.Collections.Generic;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Base type for the document blocks: paragraphs, tables, notes and page breaks.
/// </summary>
public abstract record OfficeBlock;

/// <summary>A text block.</summary>
public sealed record OfficeParagraph(string Text, bool Bold, int Level = 0) : OfficeBlock;

/// <summary>A table block; <paramref name="Rows"/> holds the cells row by row.</summary>
public sealed record OfficeTable(IReadOnlyList<IReadOnlyList<OfficeCell>> Rows) : OfficeBlock;

/// <summary>One table cell; <paramref name="Number"/> marks numeric cells.</summary>
public sealed record OfficeCell(string Text, bool Number = false);

/// <summary>A note block.</summary>
public sealed record OfficeNote(string Text) : OfficeBlock;

/// <summary>A page break, optionally switching to landscape orientation.</summary>
public sealed record OfficeNewPage(bool Landscape) : OfficeBlock;
