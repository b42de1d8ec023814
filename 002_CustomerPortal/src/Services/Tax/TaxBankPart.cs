namespace CustomerPortal.Services.Tax;

/// <summary>Een bankrekening in de box 3-berekening: met welk deel, en welk bedrag meetelt.</summary>
public sealed record TaxBankPart(
    TaxRow Row,
    TaxHolding Holding,
    decimal? Balance,
    decimal Share,
    decimal? Counted,
    bool ViaChild);

/// <summary>Hetzelfde, voor minderjarigen.</summary>
public sealed record TaxBankChildPart(MinorChildAssets Child, decimal Counted);
