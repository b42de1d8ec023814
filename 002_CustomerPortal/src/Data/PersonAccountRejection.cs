namespace CustomerPortal.Data;

/// <summary>
/// Markering dat de koppeling tussen een persoon en een portaal-account is
/// afgewezen. Rij-bestaan markeert "afgewezen"; PersonId en UserId samen wijzen
/// de koppeling aan. RejectedAt + RejectedByName leggen vast wanneer en door wie.
/// </summary>
public class PersonAccountRejection
{
    /// <summary>De gekoppelde persoon (AppUser.PersonId) — met UserId de sleutel van
    /// de markering.</summary>
    public Guid PersonId { get; set; }
    /// <summary>Het portaal-account van de gekoppelde persoon (AppUser.Id).</summary>
    public Guid UserId { get; set; }
    /// <summary>
    /// Each row marks one person–account link as rejected, and deleting the row lifts the
    /// rejection; no key is configured in the shown model.
    /// </summary>
    public DateTimeOffset RejectedAt { get; set; }
    /// <summary>De naam van de beoordelaar.</summary>
    public string? RejectedByName { get; set; }
}
