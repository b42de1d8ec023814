/*
 * Internal set of value format kinds; General is member zero and the default value.
 */
namespace CustomerPortal.Services.Recognition;

internal enum FormatKind { General, Fixed, Percent, Date, Time }
