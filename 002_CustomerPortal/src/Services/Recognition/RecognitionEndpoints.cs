/*
 * Maps a GET endpoint that takes a comma-separated list of recognition ids and returns each row's
 * status, label, badge and summary as JSON. Ids are parsed, deduplicated and capped, and then the
 * query is narrowed by role. Customer users see only their own customer's rows, minus other users'
 * private uploads. Staff see only the customers the request service reports as visible to them.
 */
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Documents;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Reports the recognition state of the requested documents, limited to those the
/// signed-in user may see.
/// </summary>
public static class RecognitionEndpoints
{
	/// <summary>
	/// Applies to distinct valid ids; any beyond this count are dropped without an error.
	/// </summary>
	public const int MaxIds = 100;

	public static void MapRecognitionEndpoints(this IEndpointRouteBuilder app)
	{
		app.MapGet("/api/recognition", async (string ids, HttpContext http, AppDbContext db, CurrentCustomer current,
			DocumentRequestService requests, DocumentNumbering numbering, IStringLocalizer<SharedResource> L) =>
		{
			// The state changes while recognition runs, so caching would show stale results.
			http.Response.Headers.CacheControl = "no-store";

			// Unparseable entries map to Guid.Empty and are filtered out, so "a, junk, a" with a
			// valid guid a yields one id.
			var wanted = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(i => Guid.TryParse(i, out var r) ? r : Guid.Empty)
				.Where(g => g != Guid.Empty)
				.Distinct()
				.Take(MaxIds)
				.ToList();

			var query = db.DocumentRecognitions.AsNoTracking().Where(r => wanted.Contains(r.Id));

			var isCustomer = http.User.IsInRole("Customer");
			if (isCustomer)
			{
				var customer = await current.GetAsync(http.RequestAborted);
				if (customer == null) return Results.Forbid();

				var me = Guid.TryParse(http.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : Guid.Empty;
				// Private uploads of other users of the same customer stay hidden.
				query = query.Where(r => r.CustomerId == customer.Id
					&& !db.Uploads.Any(u => u.Id == r.UploadId && u.PrivatePersonId != null && u.UserId != me));
			}
			else
			{
				var viewer = await requests.ViewerAsync(http.User, http.RequestAborted);
				// Staff who neither see all customers nor act as account manager get 403 instead
				// of an empty list.
				if (!viewer.SeesAll && viewer.AccountManagerId == null) return Results.Forbid();

				var visible = requests.VisibleCustomers(viewer).Select(c => c.Id);
				query = query.Where(r => visible.Contains(r.CustomerId));
			}

			var rows = await query.Select(RecognitionView.Projection).ToListAsync(http.RequestAborted);
			var numbers = await numbering.GetAsync(http.RequestAborted);

			// Only staff get a document type label in the summary, and only when the type is
			// known.
			return Results.Ok(rows.Select(r => new
			{
				r.Id,
				Status = r.Status.ToString(),
				Active = RecognitionView.IsActive(r.Status),
				Label = RecognitionView.Label(r.Status, L),
				Badge = RecognitionView.Badge(r.Status),
				BadgeTitle = RecognitionView.BadgeTitle(r, isCustomer, L),
				Summary = RecognitionView.Summary(r, L, isCustomer,
					isCustomer || !r.TypeKnown ? null : numbers.TypeLabel(r.DocumentType, L, null)),
			}));
		}).RequireAuthorization(p => p.RequireAuthenticatedUser()
			.RequireRole("Owner", "Admin", "Manager", "Customer")
			.RequireClaim("amr", "mfa"));
	}
}
