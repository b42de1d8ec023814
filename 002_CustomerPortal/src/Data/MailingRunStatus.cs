using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>Where one execution of a mailing stands.</summary>
public enum MailingRunStatus
{
    /// <summary>
    /// Running is labelled "Sending". Zero means the run is still in progress.
    /// </summary>
    [Display(Name = "Sending")]  Running = 0,
    [Display(Name = "Finished")] Finished = 1,
    [Display(Name = "Refused")]  Refused = 2,
}
