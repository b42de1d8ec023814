namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// <summary>Thing 3: a pack that cannot be opened or restored — carries a message key (<c>KnowledgePacks.*</c>), so the page
/// tells the operator what is wrong in a sentence instead of throwing a trace at them.</summary>
public sealed class KnowledgePackException : Exception
{
    /// <summary>
    /// The code doubles as the message, so a log shows the key such as "checksum" or "too_large".
    /// </summary>
    public KnowledgePackException(string code) : base(code) => Code = code;

    public string Code { get; }
}
