namespace CustomerPortal.Services.M365;

// One line of what the setup checked: what, how it went and what to tell the administrator.
public record CheckResult(string Name, CheckStatus Status, string Message);
