/*
 * Checks the pure rules behind staff sign-in and licence restriction, with no running portal. It
 * covers parsing and matching the admin network list, the local sign-in decision made from
 * StaffAccessSettings, and the restriction a StatusFileState gives a licence on a given day. That
 * restriction can come from a status file entry or from the offline clock kept while the licensor
 * fails.
 */
using System.Net;
using CustomerPortal.Services;
using CustomerPortal.Services.Licensing;

namespace CustomerPortal.Tests.Access;

// The rules the staff access gate and the licence restriction rest on.
public class AccessRuleTests
{
    /// <summary>
    /// The network limit is on exactly when the text is non-empty, and only the parsed list is
    /// passed on. Parse errors are dropped, so an empty string means no network limit.
    /// </summary>
    private static StaffAccessSettings Settings(bool microsoftOnly, Guid? breakGlass, string networks) =>
        new(microsoftOnly, breakGlass, networks.Length > 0, networks, AdminNetworkList.Parse(networks).List);

    [Fact]
    public void AdminNetworkListReportsTheLineThatIsNoNetwork()
    {
        var parsed = AdminNetworkList.Parse("203.0.113.0/24\nnot-an-address");
        Assert.Single(parsed.List);
        // Line numbers count from one: the second line fails while the first still yields its
        // network.
        Assert.Equal(2, Assert.Single(parsed.Errors).Line);
        Assert.True(AdminNetworkList.IsAllowed(parsed.List, IPAddress.Parse("203.0.113.9")));
        Assert.False(AdminNetworkList.IsAllowed(parsed.List, IPAddress.Parse("198.51.100.1")));
    }

    [Fact]
    public void LocalStaffSignInIsDecidedByNetworksFirstThenMicrosoftOnly()
    {
        var glass = Guid.NewGuid();
        var outside = IPAddress.Parse("198.51.100.1");
        Assert.Equal(StaffAccess.LocalDecision.NotFromThisNetwork,
            StaffAccess.DecideLocal(Settings(false, null, "203.0.113.0/24"), glass, outside));
        // With no networks listed, the break-glass id coming from loopback still signs in locally
        // although Microsoft-only is on.
        Assert.Equal(StaffAccess.LocalDecision.BreakGlass,
            StaffAccess.DecideLocal(Settings(true, glass, ""), glass, IPAddress.Loopback));
        // The break-glass account from elsewhere, and anyone else, must use Microsoft.
        Assert.Equal(StaffAccess.LocalDecision.MicrosoftOnly,
            StaffAccess.DecideLocal(Settings(true, glass, ""), glass, outside));
        Assert.Equal(StaffAccess.LocalDecision.MicrosoftOnly,
            StaffAccess.DecideLocal(Settings(true, glass, ""), Guid.NewGuid(), IPAddress.Loopback));
    }

    [Fact]
    public void StatusFileEntryWarnsTwoWeeksAheadRestrictsFromItsDayAndAnUnlockLiftsIt()
    {
        var licence = Guid.NewGuid();
        var from = new DateOnly(2026, 7, 17);
        var state = StatusFileState.Empty with { Entries = [new StatusEntry(licence, "Office", from, "unpaid")] };
        // Counted back from the entry's day: 15 days before gives None and 14 days before gives
        // Warning. The day itself is restricted.
        Assert.Equal(RestrictionLevel.None, state.For(licence, from.AddDays(-15)).Level);
        Assert.Equal(RestrictionLevel.Warning, state.For(licence, from.AddDays(-14)).Level);
        Assert.True(state.For(licence, from).IsRestricted);
        // A missing licence id matches no entry, so it gets no restriction.
        Assert.Equal(RestrictionLevel.None, state.For(null, from).Level);
        var unlocked = state with { Unlock = new UnlockGrant(licence, DateTimeOffset.UtcNow) };
        // An unlock grant for the same licence marks the restriction as admin-unlocked.
        Assert.True(unlocked.For(licence, from).AdminUnlocked);
    }

    [Fact]
    public void AFailingLicensorWarnsAfterTwoWeeksAndRestrictsAfterFour()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var state = StatusFileState.Empty with { OfflineClockStartUtc = start };
        var licence = Guid.NewGuid();
        // Counted from OfflineClockStartUtc, day 13 gives nothing and day 14 gives a warning.
        Assert.Null(state.Offline(licence, start.AddDays(13)));
        Assert.Equal(RestrictionLevel.Warning, state.Offline(licence, start.AddDays(14))!.Level);
        // The overload taking an instant as well as a day lets the offline clock count. At day 28
        // it restricts and names the licence check as the cause.
        var restriction = state.For(licence, DateOnly.FromDateTime(start.AddDays(28).Date), start.AddDays(28));
        Assert.True(restriction.IsRestricted);
        Assert.Equal(RestrictionCause.LicenseCheck, restriction.Cause);
        // Without a licence the offline window restricts nothing.
        Assert.Null(state.Offline(null, start.AddDays(40)));
    }
}
