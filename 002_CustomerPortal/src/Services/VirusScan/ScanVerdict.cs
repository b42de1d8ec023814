/*
 * Scan verdicts; Clean is member zero, so a default ScanVerdict holds Clean.
 */
namespace CustomerPortal.Services.VirusScan;

public enum ScanVerdict { Clean, Infected, NotScanned }
