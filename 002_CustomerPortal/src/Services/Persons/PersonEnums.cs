/*
 * Enums for person states, access-grant outcomes and match strengths; MatchStrength starts at 1,
 * so its default value 0 names no member.
 */
namespace CustomerPortal.Services.Persons;

public enum StakeholderState { NotInvited, Invited, SignedIn, IdReceived, Approved, }

public enum GrantOutcome { Invited, AccessAdded, AlreadyHasAccess, AlreadyInvited, Failed }

public enum MatchStrength { Name = 1, Email = 2 }
