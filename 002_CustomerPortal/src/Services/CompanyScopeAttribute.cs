namespace CustomerPortal.Services;

using CustomerPortal.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using System.Reflection;

/// <summary>
/// Puts a page behind the visitor's scope. The ids the page names (Id by default) are read from
/// the page's properties or handler arguments. A shielded customer the visitor may not see gives
/// not found. So does a company outside the staff member's account-manager scope, unless the
/// member advises that shielded customer. Staff seeing all companies pass.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class CompanyScopeAttribute : Attribute, IAsyncPageFilter
{
    private readonly string[] _properties;

    public CompanyScopeAttribute(params string[] properties)
    {
        // An empty list would check nothing, so a filter written without names still guards the
        // page's Id.
        _properties = properties.Length == 0 ? ["Id"] : properties;
    }

    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // Empty or unset Guids are skipped, so a page with no id, such as a create page, passes
        // without a database query.
        var ids = Ids(context, _properties);
        if (ids.Count > 0 && context.HttpContext.User.Identity?.IsAuthenticated == true)
        {
            var services = context.HttpContext.RequestServices;
            var shield = services.GetRequiredService<CustomerShield>();
            foreach (var id in ids)
            {
                // The shield is checked before any staff scope, so even a member who sees all
                // companies gets not found for a hidden shielded customer.
                if (await shield.IsHiddenAsync(id, context.HttpContext.RequestAborted))
                {
                    context.Result = new NotFoundResult();
                    return;
                }
            }
            var scopes = services.GetRequiredService<StaffScopes>();
            var scope = await scopes.ForAsync(context.HttpContext.User, context.HttpContext.RequestAborted);
            if (!scope.SeesAll)
            {
                var db = services.GetRequiredService<AppDbContext>();
                // Ids with no customer row drop out of this query, so a person id or an unknown id
                // is left to other checks.
                var companies = await db.Customers.AsNoTracking()
                    .Where(c => ids.Contains(c.Id))
                    .Select(c => new { c.AccountManagerId, Linked = c.IsShielded && c.ShieldAdvisors.Any(a => a.AccountManagerId == scope.AccountManagerId) })
                    .ToListAsync(context.HttpContext.RequestAborted);
                // An advisor of a shielded customer passes even when its account manager lies
                // outside the member's scope.
                if (companies.Any(c => !c.Linked && !scope.MayManage(c.AccountManagerId)))
                {
                    context.Result = new NotFoundResult();
                    return;
                }
            }
        }

        await next();
    }

    internal static List<Guid> Ids(PageHandlerExecutingContext context, IEnumerable<string> names)
    {
        var ids = new List<Guid>();
        foreach (var name in names)
        {
            // Both a page property and a handler argument of that name are read, whatever the
            // letter case.
            var property = context.HandlerInstance.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var argument = context.HandlerArguments.FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            foreach (var value in new[] { property?.GetValue(context.HandlerInstance), argument })
            {
                if (value is Guid id && id != Guid.Empty)
                {
                    ids.Add(id);
                }
            }
        }
        return ids;
    }
}
