namespace CustomerPortal.Services.Recognition;

/// <summary>
/// One block of a form template: its kind, the anchor text it is found by, its place on the page, and its fields.
/// </summary>
public sealed record TemplateBlock(
    string Kind,
    string Anchor,
    int Page,
    double X,
    double Y,
    double Height,
    List<TemplateField> Fields);
