/*
 * Pairs a schedule with customer and template names, a period, its send date and a skip flag.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

public record UpcomingSend(
    DocumentRequestSchedule Schedule,
    string CustomerName,
    string TemplateName,
    RequestPeriod Period,
    DateOnly SendOn,
    bool Skipped);
