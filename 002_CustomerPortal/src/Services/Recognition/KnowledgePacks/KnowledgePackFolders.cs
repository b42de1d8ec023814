namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// <summary>Thing 3: where a knowledge pack's recognizer parts live — the starter set that ships with the portal, and the
/// ones records arrived in.</summary>
public sealed record KnowledgePackFolders(string Starter, string Received);
