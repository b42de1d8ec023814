using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// One SBI branch code with its description; IsMain marks the main branch.
/// </summary>
public sealed record SbiEntry(string Code, string Description, bool IsMain = false);
