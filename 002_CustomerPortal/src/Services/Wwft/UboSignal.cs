namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Een belangstelling-signaal: een Persoon zonder rechtstreeks register-aandeel die via een aan de cliënt
/// gekoppelde rechtspersoon een belang lijkt te hebben.
/// </summary>
public record UboSignal(Guid PersonId, string Name, string? ViaCompany, string? Text = null);
