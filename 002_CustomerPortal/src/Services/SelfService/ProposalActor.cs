/*
 * Carries a user id and name, plus an optional linked person id.
 */
using System;

namespace CustomerPortal.Services.SelfService;

public sealed record ProposalActor(Guid UserId, string Name, Guid? PersonId);
