using System.Collections.Generic;

namespace CustomerPortal.Services.Security;

/// <summary>
/// Юм хадгалж өгч буй фолдерын аюулгүй байдлын нэгдсэн дүн → фирмийн
/// заавар (FolderInstructions.razor).
/// </summary>
public sealed record FolderAccess(
    bool InheritanceOff,
    List<string> Others,
    string? Problem = null);
