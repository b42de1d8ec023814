/*
 * Knowledge-pack import states; New is member zero and the default value.
 */
namespace CustomerPortal.Services.Recognition.KnowledgePacks;

public enum ImportState { New, Differs, Same, Refused }
