/*
 * Immutable value holding schedule timing, due days, the email choice and an optional first period
 * key.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

public record ScheduleSettings(
    ScheduleFrequency Frequency,
    ScheduleSendRule SendRule,
    int SendDay,
    int MonthOffset,
    int DueDays,
    bool SendEmail,
    string? FirstPeriodKey = null);
