using System.Collections.Generic;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>
/// View-model for the teach toolbar. Holds the turn handler name, the
/// hidden form fields, the text and angle settings and an optional
/// picture editor.
/// </summary>
public sealed record TeachToolbarView(
    string TurnHandler,                          // page-handler name for the turn button
    IReadOnlyDictionary<string, string> Hidden,  // hidden form fields
    bool ShowText = true,
    double Angle = 0,
    PictureEditorView Editor = null);            // optional picture editor
