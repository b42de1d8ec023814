/*
 * Describes which clients a recurring document request targets, and turns request settings into
 * display text. RequestClientTypes holds a selection of legal forms plus three tag flags. It is
 * stored as JSON through ToJson and read back through Parse, and Matches tests one client against
 * it. RequestTemplateText maps period kinds, frequencies and statuses to fixed English names, and
 * builds localized summaries for the requests list.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.DocumentRequests;

public record RequestTemplateItem(string Section, string Title, string Description, string Key, bool Optional = false);

/// <summary>
/// Which clients a recurring request goes to, based on their legal form plus three flags clients are tagged with.
/// An empty selection means every client.
/// </summary>
public class RequestClientTypes
{
    public List<LegalForm> LegalForms { get; set; } = new();
    public bool Employer { get; set; }
    public bool Landlord { get; set; }
    public bool Zzp { get; set; }

    public bool IsEmpty => LegalForms.Count == 0 && !Employer && !Landlord && !Zzp;

    /// <summary>
    /// A client matches when the selection is empty, or when any one criterion hits: its legal form
    /// is listed, or a flag that is set here is also set on the client. The criteria combine with
    /// OR. Selecting Employer and one legal form therefore matches a client of that form that
    /// employs no one, and also an employer of any other form.
    /// </summary>
    public bool Matches(LegalForm form, bool employer, bool landlord, bool zzp) =>
        IsEmpty || LegalForms.Contains(form)
        || (Employer && employer) || (Landlord && landlord) || (Zzp && zzp);

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);

    /// <summary>
    /// A null, blank or malformed value gives an empty selection, and so does a JSON null. Matches
    /// treats an empty selection as every client, so a damaged column widens a request to all
    /// clients instead of failing.
    /// </summary>
    public static RequestClientTypes Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new RequestClientTypes();
        try { return System.Text.Json.JsonSerializer.Deserialize<RequestClientTypes>(json) ?? new RequestClientTypes(); }
        catch (System.Text.Json.JsonException) { return new RequestClientTypes(); }
    }
}

public static class RequestTemplateText
{
    public static string PeriodName(RequestPeriodKind kind) => kind switch
    {
        RequestPeriodKind.Month => "Per month",
        RequestPeriodKind.Quarter => "Per quarter",
        RequestPeriodKind.Year => "Per year",
        _ => "No period",
    };

    /// <summary>
    /// Unlisted values fall to the default arm, so any frequency other than Monthly or Quarterly
    /// shows as Yearly.
    /// </summary>
    public static string FrequencyName(ScheduleFrequency frequency) => frequency switch
    {
        ScheduleFrequency.Monthly => "Monthly",
        ScheduleFrequency.Quarterly => "Quarterly",
        _ => "Yearly",
    };

    /// <summary>
    /// Likewise, any status other than Paused or Stopped shows as Active.
    /// </summary>
    public static string StatusName(ScheduleStatus status) => status switch
    {
        ScheduleStatus.Paused => "Paused",
        ScheduleStatus.Stopped => "Stopped",
        _ => "Active",
    };

    /// <summary>"For every client" or "For ..." plus the chosen legal forms and tags - for the requests list.</summary>
    public static string ClientTypes(RequestClientTypes types, IStringLocalizer L)
    {
        if (types.IsEmpty) return L["For every client"].Value;
        // Legal forms come first, in their stored order, then the tags in fixed order, for example
        // "For: <form>, Employer, ZZP".
        var parts = types.LegalForms.Select(f => L[LegalForms.Name(f)].Value).ToList();
        if (types.Employer) parts.Add(L["Employer"].Value);
        if (types.Landlord) parts.Add(L["Landlord"].Value);
        if (types.Zzp) parts.Add(L["ZZP"].Value);
        return L["For: {0}", string.Join(", ", parts)].Value;
    }

    /// <summary>When a request goes out, in portal terms - for the requests list.</summary>
    public static string SendRule(DocumentRequestSchedule s, IStringLocalizer L) => s.SendRule == ScheduleSendRule.WorkingDay
        ? (s.SendMonthOffset == 0 ? L["Working day {0} of the month after the period", s.SendDay] : L["Working day {0}, {1} month(s) later", s.SendDay, s.SendMonthOffset])
        : (s.SendMonthOffset == 0 ? L["Day {0} of the month after the period", s.SendDay] : L["Day {0}, {1} month(s) later", s.SendDay, s.SendMonthOffset]);
}
