using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>The six ways a new company can be brought in — the old portal's intake routes (Fase 8).</summary>
public enum OnboardingRoute
{
    /// <summary>
    /// There are six routes, numbered 0–5. SelfService is zero, so a route left unset reads as the
    /// customer filling it in.
    /// </summary>
    [Display(Name = "Customer fills it in")] SelfService = 0,
    [Display(Name = "KvK number")]          Kvk = 1,
    [Display(Name = "ZIP intake")]          Zip = 2,
    [Display(Name = "Separate files")]      Files = 3,
    [Display(Name = "Existing company")]    Existing = 4,
    [Display(Name = "New company wizard")]  Wizard = 5,
}
