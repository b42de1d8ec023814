/*
 * Four kinds of interest a person can hold: Ownership, Voting, Control and Pseudo.
 */
namespace CustomerPortal.Services.Companies;

public enum UboInterest
{
    Ownership,
    Voting,
    Control,
    Pseudo,
}
