/*
 * Kinds of connected party for self-service; Self is member zero.
 */
namespace CustomerPortal.Services.SelfService;

public enum ConnectedKind { Self, Partner, Child, Company }
