/*
 * Rates the sender check on incoming mail from a nullable flag that the injected status reports.
 * RunAsync awaits the flag, and the static Evaluate returns one result in the Connections group.
 * true is Ok, false is Warning with a step and a link to the updates page, and null is Unknown.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Does the portal check, per incoming mail, whether the sender is real
/// before linking the mail to a client.
/// </summary>
public sealed class SenderCheckCheck : ISecurityCheck
{
    private readonly IIncomingMailSenderCheckStatus _status;

    public const string Key = "sender-check";
    private const string Title = "Sender check on incoming mail";

    public SenderCheckCheck(IIncomingMailSenderCheckStatus status) => _status = status;

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct) => [Evaluate(await _status.SenderCheckOnAsync(ct))];

    /// <summary>
    /// Null reaches the discard and reads Unknown, with a text saying this version of the portal
    /// does not check senders yet.
    /// </summary>
    public static SecurityCheckResult Evaluate(bool? on) => on switch
    {
        true => new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Ok, "Mail with a forged sender is never linked to a client: it goes to Unknown senders."),
        false => new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Warning, "Incoming mail is linked to clients without checking whether the sender is real.")
        {
            Steps = ["Install the latest version of the portal (Security > Updates): it checks the sender of every incoming mail."],
            Page = "/Admin/Updates/Index",
            PageLabel = "Security > Updates",
        },
        _ => new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Unknown, "Can't be determined: this version of the portal does not check the sender of incoming mail yet."),
    };
}
