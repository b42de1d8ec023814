using System;

namespace CustomerPortal.Services.M365;

/// <summary>
/// An advisor's mailbox, and whether it is fit to send document requests.
/// </summary>
/// <param name="Id">The advisor's principal id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Email">Portal login e-mail.</param>
/// <param name="UsableAddress">Whether the address can be used to send from.</param>
/// <param name="TestResult">Outcome of the last probe.</param>
/// <param name="TestedAt">When the last probe ran, if one has run.</param>
/// <param name="LastSentFromMailbox">When the last email went out from this mailbox.</param>
/// <param name="Problem">The most recent email that could not be delivered for this advisor, or null.</param>
public sealed record AdvisorMailboxStatus(
    Guid Id,
    string Name,
    string Email,
    bool UsableAddress,
    string TestResult,
    DateTimeOffset? TestedAt,
    DateTimeOffset? LastSentFromMailbox,
    AdvisorMailNotice? Problem);


/// <summary>
/// An email a customer did not receive, shaped for display.
/// </summary>
/// <param name="Mailbox">Whose mailbox it was about.</param>
/// <param name="Name">That person's name.</param>
/// <param name="Reason">The error text that came back from Microsoft.</param>
/// <param name="Count">How many times it has happened to them.</param>
/// <param name="LastAt">The most recent occurrence.</param>
public sealed record AdvisorMailNotice(
    string Mailbox,
    string Name,
    string Reason,
    int Count,
    DateTimeOffset LastAt);
