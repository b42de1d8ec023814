using System.Linq.Expressions;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// The customer-document table rules once, so the customer's own list
/// /documents and the officer's /admin/documents cannot drift apart: the folder year everyone reads a
/// document by, the paging, the member-number ordering of kind, and what a search and a filter
/// actually match. Both pages see the same
/// attributes (search · kind · year · sort) and currently the same page size; only actions and
/// the row's customer column differ.
/// </summary>
public static class DocumentList
{
    /// <summary>
    /// Both lists page by this one value, so changing it changes the customer and the officer page
    /// sizes together.
    /// </summary>
    public const int PageSize = 100;

    /// <summary>The number of pages, at least 1 so an empty list still has page 1.</summary>
    public static int Pages(int total) => Math.Max(1, (total + PageSize - 1) / PageSize);

    /// <summary>
    /// The tax year a document belongs to. People don't file by the date they clicked in, they
    /// file by the folder, so a document forwarded on the 3rd of January belongs to the year that's
    /// ending — the first folder in the path that reads as a year.
    /// </summary>
    public static int? YearOf(string? path) =>
        path?.Split('/').SkipLast(1).Select(s =>
            s.Length == 4 && int.TryParse(s, out var y) && y is > 1900 and < 2200 ? (int?)y : null)
            .FirstOrDefault(y => y.HasValue);

    /// <summary>
    /// The kinds we know: one of the member's numbers, or "none" for documents we couldn't tell
    /// apart. Anything else is not a kind and isn't allowed through to <see cref="Filter"/>.
    /// </summary>
    public static string? KnownKind(string? kind) =>
        kind == "none" || DocumentCategories.IsKnown(kind) ? kind : null;

    /// <summary>
    /// The sorts both lists share, falling back to date; the customer sort only where the
    /// list has a customer column.
    /// </summary>
    public static string KnownSort(string? sort, bool withCustomer = true) =>
        sort is "file" or "kind" or "size" || (sort == "customer" && withCustomer)
            ? sort!
            : "date";

    /// <summary>
    /// <b>Search</b> is the name the document was filed under; <b>year</b> is the year of the
    /// folder the document lives in. <b>Kind</b> is a member number or "none"
    /// for what we couldn't tell apart — every filter and sort here uses the code, so the
    /// drop-down can offer it in any language.
    /// </summary>
    public static IQueryable<Upload> Filter(IQueryable<Upload> query, string? search, string? kind, int? year)
    {
        // A blank or whitespace-only search adds no condition at all, so it lists everything
        // rather than nothing.
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lowered, so "PAY" matches "payslip.pdf"; the term is trimmed, but the
            // file name is not.
            var term = search.Trim().ToLower();
            query = query.Where(u => u.FileName.ToLower().Contains(term));
        }

        // "none" gathers both documents with no category and those whose code is no longer among
        // the known categories.
        if (kind == "none")
        {
            // The codes are gathered in memory first so the query can compare against a plain list
            // of strings.
            var known = DocumentCategories.All.Select(c => c.Code).ToList();
            query = query.Where(u => u.Category == null || !known.Contains(u.Category));
        }
        else if (kind is not null)
            query = query.Where(u => u.Category == kind);

        // Year zero or any other value is still applied as given; only null skips the year filter.
        if (year is { } y)
        {
            // the year is the already-known folder: keep only the ones living in this year's folder
            var part = "/" + y + "/";
            // A leading slash is added so a year folder at the very start of the path also
            // matches, e.g. "2024/x.pdf" becomes "/2024/x.pdf", which contains "/2024/". Any
            // folder matches, not only the first year-like one.
            query = query.Where(u => u.SharePointPath != null && ("/" + u.SharePointPath).Contains(part));
        }
        return query;
    }

    /// <summary>A numeric rank for each kind in a given order (and for the unknown kind last) — the ordinary sort is by the member's numbers.</summary>
    public static Expression<Func<Upload, int>> KindRank(IReadOnlyList<string> orderedCodes)
    {
        // The rank is built as an expression tree so it runs inside the database query rather than
        // in memory.
        var p = Expression.Parameter(typeof(Upload), "u");
        var category = Expression.Property(p, nameof(Upload.Category));
        // Codes outside the list, and a null category, fall through to Count, so they rank last in
        // ascending order.
        Expression rank = Expression.Constant(orderedCodes.Count);
        // Building from the last code backwards nests the conditions so the first code is tested
        // outermost; with codes a, b it reads a ? 0 : (b ? 1 : 2).
        for (var i = orderedCodes.Count - 1; i >= 0; i--)
            rank = Expression.Condition(
                Expression.Equal(category, Expression.Constant(orderedCodes[i], typeof(string))),
                Expression.Constant(i), rank);
        // With an empty list every row ranks 0, so the kind sort leaves the order to the database.
        return Expression.Lambda<Func<Upload, int>>(rank, p);
    }

    /// <summary>
    /// The order kind is sorted in: the member's numbers (1. … n.), then the unnumbered categories
    /// in their standard order; anything we don't know comes last.
    /// </summary>
    public static IReadOnlyList<string> KindOrder(DocumentNumberList numbers) =>
        numbers.Ordered(DocumentCategories.All).Select(c => c.Code).ToList();

    /// <summary>
    /// The list's order: by the customer's display name (looked up in the same query), the file name,
    /// the kind in the member's numbering, the size, or by default the date the upload completed.
    /// </summary>
    public static IOrderedQueryable<Upload> Sort(AppDbContext db, IQueryable<Upload> query, string? sort, bool descending,
        DocumentNumberList? numbers = null) =>
        sort switch
        {
            "customer" => descending
                ? query.OrderByDescending(u => db.Customers.Where(c => c.Id == u.CustomerId).Select(c => c.DisplayName).FirstOrDefault())
                : query.OrderBy(u => db.Customers.Where(c => c.Id == u.CustomerId).Select(c => c.DisplayName).FirstOrDefault()),
            "file" => descending ? query.OrderByDescending(u => u.FileName) : query.OrderBy(u => u.FileName),
            "kind" => descending ? query.OrderByDescending(KindRank(KindOrder(numbers ?? DocumentNumberList.Empty))) : query.OrderBy(KindRank(KindOrder(numbers ?? DocumentNumberList.Empty))),
            "size" => descending ? query.OrderByDescending(u => u.SizeBytes) : query.OrderBy(u => u.SizeBytes),
            _ => descending ? query.OrderByDescending(u => u.CompletedAt) : query.OrderBy(u => u.CompletedAt),
        };
}
