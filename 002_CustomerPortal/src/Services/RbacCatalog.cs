namespace CustomerPortal.Services;

/// <summary>The names of the portal's staff roles, as Identity stores them.</summary>
public static class RbacCatalog
{
    public static class Roles
    {
        public const string Owner = "Owner";
        public const string Admin = "Admin";
        public const string Manager = "Manager";
    }
}
