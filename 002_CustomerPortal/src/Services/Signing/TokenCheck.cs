using CustomerPortal.Data;

namespace CustomerPortal.Services.Signing;

// The result of checking whether the active certificate's token can be used.
public sealed record TokenCheck(
    SigningCertificate Record,
    TokenFailure? Failure, // null when no failure was found
    bool HasPin
);
