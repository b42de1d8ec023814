namespace CustomerPortal.Services.Signing;

/// <summary>The kind of qualified certificate we are holding.</summary>
public enum QualifiedType { Unknown, Seal, Signature, Website }

/// <summary>What went wrong getting a key from the token, so the screen can say what to do.</summary>
public enum TokenFailure { NotFound, WrongPin, PinBlocked, PinNeeded, Other, Locked }

/// <summary>One of the warnings the advisor sees.</summary>
public enum SigningCertificateWarning { Expiring, Expired, TokenMissing }
