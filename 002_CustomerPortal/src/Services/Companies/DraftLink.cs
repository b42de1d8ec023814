using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>A line of a structure draft that touches a dashed box, kept until the box is filled.</summary>
public sealed record DraftLink(string From, string To, CompanyRole Role, decimal? Percent);
