/*
 * Runs PDF signing rounds for one customer's portal users: creating a request with its signers,
 * showing the original, recording each signature after an authenticator-code check, declining or
 * withdrawing, and finally sealing and filing the signed copy. CreateAsync stores the request, its
 * signer rows and the original PDF. OpenOriginalAsync stamps FirstViewedAt, which SignAsync
 * requires before it accepts a signature. SignAsync saves the signature, clears the change tracker
 * and calls FinishAsync, which seals only once every signer is Signed and then hands off to
 * SaveToSharePointAsync. ViewerAsync and MaySee decide who may see or act on a request. The
 * creating, signing, declining, withdrawing and finishing methods add audit entries and queue
 * notifications before their SaveChangesAsync call.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// Sends PDFs to named, signed-in people of one customer, who read and agree to them in the portal
/// and confirm with a code from their authenticator app, for people who already sign in with a
/// password and 2FA. When everyone has signed, the portal makes a copy with a signing page and the
/// seal, puts it in the SharePoint folder "Ondertekend", and sends it to the people who signed.
///
/// This is forms with consent shown on screen plus an authentication step and a record - not a
/// qualified electronic signature under eIDAS.</summary>
public class SigningService
{
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly SigningNotifier _notifier;
    private readonly IDocumentSealer _sealer;
    private readonly Microsoft.AspNetCore.Identity.UserManager<AppUser> _users;
    private readonly GraphConnector _connector;
    private readonly SharePointFiles _files;
    private readonly BrandingCache _branding;
    /// <summary>
    /// Every timestamp written here comes from this clock, including the cutoff for reusing a code
    /// and the date passed to ContactUsers.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Logging.ILogger<SigningService> _logger;
    /// <summary>
    /// Consulted only by CreateAsync: a non-null message from CheckAsync blocks a new signing round
    /// and is returned as the failure text.
    /// </summary>
    private readonly RestrictedMode ydi;

    /// <summary>The most people that can be asked to sign one file.</summary>
    public const int MaxSigners = 20;

    /// <summary>The SharePoint subfolder signed files are saved to.</summary>
    public const string SharePointFolderName = "Ondertekend";

    public SigningService(AppDbContext db, AuditLog audit, SigningNotifier notifier, IDocumentSealer sealer,
        Microsoft.AspNetCore.Identity.UserManager<AppUser> users, GraphConnector connector, SharePointFiles files,
        BrandingCache branding, TimeProvider clock, Microsoft.Extensions.Logging.ILogger<SigningService> logger,
        RestrictedMode restricted)
    {
        _db = db; _audit = audit; _notifier = notifier; _sealer = sealer; _users = users; _connector = connector; _files = files;
        _branding = branding; _clock = clock; _logger = logger; ydi = restricted;
    }

    #region Who may see which request

    /// <summary>Who is looking. Staff see and manage every request. A customer sees their company's
    /// requests, and - if they can also sign in - the ones that were sent to them.</summary>
    public static async Task<SigningViewer?> ViewerAsync(System.Security.Claims.ClaimsPrincipal user, CurrentCustomer current,
        CancellationToken ct = default)
    {
        // No viewer at all without the MFA check passing or without a NameIdentifier claim that
        // parses as a Guid, so every method that takes a SigningViewer assumes a signed-in,
        // two-factor user.
        if (!Policies.HasMfa(user) ||
            !Guid.TryParse(user.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out Guid userId)) return null;
        // Staff get IsStaff true and no CustomerId; their access is not tied to one company.
        if (user.IsInRole("Owner") || user.IsInRole("Admin") || user.IsInRole("Manager")) return new SigningViewer(userId, true, null);
        // Only the Customer role is resolved to a company; a user with none of the four roles, or
        // whose current customer cannot be found, gets null.
        Customer? customer = user.IsInRole("Customer") ? await current.GetAsync(ct) : null;
        return customer is null ? null : new SigningViewer(userId, false, customer.Id);
    }

    /// <summary>The number shown on the Signing item for this person: the requests waiting for their signature.</summary>
    public static async Task<int> MenuCountAsync(Microsoft.AspNetCore.Http.HttpContext http)
    {
        // The method is static, so it resolves CurrentCustomer and SigningService from the
        // request's own service scope.
        IServiceProvider services = http.RequestServices;
        SigningViewer? viewer = await ViewerAsync(http.User, services.GetRequiredService<CurrentCustomer>(), http.RequestAborted);
        // OpenCountAsync counts Pending signer rows on Open requests for this user. Staff count
        // only rows marked IsStaff, which CreateAsync sets only for a sender who signs. Customers
        // count only rows on their own company's requests.
        return viewer is null ? 0 : await services.GetRequiredService<SigningService>().OpenCountAsync(viewer, http.RequestAborted);
    }

    /// <summary>Staff see every request; a customer sees the requests of their own company only.</summary>
    public static bool MaySee(SigningRequest request, SigningViewer viewer)
    {
        if (viewer.IsStaff) return true;
        // Example: a customer of the same company who is not among the signers gets false while
        // the request is Open, Declined or Withdrawn, and true once it is Completed.
        return viewer.CustomerId == request.CustomerId &&
               // anyone of the company may see a completed request; before that only the people asked to sign
               (request.Status == SigningRequestStatus.Completed || request.Signers.Any(s => s.UserId == viewer.UserId));
    }

    public async Task<SigningRequest?> FindAsync(Guid id, SigningViewer viewer, CancellationToken ct = default)
    {
        // Read-only load with signers and customer, so MaySee can check the signer list.
        SigningRequest? request = await _db.SigningRequests.AsNoTracking()
            .Include(r => r.Signers).Include(r => r.Customer).SingleOrDefaultAsync(r => r.Id == id, ct);
        // A missing request and a forbidden one both give null, so the caller cannot tell the two
        // apart.
        return request is not null && MaySee(request, viewer) ? request : null;
    }

    /// <summary>The portal people of the company that can be asked to sign: active, with two-factor
    /// sign-in and an e-mail address.</summary>
    public Task<List<SignerCandidate>> CandidatesAsync(Guid customerId, CancellationToken ct = default) =>
        _db.ContactUsers(customerId, DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime)).AsNoTracking()
            .Where(u => u.IsActive && u.TwoFactorEnabled && u.Email != null)
            .OrderBy(u => u.DisplayName).Select(u => new SignerCandidate(u.Id, u.DisplayName, u.Email!))
            .ToListAsync(ct);

    /// <summary>How many requests are still waiting for this person's signature - the Signing item's
    /// number in the menu, shown beside "Signing".</summary>
    public Task<int> OpenCountAsync(SigningViewer viewer, CancellationToken ct = default) =>
        _db.SigningSigners.AsNoTracking().CountAsync(s => s.UserId == viewer.UserId && s.Status == SignerStatus.Pending &&
                                                          s.Request.Status == SigningRequestStatus.Open && (viewer.IsStaff ? s.IsStaff : s.Request.CustomerId == viewer.CustomerId), ct);
    #endregion

    #region Creating

    /// <summary>
    /// Validates the customer, signers and PDF before building anything; every failure returns
    /// SigningResult.Fail with a message, and nothing is stored unless all checks pass.
    /// </summary>
    public async Task<SigningResult> CreateAsync(Guid customerId, Guid senderId, string? title, string? message, string fileName,
        byte[] content, IReadOnlyCollection<Guid> signerIds, bool senderSigns, CancellationToken ct = default)
    {
        string? restricted = await ydi.CheckAsync(RestrictedAction.NewSigningRound, ct);
        if (restricted is not null) return SigningResult.Fail(restricted);

        Customer? customer = await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer is null) return SigningResult.Fail("Customer not found.");
        if (customer.Status != CustomerStatus.Active) return SigningResult.Fail("This customer is not active. Reactivate it before sending documents for signing.");
        // SingleAsync throws if senderId matches no user, rather than returning a failure.
        AppUser sender = await _db.Users.AsNoTracking().SingleAsync(u => u.Id == senderId, ct);

        // Candidates are the company's active contact users with two-factor sign-in and an e-mail,
        // as of today's UTC date.
        List<SignerCandidate> candidates = await CandidatesAsync(customerId, ct);
        // Duplicate ids collapse, so picking the same person twice asks them once.
        List<Guid> ids = signerIds.Distinct().ToList();
        // Any id outside the candidate list fails the whole request, including users who have
        // since lost 2FA or become inactive.
        if (ids.Any(id => candidates.All(c => c.UserId != id))) return SigningResult.Fail("Choose the signers from the list.");
        // An empty list is allowed only when the sender signs alone.
        if (ids.Count == 0 && !senderSigns) return SigningResult.Fail("Choose at least one signer.");
        // The sender counts toward the limit: 20 picked signers plus a signing sender gives 21 and
        // fails.
        if (ids.Count + (senderSigns ? 1 : 0) > MaxSigners) return SigningResult.Fail("A document can have at most 20 signers.");

        // The check supplies the page count and SHA-256 that become PageCount and OriginalSha256,
        // the hash every signature is later compared with.
        PdfCheck check = PdfInspection.Check(content);
        if (!check.Ok) return SigningResult.Fail(check.Error!);

        DateTimeOffset now = _clock.GetUtcNow();
        var request = new SigningRequest
        {
            Id = Guid.NewGuid(), CustomerId = customerId,
            Title = Plain(title).Trim(), Message = string.IsNullOrWhiteSpace(message) ? null : message.Trim(),
            FileName = PdfInspection.CleanFileName(fileName), SizeBytes = content.Length, PageCount = check.PageCount, OriginalSha256 = check.Sha256,
            Status = SigningRequestStatus.Open, CreatedByUserId = sender.Id,
            CreatedByName = sender.DisplayName, CreatedByEmail = sender.Email ?? "", CreatedAt = now, UpdatedAt = now,
        };
        // Picked signers are numbered from 1 in the order of the distinct ids; a signing sender
        // takes the next number.
        int order = 1;
        foreach (SignerCandidate candidate in ids.Select(id => candidates.Single(c => c.UserId == id)))
            request.Signers.Add(NewSigner(request, candidate.UserId, candidate.Name, candidate.Email, false, order++));
        // The sender's row is the only one marked IsStaff, which is what lets a staff viewer find
        // and sign it.
        if (senderSigns) request.Signers.Add(NewSigner(request, sender.Id, sender.DisplayName, sender.Email ?? "", true, order));
        _db.SigningRequests.Add(request);
        // The PDF bytes live in a separate SigningDocument row, so request queries that do not
        // need the file do not load it.
        _db.SigningDocuments.Add(new SigningDocument { RequestId = request.Id, Original = content });

        _audit.Add("signing.requested", customerId, nameof(SigningRequest), request.Id.ToString(),
            new { request.Title, request.FileName, request.SizeBytes, request.PageCount, request.OriginalSha256, Signers = request.Signers.Select(s => s.Email).ToList() });
        await _notifier.QueueRequestAsync(request, customer, ct);
        // Saved last, after the audit entry and the notification have been queued.
        await _db.SaveChangesAsync(ct);
        return new SigningResult(true, null, request.Id);
    }

    /// <summary>
    /// Every new signer starts as Pending, with no view, signature or decline times.
    /// </summary>
    private static SigningSigner NewSigner(SigningRequest request, Guid userId, string name, string email, bool isStaff, int order) =>
        new()
        {
            Id = Guid.NewGuid(), RequestId = request.Id, UserId = userId, Name = name, Email = email, IsStaff = isStaff, Order = order,
            Status = SignerStatus.Pending,
        };
    #endregion

    #region Downloading

    /// <summary>The PDF to show for signing: the original, before the seal is placed on it.</summary>
    public async Task<(SigningRequest Request, byte[] Content)?> OpenOriginalAsync(Guid id, SigningViewer viewer, CancellationToken ct = default)
    {
        // Loaded with tracking, unlike FindAsync, because FirstViewedAt may be changed and saved
        // below.
        SigningRequest? request = await _db.SigningRequests.Include(r => r.Signers).SingleOrDefaultAsync(r => r.Id == id, ct);
        if (request is null || !MaySee(request, viewer)) return null;
        byte[] content = await _db.SigningDocuments.AsNoTracking().Where(d => d.RequestId == id).Select(d => d.Original).SingleAsync(ct);
        // The viewer's own signer row, if any, regardless of its IsStaff flag.
        SigningSigner? signer = request.Signers.SingleOrDefault(s => s.UserId == viewer.UserId);
        // ??= keeps the first viewing time; later openings do not move it.
        if (signer is not null) signer.FirstViewedAt ??= _clock.GetUtcNow();

        _audit.Add("signing.viewed", request.CustomerId, nameof(SigningRequest), request.Id.ToString(),
            new { Document = "original", Signed = signer is not null, request.OriginalSha256 });
        // Saves the view time and the audit entry together.
        await _db.SaveChangesAsync(ct);
        return (request, content);
    }

    /// <summary>The signed PDF with the seal placed on it, for download. Only a completed request has one.</summary>
    public async Task<(SigningRequest Request, byte[] Content)?> DownloadSignedAsync(Guid id, SigningViewer viewer, CancellationToken ct = default)
    {
        // Nothing is changed here, so the load is untracked.
        SigningRequest? request = await _db.SigningRequests.AsNoTracking().Include(r => r.Signers).SingleOrDefaultAsync(r => r.Id == id, ct);
        // Requests that are not Completed have no sealed PDF and return null, as do requests the
        // viewer may not see.
        if (request is null || request.Status != SigningRequestStatus.Completed || !MaySee(request, viewer)) return null;
        byte[]? content = await _db.SigningDocuments.AsNoTracking().Where(d => d.RequestId == id).Select(d => d.Signed).SingleAsync(ct);
        if (content is null) return null;
        // Written directly with WriteAsync because no SaveChangesAsync follows in this method.
        await _audit.WriteAsync("signing.downloaded", request.CustomerId, nameof(SigningRequest), request.Id.ToString(),
            new { Document = "signed", request.SignedSha256 }, ct: ct);
        return (request, content);
    }
    #endregion

    #region Signing, refusing, withdrawing and finishing

    /// <summary>Signs with a typed name and a code from the authenticator app. The typed name is
    /// recorded as typed, not compared with the account.</summary>
    public async Task<SigningResult> SignAsync(Guid id, SigningViewer viewer, string? typedName, bool agreed, string? code,
        string shownSha256, string? ip, string? userAgent, CancellationToken ct = default)
    {
        SigningRequest? request = await _db.SigningRequests.Include(r => r.Signers).SingleOrDefaultAsync(r => r.Id == id, ct);
        SigningSigner? signer = request?.Signers.SingleOrDefault(s => s.UserId == viewer.UserId);
        // A staff viewer may only use a staff signer row and a customer only a customer row. All
        // of these cases give the same "not found" text.
        if (request is null || signer is null || !MaySee(request, viewer) || signer.IsStaff != viewer.IsStaff)
            return SigningResult.Fail("Signing request not found.");
        if (request.Status != SigningRequestStatus.Open) return SigningResult.Fail("This request is no longer open for signing.");
        if (signer.Status != SignerStatus.Pending) return SigningResult.Fail("You have already answered this request.");
        // FirstViewedAt is set only by OpenOriginalAsync, so the PDF must have been opened through
        // it first.
        if (signer.FirstViewedAt is null) return SigningResult.Fail("Open the PDF and read it before you sign.");

        // Control characters are stripped before trimming, so a name made only of line breaks
        // counts as empty.
        string name = Plain(typedName).Trim();
        if (name.Length < 2) return SigningResult.Fail("Type your full name.");
        if (!agreed) return SigningResult.Fail("Tick the box to confirm that you have read the document and sign it.");
        // The account is read again at signing time, so a user who was deactivated or lost 2FA
        // since sign-in cannot sign.
        AppUser? user = await _users.FindByIdAsync(viewer.UserId.ToString());
        if (user is null || !user.IsActive || !user.TwoFactorEnabled) return SigningResult.Fail("Signing request not found.");
        // Lockout is checked before any code is verified, so a locked-out user gets no attempts.
        if (await _users.IsLockedOutAsync(user)) return SigningResult.Fail("Too many wrong codes. Wait 15 minutes, then try again.");

        // Spaces and dashes are dropped: "123 456" and "123-456" both become "123456".
        string otp = new string((code ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        // Anything other than exactly six ASCII digits fails without asking the token provider,
        // but still counts as a failed attempt.
        if (otp.Length != 6 || !otp.All(char.IsAsciiDigit) ||
            !await _users.VerifyTwoFactorTokenAsync(user, _users.Options.Tokens.AuthenticatorTokenProvider, otp))
        {
            // Increments Identity's failed-access count, which can lock the account; the message
            // below depends on whether it now is locked out.
            await _users.AccessFailedAsync(user);
            await _audit.WriteAsync("signing.code_failed", request.CustomerId, nameof(SigningRequest), request.Id.ToString(), ct: ct);
            return SigningResult.Fail(await _users.IsLockedOutAsync(user)
                ? "Too many wrong codes. Wait 15 minutes, then try again."
                : "That code is not valid. Enter the code your authenticator app shows now.");
        }

        DateTimeOffset now = _clock.GetUtcNow();
        // The stored fingerprint is a hash of the user id and the code, never the code itself.
        string fingerprint = Fingerprint(user.Id, otp);
        DateTimeOffset since = now - CodeReuseWindow;
        // A code this user has already signed with in the last five minutes is refused, even on a
        // different request, so one authenticator code cannot sign two requests.
        if (await _db.SigningSigners.AnyAsync(s => s.UserId == user.Id && s.CodeFingerprint == fingerprint && s.SignedAt > since, ct))
            return SigningResult.Fail("This code has already been used to sign. Wait for the next code in your authenticator app.");
        // The failure count is reset only after the code has passed both the token check and the
        // reuse check.
        await _users.ResetAccessFailedCountAsync(user);

        byte[] original = await _db.SigningDocuments.AsNoTracking().Where(d => d.RequestId == id).Select(d => d.Original).SingleAsync(ct);
        string document = PdfInspection.Sha256(original);
        // The stored PDF must still hash to the value recorded at creation and must match the hash
        // the page showed the signer. The comparison with the shown hash trims it and ignores
        // case.
        if (document != request.OriginalSha256 || !string.Equals(shownSha256?.Trim(), document, StringComparison.OrdinalIgnoreCase))
            return SigningResult.Fail("The document is not the one shown when you opened this page. Reload the page and check it again.");

        signer.Status = SignerStatus.Signed;
        signer.SignedAt = now;
        // The typed name is capped at 200 characters and the user agent at 500 before storing.
        signer.TypedName = name.Length <= 200 ? name : name[..200];
        signer.SignedEmail = user.Email;
        signer.Ip = ip;
        signer.UserAgent = userAgent is { Length: > 500 } ? userAgent[..500] : userAgent;
        // The hash recorded per signer lets the signing page state whether each person signed this
        // exact document.
        signer.DocumentSha256 = document;
        signer.CodeFingerprint = fingerprint;
        request.UpdatedAt = now;
        _audit.Add("signing.signed", request.CustomerId, nameof(SigningRequest), request.Id.ToString(),
            new { Email = user.Email, Name = signer.TypedName, Document = document, Authentication = "password + authenticator app code", signer.Ip, signer.UserAgent });
        await _db.SaveChangesAsync(ct);

        // FinishAsync reads the signers again as saved, and only seals once every signer is
        // Signed. The signature above is already saved whether or not finishing succeeds.
        _db.ChangeTracker.Clear();
        // Completed is true only when this signature was the last one and sealing succeeded, or
        // the request was already completed.
        bool completed = await FinishAsync(request.Id, ct);
        return new SigningResult(true, null, request.Id, completed);
    }

    /// <summary>Declining records who declined, when and why, and closes the request; the reason is
    /// passed on to the sender. Only a request that is still waiting for signatures can be declined.</summary>
    public async Task<SigningResult> DeclineAsync(Guid id, SigningViewer viewer, string? reason, CancellationToken ct = default)
    {
        SigningRequest? request = await _db.SigningRequests.Include(r => r.Signers).Include(r => r.Customer).SingleOrDefaultAsync(r => r.Id == id, ct);
        SigningSigner? signer = request?.Signers.SingleOrDefault(s => s.UserId == viewer.UserId);
        // The same access rules as SignAsync apply: the viewer must be a listed signer of their
        // own kind (staff or customer).
        if (request is null || signer is null || !MaySee(request, viewer) || signer.IsStaff != viewer.IsStaff)
            return SigningResult.Fail("Signing request not found.");
        if (request.Status != SigningRequestStatus.Open || signer.Status != SignerStatus.Pending)
            return SigningResult.Fail("This request is no longer open for signing.");
        string explanation = (reason ?? "").Trim();
        // A reason is required and is capped at 1000 characters below.
        if (explanation.Length == 0) return SigningResult.Fail("Say why you decline, so the sender knows what to change.");

        DateTimeOffset now = _clock.GetUtcNow();
        signer.Status = SignerStatus.Declined;
        signer.DeclinedAt = now;
        signer.DeclineReason = explanation.Length <= 1000 ? explanation : explanation[..1000];
        // One decline closes the whole request, so the other pending signers can no longer sign or
        // decline.
        request.Status = SigningRequestStatus.Declined;
        request.UpdatedAt = now;
        _audit.Add("signing.declined", request.CustomerId, nameof(SigningRequest), request.Id.ToString(), new { signer.Email, signer.DeclineReason });
        // Customer is included in the load above because the notifier needs it.
        await _notifier.QueueDeclinedAsync(request, request.Customer, signer, ct);
        await _db.SaveChangesAsync(ct);
        return new SigningResult(true, null, request.Id);
    }

    /// <summary>Staff withdraw a request that is still open: the people who were asked are told, and can no longer sign.</summary>
    public async Task<SigningResult> WithdrawAsync(Guid id, Guid staffUserId, string? reason, CancellationToken ct = default)
    {
        // No MaySee check here; staffUserId is used only to look up the name shown as withdrawer.
        SigningRequest? request = await _db.SigningRequests.Include(r => r.Signers).Include(r => r.Customer).SingleOrDefaultAsync(r => r.Id == id, ct);
        if (request is null) return SigningResult.Fail("Signing request not found.");
        // Declined, Completed, SealFailed and Withdrawn requests cannot be withdrawn.
        if (request.Status != SigningRequestStatus.Open) return SigningResult.Fail("Only a request that is still waiting for signatures can be withdrawn.");
        // SingleAsync throws if staffUserId matches no user.
        string staffName = await _db.Users.AsNoTracking().Where(u => u.Id == staffUserId).Select(u => u.DisplayName).SingleAsync(ct);

        // A blank reason is stored as null rather than an empty string.
        string? explanation = string.IsNullOrWhiteSpace(reason) ? null : reason!.Trim();
        DateTimeOffset now = _clock.GetUtcNow();
        // Signer rows stay Pending, but SignAsync and DeclineAsync both refuse any request that is
        // not Open.
        request.Status = SigningRequestStatus.Withdrawn;
        request.WithdrawnAt = now;
        request.WithdrawnByName = staffName;
        request.WithdrawReason = explanation is { Length: > 1000 } ? explanation[..1000] : explanation;
        request.UpdatedAt = now;

        _audit.Add("signing.withdrawn", request.CustomerId, nameof(SigningRequest), request.Id.ToString(), new { request.WithdrawReason });
        await _notifier.QueueWithdrawnAsync(request, request.Customer, ct);
        await _db.SaveChangesAsync(ct);
        return new SigningResult(true, null, request.Id);
    }

    /// <summary>
    /// Static, so at most one FinishAsync runs at a time across all instances in this process.
    /// </summary>
    private static readonly SemaphoreSlim FinishGate = new(1, 1);

    /// <summary>When everyone has signed: adds a signing page with who signed, seals the PDF, and marks
    /// the request complete - the single place this happens. A request whose seal failed can be
    /// finished again.</summary>
    public async Task<bool> FinishAsync(Guid id, CancellationToken ct = default)
    {
        // Example: two last signers sign at once. The second waits here, then reloads, finds
        // Completed and returns true without sealing or uploading again.
        await FinishGate.WaitAsync(ct);
        try
        {
            SigningRequest? request = await _db.SigningRequests.Include(r => r.Signers).Include(r => r.Customer)
                .SingleOrDefaultAsync(r => r.Id == id, ct);
            // Returns true only when the request is already Completed. It returns false when the
            // request is missing, Declined, Withdrawn, has no signers, or has anyone not yet
            // Signed. SealFailed requests may be retried.
            if (request is null || request.Status is not SigningRequestStatus.Open and not SigningRequestStatus.SealFailed || request.Signers.Count == 0 ||
                request.Signers.Any(s => s.Status != SignerStatus.Signed)) return request?.Status == SigningRequestStatus.Completed;
            // Tracked, so the signed bytes set below are saved with the request.
            SigningDocument document = await _db.SigningDocuments.SingleAsync(d => d.RequestId == id, ct);
            BrandingSettings brand = (await _branding.GetAsync(ct)).Settings;

            SealResult result;
            try
            {
                SealerIdentity identity = await _sealer.DescribeAsync(ct);
                // Signers appear in their Order. Each shows the typed name, the e-mail from
                // signing time, and whether their document hash equals the original's. SignAsync
                // sets SignedAt together with Signed, and every signer is Signed here.
                var statement = new SigningStatement(request.Id, request.Title, request.FileName, request.PageCount, request.OriginalSha256,
                    request.CreatedByName + " <" + request.CreatedByEmail + ">", request.CreatedAt,
                    brand.CompanyName is not null ? brand.CompanyName + " - " + brand.PortalName : brand.PortalName,
                    $"Certificaat / Certificate: {identity.Subject}; uitgegeven door / issued by: {identity.Issuer}; " +
                    $"vingerafdruk / thumbprint (SHA-1): {identity.Thumbprint}",
                    request.Signers.OrderBy(s => s.Order).Select(s => new StatementSigner(s.TypedName ?? s.Name, s.Name, s.SignedEmail ?? s.Email,
                        s.SignedAt!.Value, s.Ip, string.Equals(s.DocumentSha256, request.OriginalSha256, StringComparison.Ordinal))).ToList());

                // The signing page is appended to the original, and the sealer receives that
                // combined PDF.
                byte[] withStatement = SigningCertificatePage.Append(document.Original, statement);
                // Example: typed names "A. Jansen" and "B. de Vries" give "Signed by A. Jansen, B.
                // de Vries in " followed by the portal name.
                string names = string.Join(", ", request.Signers.OrderBy(s => s.Order).Select(s => s.TypedName ?? s.Name));
                result = await _sealer.SealAsync(withStatement, new SealRequest("Signed by " + names + " in " + brand.PortalName, brand.PortalName), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed seal marks the request instead of completing it, so it can be finished later.
                _logger.LogError(ex, "Making the signed PDF of signing request {RequestId} failed.", request.Id);
                // Cancellation is excluded from this catch and propagates with the request
                // unchanged. The finally block still releases the gate.
                request.Status = SigningRequestStatus.SealFailed;
                // Only a SealingUnavailableException message reaches the stored error; any other
                // exception gets generic text, with details in the log.
                request.SealError = ex is SealingUnavailableException ? ex.Message : "The signed PDF could not be made. The server log has the details.";
                request.UpdatedAt = _clock.GetUtcNow();
                _audit.Add("signing.seal_failed", request.CustomerId, nameof(SigningRequest), request.Id.ToString(),
                    new { Error = ex.GetType().Name });
                await _db.SaveChangesAsync(ct);
                return false;
            }

            DateTimeOffset now = _clock.GetUtcNow();
            // SignedSha256 is computed from these exact bytes, so downloads can be matched against
            // the audit entry.
            document.Signed = result.Pdf;
            request.Status = SigningRequestStatus.Completed;
            request.CompletedAt = now;
            request.UpdatedAt = now;
            request.SignedFileName = SignedName(request.FileName);
            request.SignedSha256 = PdfInspection.Sha256(result.Pdf);
            request.SignedSizeBytes = result.Pdf.Length;
            request.SealCertificateSubject = result.CertificateSubject;
            request.SealCertificateThumbprint = result.CertificateThumbprint;
            request.Timestamped = result.Timestamped;
            request.SealNote = result.Note;
            // Clears the error left by an earlier failed attempt.
            request.SealError = null;

            _audit.Add("signing.completed", request.CustomerId, nameof(SigningRequest), request.Id.ToString(),
                new { Original = request.OriginalSha256, Signed = request.SignedSha256, Certificate = result.CertificateThumbprint, result.Timestamped, result.Note });
            // The completion notice is given the sealed PDF, which goes to the people who signed.
            await _notifier.QueueCompletedAsync(request, request.Customer, result.Pdf, ct);
            await _db.SaveChangesAsync(ct);
        }
        finally { FinishGate.Release(); }

        // Runs after the gate is released. Its result does not change the true returned here, and
        // a failed upload is recorded on the request instead of thrown.
        await SaveToSharePointAsync(id, ct);
        return true;
    }

    /// <summary>
    /// Example: "Contract.pdf" becomes "Contract (ondertekend).pdf"; stems longer than 180
    /// characters are cut first.
    /// </summary>
    private static string SignedName(string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName);
        return PdfInspection.CleanFileName((stem.Length > 180 ? stem[..180] : stem) + " (ondertekend).pdf");
    }

    /// <summary>Copies the signed PDF to the SharePoint folder "Ondertekend" of the customer's folder.
    /// A missing Microsoft 365 connection never fails the request: what is recorded is the error, and
    /// this method can be run again once the folder is reachable.</summary>
    public async Task<bool> SaveToSharePointAsync(Guid id, CancellationToken ct = default)
    {
        // Tracked, so SharePointItemId or SharePointError is saved at the end.
        SigningRequest? request = await _db.SigningRequests.SingleOrDefaultAsync(r => r.Id == id, ct);
        if (request is null || request.Status != SigningRequestStatus.Completed) return false;
        // An item id means the file was already uploaded, so repeated calls do not upload it
        // again.
        if (request.SharePointItemId is not null) return true;
        // Completed requests have Signed bytes set by FinishAsync.
        byte[] content = await _db.SigningDocuments.AsNoTracking().Where(d => d.RequestId == id).Select(d => d.Signed).SingleAsync(ct);

        try
        {
            // A connection or folder failure lands in the catch blocks below, like a failed
            // upload.
            GraphConnection connection = await _connector.ConnectAsync(ct, true);
            (string, string) folder = await _files.SubfolderAsync(connection, request.CustomerId, SharePointFolderName, ct);
            // Storing the item id is what makes later calls return early.
            request.SharePointItemId = (await _files.UploadAsync(connection, folder, request.SignedFileName, content, ct)).Id;
            request.SharePointError = null;
            _audit.Add("signing.saved_to_sharepoint", request.CustomerId, nameof(SigningRequest), request.Id.ToString(),
                new { Folder = SharePointFolderName, request.SignedFileName });
        }
        catch (GraphNotReadyException ex)
        {
            _logger.LogWarning("Signed PDF {RequestId} not saved in SharePoint: {Message}", request.Id, ex.Message);
            request.SharePointError = "Microsoft 365 is not set up far enough to save files in SharePoint.";
        }
        catch (GraphException ex)
        {
            // Logs the HTTP status and Graph error code, but stores only a fixed message on the
            // request.
            _logger.LogWarning("SharePoint refused signed PDF {RequestId}: {Status} {Code}", request.Id, (int)ex.Status, ex.Code);
            request.SharePointError = "SharePoint did not accept the signed PDF.";
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidOperationException ||
                                   ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Also catches timeouts that surface as OperationCanceledException while the caller's
            // token is not cancelled. Cancellation by the caller is not caught.
            _logger.LogWarning("Saving signed PDF {RequestId} in SharePoint failed: {Message}", request.Id, ex.Message);
            request.SharePointError = "SharePoint could not be reached.";
        }
        // Saves either the item id with the error cleared, or the new error message.
        await _db.SaveChangesAsync(ct);
        // True only when the file is now in SharePoint.
        return request.SharePointItemId is not null;
    }
    #endregion

    /// <summary>How long a code that was used to sign cannot be used to sign again.</summary>
    private static readonly TimeSpan CodeReuseWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The "signing-code:" prefix and the user id mean the same six digits from two users give
    /// different fingerprints. The result is 64 lowercase hex characters.
    /// </summary>
    private static string Fingerprint(Guid userId, string code) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"signing-code:{userId:N}:{code}")));

    /// <summary>Drops control characters, so a typed name or title stays on one line.</summary>
    private static string Plain(string? value) => new((value ?? "").Where(c => !char.IsControl(c)).ToArray());
}
