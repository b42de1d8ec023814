using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Duurzame scheiding / divorce-or-dissolution-pending — the other door of the IB-tabel 2.4.5 escape
/// (together with permanent separation for existing partners, tabel onder 2.4.5). Two distinct
/// separation facts, selected per separation like the other proof items.
/// </summary>
public enum FiscalSeparation
{
    /// <summary>
    /// None is zero, so a separation left unset means not separated. Only LivingApart and
    /// DivorceRequested count as the separation facts described above.
    /// </summary>
    [Display(Name = "Not separated")]                          None = 0,
    [Display(Name = "Permanently separated (duurzaam gescheiden), registered at different addresses")]
                                                               LivingApart = 1,
    [Display(Name = "Divorce or legal separation requested, registered at different addresses")]
                                                               DivorceRequested = 2,
}
