using System;

namespace CustomerPortal.Services.Expiry;

/// <summary>
/// Een item met een vervaldatum. Constructor is positioneel; alle optionele velden hebben
/// een vaste standaardwaarde. <see cref="Key"/> is ook de basis van de notificatiesleutel.
/// </summary>
public sealed record ExpiringItem(string Key, string Name, string Identity,
    DateTimeOffset NotAfter, string Page)
{
    /// <summary>Argumenten voor de naam; optioneel.</summary>
    public string[] NameArgs { get; init; } = System.Array.Empty<string>();

    /// <summary>Naam van de koppeling; optioneel.</summary>
    public string Integration { get; init; } = "";

    /// <summary>Waarschuwtermijn in dagen voor dit item; standaard 60.</summary>
    public int WarnDays { get; init; } = 60;

    /// <summary>
    /// Derived once from Key when the record is built, so Key "abc" gives "Expiry:Notified:abc". A
    /// with-expression that changes only Key keeps the old notification key.
    /// </summary>
    public string NotifiedKey { get; init; } = "Expiry:Notified:" + Key;

    /// <summary>Vorige notificatiesleutel; optioneel.</summary>
    public string? LegacyNotifiedKey { get; init; }

    public string ExpiringText { get; init; } = "";
    public string ExpiredText { get; init; } = "";
    public string? TextArg { get; init; }

    public KvkCertificateDue Kvk { get; init; }

    public bool MailedElsewhere { get; init; }

    /// <summary>Audit-event van dit item.</summary>
    public string AuditEvent { get; init; }
        = "integrations.expiry_warned";

    /// <summary>
    /// Uses this item's own WarnDays, so items with different warning periods can get different
    /// levels at the same moment.
    /// </summary>
    public ExpiryLevel LevelAt(DateTimeOffset now) =>
        ExpiryRule.Level(NotAfter, now, WarnDays);

    /// <summary>
    /// Takes the same inputs as LevelAt, so both use the same NotAfter and WarnDays for a given
    /// moment.
    /// </summary>
    public bool Warns(DateTimeOffset now) =>
        ExpiryRule.Warns(NotAfter, now, WarnDays);
}
