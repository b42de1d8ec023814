namespace CustomerPortal.Services.Wwft;

/// <summary>The states of a CM.com iDIN transaction, as CM.com names them.</summary>
public static class IdinTransactionStatus
{
    public const string Open = "open";
    public const string Pending = "pending";
    public const string Success = "success";
    public const string Cancelled = "cancelled";
    public const string Expired = "expired";
    public const string Failure = "failure";

    /// <summary>A final state no longer changes at the bank.</summary>
    public static bool IsFinal(string? status) => status is Success or Cancelled or Expired or Failure;
}
