/*
 * Renders the ID-document folder of one company as a view component. InvokeAsync first checks that
 * the company is among those the current viewer may see, then loads its documents, resolves
 * display names for the people they mention, and gathers KvK to-dos, changed re-reads and side
 * pairs into a single Model for the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Services.Documents;

/// <summary>The ID-document folder of a company: its documents, KvK to-dos, person names, changed re-reads and side pairing; only for companies the viewer may see.</summary>
public class WwftIdDocumentsViewComponent : ViewComponent
{
    private readonly WwftService wwft;
    private readonly WwftIdDocuments idDocuments;
    public WwftIdDocumentsViewComponent(WwftService wwft, WwftIdDocuments idDocuments) { this.wwft = wwft; this.idDocuments = idDocuments; }

    public async Task<IViewComponentResult> InvokeAsync(Guid customerId)
    {
        var viewer = await wwft.ViewerAsync(UserClaimsPrincipal, default);
        // An unknown or hidden company id yields empty content rather than an error.
        if (!await wwft.Visible(viewer).AnyAsync(c => c.Id == customerId, default)) return Content("");
        var docs = await idDocuments.ForCompanyAsync(customerId, default);
        // person ids needing a name (holder of a document / proposed person)
        var personIds = docs.Select(d => d.PersonId).Concat(docs.Select(d => d.ProposedPersonId)).OfType<Guid>().Distinct().ToList();
        // Only ids collected above are queried, and ids with no matching person get no entry in
        // the dictionary.
        var names = await HttpContext.RequestServices.GetRequiredService<AppDbContext>().Persons.AsNoTracking()
            .Where(p => personIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.DisplayName, default);
        return View(new Model(customerId, docs, await idDocuments.KvkToDosAsync(customerId, default), wwft.Today(), names,
            await idDocuments.RereadChangedAsync(docs, default),
            await IdDocumentSides.PairsAsync(HttpContext.RequestServices.GetRequiredService<AppDbContext>(), customerId, default)));
    }

    /// <summary>
    /// Pairs defaults to null!, but InvokeAsync always supplies it.
    /// </summary>
    public record Model(Guid CustomerId, IReadOnlyList<WwftIdDocument> Documents, IReadOnlyList<WwftKvkToDo> KvkToDos, DateOnly Today,
        IReadOnlyDictionary<Guid, string> PersonNames, IReadOnlySet<Guid> RereadChanged, IdPairsView Pairs = null!);
}
