using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Onboarding;

// What front-line gathers before starting an intake: who to invite. Data annotations drive the result
// view's validation, so a thin request can't become an account with a blank name or no advisor.
public sealed class OnboardingStartInput
{
    /// <summary>
    /// Required rejects a blank name, and the empty default fails it until the form is filled in.
    /// </summary>
    [Required, StringLength(200), Display(Name = "Name of the company or person")]
    public string Name { get; set; } = "";

    // The record's nature, chosen on the page rather than guessed from the name. A foundation is not a
    // person, and a foundation with a name that happens to read as one was costing someone a first
    // name and a personal number they didn't have. Never nullable: an intake starts with one or the
    // other, and the form asks.
    public string Kind { get; set; } = "business";

    /// <summary>
    /// Optional, since it is nullable and not required. EmailAddress applies only when a value is
    /// given.
    /// </summary>
    [EmailAddress, StringLength(320), Display(Name = "Email address")]
    public string? Email { get; set; }

    [StringLength(200), Display(Name = "Contact person")]
    public string? ContactName { get; set; }

    /// <summary>
    /// Nullable so an unpicked advisor arrives as null and Required fails, instead of an empty Guid
    /// getting through.
    /// </summary>
    [Required, Display(Name = "Advisor")]
    public Guid? AccountManagerId { get; set; }

    /// <summary>
    /// Has no annotation, so an unposted value binds to the enum's default member.
    /// </summary>
    public OnboardingRoute Route { get; set; }
}

public sealed record OnboardingInviteResult(string? Error, bool NewAccount = false, string? Link = null);
