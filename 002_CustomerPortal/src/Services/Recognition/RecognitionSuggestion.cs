/*
 * Carries a recognition suggestion's info, current request id, options, return URL, lock flag and
 * optional text preview.
 */
using System;
using System.Collections.Generic;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Record equality compares Options by list reference, not by the options it contains.
/// </summary>
public record RecognitionSuggestion(
    RecognitionInfo? Info,
    Guid? CurrentRequestId,
    IReadOnlyList<RecognitionOption> Options,
    string? ReturnUrl,
    bool Locked,
    string? TextPreview = null);
