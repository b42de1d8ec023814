namespace CustomerPortal.Services.Companies
{
    /// <summary>
    /// Identifies the link being replaced.
    /// </summary>
    public sealed record LinkBeingReplaced(Guid? PersonRoleId = null, bool Parent = false, Guid? RelationId = null, Guid? CertificateHolderId = null)
    {
        /// <summary>
        /// Shared instance with every id null and Parent false, meaning no link is replaced.
        /// </summary>
        public static readonly LinkBeingReplaced None = new();
    }
}
