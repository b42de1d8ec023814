/*
 * Immutable record holding a child's id, with optional name and birth date.
 */
using System;

namespace CustomerPortal.Services.Tax;

public sealed record AllowanceChild(
    Guid Id,
    string? Name,
    DateOnly? Born);
