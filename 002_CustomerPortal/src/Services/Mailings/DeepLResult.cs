using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Outcome of a translation request.
/// </summary>
public sealed record DeepLResult(
    DeepLProblem Problem,
    string? Subject = null,
    string? Body = null,
    int Characters = 0);
