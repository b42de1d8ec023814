namespace CustomerPortal.Services;

using CustomerPortal.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Hides a person's page from staff whose scope does not include that person. The ids the page
/// names (Id by default) that belong to a person are checked through the staff scopes. Staff
/// seeing all companies pass, and a page without such an id passes through.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class PersonScopeAttribute : Attribute, IAsyncPageFilter
{
    private readonly string[] _properties;

    public PersonScopeAttribute(params string[] properties)
    {
        _properties = properties.Length == 0 ? ["Id"] : properties;
    }

    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // The same id names as the company filter, read the same way.
        var ids = CompanyScopeAttribute.Ids(context, _properties);
        if (ids.Count > 0 && context.HttpContext.User.Identity?.IsAuthenticated == true)
        {
            var services = context.HttpContext.RequestServices;
            var scopes = services.GetRequiredService<StaffScopes>();
            var user = context.HttpContext.User;
            if (!(await scopes.ForAsync(user, context.HttpContext.RequestAborted)).SeesAll)
            {
                var db = services.GetRequiredService<AppDbContext>();
                foreach (var id in ids)
                {
                    // Ids that are not persons pass here, so this filter can sit beside the
                    // company filter on a page naming both.
                    if (await db.Persons.AnyAsync(p => p.Id == id, context.HttpContext.RequestAborted)
                        && !await scopes.MaySeePersonAsync(user, id, context.HttpContext.RequestAborted))
                    {
                        context.Result = new NotFoundResult();
                        return;
                    }
                }
            }
        }

        await next();
    }
}
