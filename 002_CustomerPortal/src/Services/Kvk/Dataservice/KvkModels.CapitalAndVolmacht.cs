namespace CustomerPortal.Services.Kvk.Dataservice
{
    /// <summary>Volmacht / prokuratie (authorisation / power of attorney), from <c>OrganisationAuthorisation</c>.</summary>
    public sealed record KvkDsVolmacht(string? Type, bool? Statutory, string? Limit,
        string? MayRegister, string? Other, List<string>? Restrictions);
}
