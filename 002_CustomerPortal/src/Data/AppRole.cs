/*
 * Defines the Guid-keyed ASP.NET Core Identity role and the five role names; any new name must
 * also be added to Roles.All, which lists them in this order.
 */
using Microsoft.AspNetCore.Identity;

namespace CustomerPortal.Data;

public class AppRole : IdentityRole<Guid>
{
    public AppRole() { }
    public AppRole(string name) : base(name) { }
}

public static class Roles
{
    public const string Owner = "Owner";
    public const string Admin = "Admin";
    public const string Manager = "Manager";
    public const string Customer = "Customer";
    public const string External = "External";
    public static readonly string[] All = { Owner, Admin, Manager, Customer, External };
}
