/*
 * Woz address kinds; Home is member zero and the default value.
 */
namespace CustomerPortal.Services.Woz;

public enum WozAddressKind { Home, Location, Company, Decision }
