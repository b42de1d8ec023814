/*
 * Update levels; UpToDate is member zero and the default value.
 */
namespace CustomerPortal.Services.Updates;

public enum UpdateLevel { UpToDate, UpdateAvailable, SecurityUpdate }
