using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Attaches to any page model that edits people. Once the handler has run, it turns the access changes the save
/// marked into portal invitations, issued in the name of the signed-in staff member. Invitations that come back as
/// notes are kept in temp data (see <see cref="AutoInvitations.Keep"/>).
///
/// A save that marked nothing is let through without doing anything.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoInviteAttribute : Attribute, IAsyncPageFilter
{
	public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

	public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
	{
		// The handler runs first, so the save has already marked its access changes by the time
		// they are taken below.
		PageHandlerExecutedContext executed = await next();
		HttpContext http = context.HttpContext;

		// Taken before the outcome is checked on purpose: every save of one of these pages takes the marker, whether
		// it leads to an invitation or not, so that it is not left standing for the next save of the form.
		List<(Guid Person, Guid Portal)> marked = AccessChanges.Take(http);
		// A failed save that an exception filter has handled still sends invitations for what it
		// marked.
		if (marked.Count == 0 || executed.Exception is not null && !executed.ExceptionHandled)
		{
			return;
		}

		// Staff only, because the invitation is filed under whoever is doing it.
		if (!http.User.IsInRole("Owner") && !http.User.IsInRole("Admin") && !http.User.IsInRole("Manager") ||
			!Guid.TryParse(http.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out Guid invitedBy))
		{
			return;
		}

		IServiceProvider services = http.RequestServices;
		// The portal root, built from the current request, is where invitation links point.
		string root = services.GetRequiredService<PortalLinks>().Build(http.Request, "");
		List<AutoInviteNote> notes = await services.GetRequiredService<AutoInvitations>()
			.AfterSaveAsync(marked, invitedBy, http.User.Identity?.Name, root, http.RequestAborted);
		if (notes.Count > 0)
		{
			// Temp data outlives the redirect after a post, so the notes can still be shown on the
			// next page.
			AutoInvitations.Keep(services.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(http), notes);
		}
	}
}
