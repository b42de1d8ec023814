/*
 * Kinds of holder: person, company or family. Person is the default value.
 */
namespace CustomerPortal.Services.Recognition;

public enum HolderKind { Person, Company, Family }
