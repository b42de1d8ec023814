namespace CustomerPortal.Services.Tax;

/// <summary>One forfait income band: percentage plus the per-band component it accumulates.</summary>
public sealed record ForfaitBand(decimal From, decimal? To, decimal Percentage, decimal BaseAmount = 0m);

/// <summary>Care threshold: annual ceiling, flat amount per band, percentage per band.</summary>
public sealed record CareThreshold(decimal FixedUpTo, decimal FixedAmount, decimal PercentageUpTo, decimal Percentage,
    decimal HighBase, decimal HighPercentage);

/// <summary>One labour-credit band. The credit rises at rate from the band's own start.</summary>
public sealed record LabourBand(decimal From, decimal Rate, decimal BaseAmount);
