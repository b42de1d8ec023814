using System;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// One item in a source feed.
///
/// A record so that <see cref="SourceItem.Identity"/> appears as a usable
/// comparison rather than as a property one has to copy around. For a feed
/// that is the item's own identifier; for a law that is the law identifier
/// plus the start date of the version that came into force, so that its
/// change later on is a different item.
///
/// <see cref="EffectiveDate"/> is the date from which the rule applies; a
/// feed has no such date and leaves it empty.
/// </summary>
public sealed record SourceItem(
    string Identity,
    string Title,
    string Url,
    string Summary,
    DateTimeOffset? PublishedAt,
    DateOnly? EffectiveDate = null,
    string? LawId = null,
    string? LawTitle = null);
