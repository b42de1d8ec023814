/*
 * Turns a completed client due diligence review into PDF bytes. Almost every value comes from the
 * review's snapshot, with fields of the review itself used where the snapshot has none. BrandOf
 * converts the portal's branding into the PdfBrand that Build hands to PdfLayout, together with
 * header texts and a page-label callback. Build adds sections to that layout in a fixed sequence,
 * which is the order they appear in the document, then finishes the layout and saves the document
 * into memory. The regime (Wwft or AMLR) is worked out once and then chooses titles, extra fields
 * and the retention sentence.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Pdf;
using Microsoft.Extensions.Localization;
using PdfSharp.Pdf;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The WWFT dossier of a completed review as a PDF, built from the review's snapshot.
/// </summary>
/// <remarks>
/// It prints what was recorded when the review was completed: the logo,
/// colors and footer text are the firm's own branding. Of an identity
/// document's number only the last four characters are printed, never the
/// whole of it.
/// </remarks>
public static class WwftDossierPdf
{
    /// <summary>A past review of the same in-dienst relationship, for its history.</summary>
    public sealed record PastReview(
        Guid Id,
        DateTimeOffset CompletedAt,
        string? CompletedByName,
        WwftRiskLevel Risk,
        DateOnly? NextReviewDate);

    /// <summary>The firm's pdf options, from the portal's branding.</summary>
    public static PdfBrand BrandOf(Brand brand)
    {
        // Footer lines are collected in a fixed order: address lines, then one contact line, then
        // the website, then the footer note lines. A setting that is null or only whitespace adds
        // nothing.
        var settings = brand.Settings;
        var footer = new List<string>();
        if (!string.IsNullOrWhiteSpace(settings.Address))
        {
            // A multi-line address becomes one footer line per line of text, with each line
            // trimmed and empty lines dropped.
            footer.AddRange(settings.Address.Split(
                '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        // Phone and email share one line joined by a spaced bar, and blank values are skipped.
        // With only a phone set, the line is just the phone number, with no separator.
        var contact = string.Join("  |  ", new[] { settings.Phone, settings.Email }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        // When both phone and email are blank, the join returns an empty string and no contact
        // line is added.
        if (contact.Length > 0)
        {
            footer.Add(contact);
        }

        if (!string.IsNullOrWhiteSpace(settings.Website))
        {
            footer.Add(settings.Website.Replace("https://", "", StringComparison.OrdinalIgnoreCase).TrimEnd('/'));
        }

        if (!string.IsNullOrWhiteSpace(settings.FooterNote))
        {
            footer.AddRange(settings.FooterNote.Split(
                '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        // The fourth argument is true only when the brand font is Georgia. The logo bytes are null
        // when the brand has no logo.
        return new PdfBrand(
            brand.DisplayName,
            footer,
            brand.Palette.Primary,
            settings.Font == BrandFont.Georgia,
            brand.Logo?.Content);
    }

    /// <summary>The traffic-light color of a risk level, as the review screen shows it.</summary>
    public static string RiskColor(string? risk) => risk switch
    {
        "Low" => "#198754",
        "High" => "#c62828",
        _ => "#f0ad00"
    };

    /// <summary>
    /// Renders the whole dossier into a new PdfDocument and returns the saved bytes. Every caption
    /// goes through L, so the output language follows the localizer. history adds a review-history
    /// table when it has entries. currentStructure is used for the organogram only when the
    /// snapshot recorded none.
    /// </summary>
    public static byte[] Build(
        WwftReview review,
        WwftSnapshot s,
        PdfBrand brand,
        DateTimeOffset printedAt,
        IStringLocalizer L,
        IReadOnlyList<PastReview>? history = null,
        WwftSnapshot.SnapshotStructure? currentStructure = null)
    {
        // Dates and numbers are formatted with the localizer's culture, so month names and decimal
        // separators match the translated text.
        var culture = LocalizerCulture.FormatCulture(L);
        // When the snapshot has no company, an empty one is used, so every company field below
        // prints as "-" rather than failing on null.
        var co = s.Company ?? new WwftSnapshot.SnapshotCompany();
        var name = co.DisplayName ?? review.CustomerName;
        // With no risk in the snapshot, the review's current risk enum name is used. This is also
        // the string that Text and RiskColor match against.
        var risk = s.Risk ?? review.RiskLevel.ToString();
        var regime = ComplianceRegimes.Parse(s.Regime ?? review.Regime);
        var amlr = regime == ComplianceRegime.Amlr;
        var title = amlr ? L["Client due diligence (AMLR)"] : L["WWFT client due diligence"];

        // The date pattern itself is a localized string, so a translation can change the date
        // layout as well as the month names. A missing date prints "-".
        string? Date(DateOnly? d) => d.HasValue ? d.Value.ToString(L["d MMMM yyyy"], culture) : "-";
        // Inside Build this local function hides System.DateTime, so every DateTime(...) call
        // below formats a timestamp. The value is always converted to UTC and labelled that way,
        // whatever offset it carried.
        string? DateTime(DateTimeOffset? at) => at.HasValue
            ? at.Value.UtcDateTime.ToString(L["d MMMM yyyy"], culture) + " " +
              at.Value.UtcDateTime.ToString("HH:mm", culture) + " UTC"
            : "-";
        string Yn(bool value) => value ? L["Yes"] : L["No"];
        // Keeps up to two decimals in the culture's notation, for example 25.5 gives "25.5 %" and
        // 33.333 gives "33.33 %". Null gives "-".
        string Percent(decimal? p) => p.HasValue ? p.Value.ToString("0.##", culture) + " %" : "-";
        // Prints the localized name only for a defined member of T. A numeric string such as "7"
        // parses but fails IsDefined, and an unknown name fails TryParse. Both fall back to Dash,
        // so the stored text is printed as it is.
        string Text<T>(string? value) where T : struct, Enum =>
            Enum.TryParse<T>(value, out var parsed) && Enum.IsDefined(parsed)
                ? L[WwftText.Name(parsed)]
                : Dash(value);
        // A reason is either a key alone or "key: detail". Only the part before the first ": " is
        // translated. For "Cash business: 40%" the result is L["Cash business"] + ": 40%". A
        // separator at position 0 or no separator translates the whole string.
        string Reason(string reason)
        {
            var colon = reason.IndexOf(": ", StringComparison.Ordinal);
            if (colon <= 0)
            {
                return L[reason];
            }

            return L[reason.Substring(0, colon)] + ": " + reason.Substring(colon + 2);
        }

        var document = new PdfDocument();
        // The document metadata gets the regime-specific title, the firm as author and the section
        // title as subject.
        document.Info.Title = (amlr ? L["Client due diligence dossier of {0}", name] : L["WWFT dossier of {0}", name]);
        document.Info.Author = brand.FirmName;
        document.Info.Subject = title;

        // In the firm's name and colors.
        var layout = new PdfLayout(
            document,
            brand,
            name,
            L["Confidential"],
            L["Generated on {0}", DateTime(printedAt)],
            (page, total) => L["Page {0} of {1}", page, total]);

        // The cover date is the UTC calendar date of completion.
        layout.Cover(title, name,
        [
            (L["KvK number"], Dash(review.KvkNumber ?? co.KvkNumber)),
            (L["Date"], Date(DateOnly.FromDateTime(review.CompletedAt.UtcDateTime))),
            (L["File status"], L["Completed; next review {0}", Date(review.NextReviewDate)]),
            (L["Regulation"], ComplianceRegimes.ShortName(regime))
        ]);

        // The risk item takes its color from RiskColor, so an unparsed or missing risk shows
        // amber.
        layout.Summary(L["Summary"],
        [
            new PdfSummaryItem(L["Risk level"], Text<WwftRiskLevel>(risk), RiskColor(risk)),
            new PdfSummaryItem(L["Verification method"], Text<WwftVerificationMethod>(s.Client?.Method)),
            new PdfSummaryItem(L["Verified on"], Date(s.Client?.ClientVerifiedOn)),
            new PdfSummaryItem(L["Reviewer"], Dash(review.CompletedByName))
        ]);

        layout.Paragraph(amlr
            ? L["Client due diligence under the AMLR, as recorded when the review was completed."]
            : L["Client due diligence under the Wwft, as recorded when the review was completed."],
            9, muted: true);
        layout.Paragraph(L["Legal basis: {0}.", L[ComplianceRegimes.LegalBasis(regime)]], 8, muted: true);

        layout.Heading(L["Client details"]);
        var details = new List<(string, string?)>
        {
            (L["Name"], name)
        };
        // The legal name is listed only when it adds something, meaning it is recorded and differs
        // from the name already shown.
        if (!string.IsNullOrWhiteSpace(co.LegalName) && co.LegalName != name)
        {
            details.Add((L["Legal name"], co.LegalName));
        }

        details.Add((L["Legal form"], Text<LegalForm>(co.LegalForm)));
        details.Add((L["KvK number"], Dash(review.KvkNumber ?? co.KvkNumber)));
        details.Add((L["Country"], Dash(co.Country)));
        // Under the Wwft the whole block depends only on RegisteredOffice. Once it is recorded,
        // the other four rows appear too, even if they are empty and print "-".
        if (amlr || co.RegisteredOffice != null)
        {
            // Always under the AMLR; otherwise only where they were recorded.
            details.Add((L["Registered office"], Dash(co.RegisteredOffice)));
            details.Add((L["Principal place of business (if different)"], Dash(co.PrincipalPlaceOfBusiness)));
            details.Add((L["Tax number (RSIN)"], Dash(co.Rsin)));
            details.Add((L["Legal Entity Identifier (LEI)"], Dash(co.Lei)));
            // Three cases: no answer prints "-", false prints "No", and true prints "Yes",
            // followed by ": " and the trimmed note when a note exists.
            details.Add((L["Nominee shareholders or directors"], co.Nominees is { } nominee
                ? Yn(nominee) + (nominee && !string.IsNullOrWhiteSpace(co.NomineeNote)
                    ? ": " + co.NomineeNote!.Trim()
                    : "")
                : "-"));
        }

        details.Add((L["Completed by"],
            $"{Dash(review.CompletedByName)}, {DateTime(review.CompletedAt)}"));
        details.Add((L["Next review"], Date(review.NextReviewDate)));
        layout.KeyValues(details);

        layout.Heading(L["Client and representative"]);
        var who = new List<(string, string?)>
        {
            (L["Verification method"], Text<WwftVerificationMethod>(s.Client?.Method)),
            (L["Verified on"], Date(s.Client?.ClientVerifiedOn))
        };
        // The client-verification note is added only when it has text.
        if (!string.IsNullOrWhiteSpace(s.Client?.ClientVerificationNote))
        {
            who.Add((L["Note"], s.Client!.ClientVerificationNote!.Trim()));
        }

        // The representative rows appear only when a representative name is recorded. The
        // snapshot's Representative is assumed non-null from here on.
        if (!string.IsNullOrWhiteSpace(s.Representative?.Name))
        {
            who.Add((L["Representative's name"], s.Representative!.Name!.Trim()));
            who.Add((L["Representative identified and identity verified"], Yn(s.Representative.Verified)));
            who.Add((L["Authority to represent checked (trade register or power of attorney)"],
                Yn(s.Representative.AuthorityChecked)));
            // The line saying who checked the auto-filled data needs both the auto-fill flag and a
            // confirmation time.
            if (s.Representative.AutoFilled && s.Representative.ConfirmedAt.HasValue)
            {
                who.Add((L["Filled in from Persons; checked by"],
                    (s.Representative.ConfirmedBy ?? "-") + ", " +
                    DateTime(s.Representative.ConfirmedAt.Value)));
            }
        }

        layout.KeyValues(who);

        layout.Heading(amlr ? L["Structure and beneficial owners"] : L["Structure and UBOs (ultimate beneficial owners)"]);
        if (s.Ubos.Count == 0)
        {
            layout.Paragraph(L["None recorded."], 9.5);
        }
        else
        {
            // Column widths are fractions of the table width, and each set in this method sums to
            // 1. A share-unknown owner is marked both in the name column and in the interest
            // column. The reason text gets an extra instruction to assess, and only when a reason
            // exists.
            layout.Table(
                [L["Name"], L["Interest"], L["Ground"], L["Reason"]],
                new[] { 0.30, 0.12, 0.22, 0.36 },
                s.Ubos.Select(u => new[]
                {
                    Dash(u.Name) +
                    (u.IsPseudo ? " (" + L[ComplianceRegimes.FallbackLabel(regime)] + ")" : "") +
                    (u.ShareUnknown ? " (" + L["Share unknown"] + ")" : ""),
                    u.ShareUnknown ? L["Share unknown"].Value : Percent(u.Percent),
                    Enum.TryParse<UboBasis>(u.Basis, out var basis) ? L[EnumNames.Name(basis)].Value : "-",
                    u.Reason == null
                        ? "-"
                        : L[u.Reason].Value +
                          (u.ShareUnknown ? " — " + L["Share still to be established — assess"].Value : "")
                }),
                false);
        }

        var structure = new List<(string, string?)>
        {
            (L["The UBOs above are correct and complete"], Yn(s.UbosConfirmed)),
            (L["UBO register extract checked on"], Date(s.UboRegister?.CheckedOn))
        };
        // A snapshot without UBO register data counts as no discrepancy.
        if (s.UboRegister?.Discrepancy ?? false)
        {
            structure.Add((L["The UBO register differs from what we know"], Dash(s.UboRegister!.Note)));
            // Always under the AMLR; otherwise only when a report is recorded.
            if (amlr || s.UboRegister.ReportedOn != null)
            {
                structure.Add((L["Reported to the KvK on"], Date(s.UboRegister.ReportedOn)));
            }
        }

        layout.KeyValues(structure);

        layout.Heading(L["Persons identified"]);
        if (s.People.Count == 0)
        {
            layout.Paragraph(L["No people linked to this company yet"], 9.5);
        }
        else
        {
            // Roles are translated one by one. A person with no roles shows "-" instead of an
            // empty cell. The verification method and its date share one cell on two lines.
            layout.Table(
                [L["Name"], L["Date of birth"], L["Roles"], L["Share"], L["Identity verified with"]],
                new[] { 0.24, 0.16, 0.24, 0.10, 0.26 },
                s.People.Select(p =>
                {
                    var roles = string.Join(", ", p.Roles.Select(r => Text<CompanyRole>(r)));
                    return new[]
                    {
                        Dash(p.Name) + (p.Ubo ? " (" + (string)L["UBO"] + ")" : ""),
                        Date(p.DateOfBirth),
                        roles.Length == 0 ? "-" : roles,
                        Percent(p.Share),
                        Text<WwftVerificationMethod>(p.Identity) + "\n" + Date(p.IdentityVerifiedOn)
                    };
                }),
                false);

            // The place of birth, nationalities and residential address of
            // each person. Only where one is recorded.
            if (s.People.Any(p => p.PlaceOfBirth != null || p.Nationalities != null || p.Address != null))
            {
                // The extra table lists every person once any single person has one of these
                // fields. People without them get "-" in each column.
                layout.Paragraph(L["Identification data"], 9, false, bold: true);
                layout.Table(
                    [L["Name"], L["Place of birth"], L["Nationalities"], L["Residential address"]],
                    new[] { 0.24, 0.20, 0.18, 0.38 },
                    s.People.Select(p => new[]
                    {
                        Dash(p.Name),
                        Dash(p.PlaceOfBirth),
                        Dash(p.Nationalities),
                        Dash(p.Address)
                    }),
                    false);
            }

            // The verified identity document of each person, with the number no
            // further than its last four characters. Only where one is recorded.
            var idDocuments = s.People
                .SelectMany(p => p.IdDocuments.Select(d => (Person: p.Name, Document: d)))
                .ToList();
            // Documents are flattened across all persons with the owner's name attached, so one
            // person may take several rows. The number cell prints "..." plus the stored tail only
            // when that tail is exactly four characters long, and "-" otherwise.
            if (idDocuments.Count > 0)
            {
                layout.Paragraph(L["Identity documents (only the last 4 characters of the number are shown)"], 9, false, bold: true);
                layout.Table(
                    [L["Name"], L["Kind of document"], L["Issuing country"], L["Valid until"], L["Number ends in"]],
                    new[] { 0.28, 0.22, 0.16, 0.18, 0.16 },
                    idDocuments.Select(x => new[]
                    {
                        Dash(x.Person),
                        L[WwftIdDocumentText.Kind(x.Document.Kind)].Value,
                        Dash(x.Document.Country),
                        Date(x.Document.Expiry),
                        x.Document.Last4 is { Length: 4 } tail ? "..." + tail : "-"
                    }),
                    false);
            }
        }

        layout.Heading(L["Identity checks by the customer"]);
        if (s.Verifications.Count == 0)
        {
            layout.Paragraph(L["None."], 9.5);
        }
        else
        {
            // A transaction id is shown under the provider only when there is one. Simulated
            // checks carry a warning line above the match result.
            layout.Table(
                [L["Name"], L["Provider"], L["Date"], L["Result"]],
                new[] { 0.27, 0.27, 0.20, 0.26 },
                s.Verifications.Select(v => new[]
                {
                    Dash(v.VerifiedName) + (v.DateOfBirth == null ? "" : "\n" + Date(v.DateOfBirth)),
                    Dash(v.Provider) + (v.TransactionId == null ? "" : "\n" + (string)L["transaction {0}", v.TransactionId]),
                    DateTime(v.VerifiedAt),
                    (v.Simulated ? L["SIMULATED - not valid for WWFT"].Value + "\n" : "") +
                    (v.NameMatched ? L["matches a person of this company"].Value : L["does not match a person of this company"].Value)
                }),
                false);
        }

        layout.Heading(L["Sanctions and PEP checks"]);
        // Only an explicit false prints that the list was not downloaded, so a null flag counts as
        // loaded. Named lists are listed by their translated names. Otherwise the EU consolidated
        // list sentence is printed.
        layout.Paragraph(s.SanctionsListLoaded != false
            ? (s.SanctionsLists is { Count: > 0 } screened
                ? L["Compared with: {0}.", string.Join(", ", screened.Select(c => (string)L[SanctionsLists.Name(c)]))]
                : L["Compared with the EU consolidated financial sanctions list."])
            : L["The sanctions list had not been downloaded."], 9, muted: true);
        if (s.Sanctions.Count == 0)
        {
            layout.Paragraph(L["No possible matches."], 9.5);
        }
        else
        {
            // The reviewer cell is "-" only when both the reviewer name and the review time are
            // missing. Otherwise it shows both on two lines, each falling back to "-".
            layout.Table(
                [L["Name"], L["Sanctions list"], L["Result"], L["Reviewed by"], L["Note"]],
                new[] { 0.20, 0.20, 0.20, 0.20, 0.20 },
                s.Sanctions.Select(h => new[]
                {
                    Dash(h.SubjectName),
                    Dash(h.ListName) + "\n" + (string)L[SanctionsLists.Name(h.ListSource)],
                    L["Result: {0} (score {1})", Text<WwftHitStatus>(h.Status), h.Score].Value,
                    (h.ReviewedByName == null && h.ReviewedAt == null ? "-" : Dash(h.ReviewedByName) + "\n" + DateTime(h.ReviewedAt)),
                    Dash(h.ReviewNote)
                }),
                false);
        }

        // The PEP table has no heading of its own and follows the sanctions results. It is left
        // out when no persons are recorded.
        if (s.People.Count > 0)
        {
            layout.Table(
                [L["Name"], L["PEP status"], L["Checked on"], L["Note"]],
                new[] { 0.28, 0.22, 0.20, 0.30 },
                s.People.Select(p => new[]
                {
                    Dash(p.Name),
                    Text<WwftPepStatus>(p.Pep),
                    Date(p.PepCheckedOn),
                    Dash(p.PepNote)
                }),
                false);
        }

        layout.Heading(L["High-risk countries"]);
        layout.KeyValues(
        [
            (L["High-risk third countries checked on"], Date(s.HighRiskCountriesCheckedOn)),
            (L["High-risk countries involved"],
                s.HighRiskCountries.Count == 0 ? L["None"] : string.Join(", ", s.HighRiskCountries))
        ]);

        layout.Heading(L["Purpose and nature of the relationship"]);
        var purpose = new List<(string, string?)>
        {
            (L["Purpose and nature of the relationship"], Dash(s.Purpose)),
            (L["Source of funds and wealth"], Dash(s.SourceOfFunds))
        };
        // The senior-management row appears only when an approval was recorded.
        if (s.SeniorApproval is { } approval)
        {
            purpose.Add((L["Approved by senior management"], $"{Dash(approval.By)}, {Date(approval.On)}"));
        }
        layout.KeyValues(purpose);

        layout.Heading(L["Risk assessment"]);
        var assessment = new List<(string, string?)>
        {
            (L["Risk level"], Text<WwftRiskLevel>(risk)),
            (L["Suggested risk"], Text<WwftRiskLevel>(s.Suggested)),
            (L["Reasons"], s.RiskReasons.Count == 0 ? "-" : string.Join("\n", s.RiskReasons.Select(r => "- " + Reason(r))))
        };
        // The staff choice and its reason appear only when the suggested risk was overridden.
        if (s.Override != null)
        {
            assessment.Add((L["Chosen by staff"], Text<WwftRiskLevel>(s.Override)));
            assessment.Add((L["Reason"], Dash(s.RiskOverrideReason)));
        }

        layout.KeyValues(assessment);

        layout.Heading(L["Customer's answers"]);
        // A missing questionnaire gets a single sentence instead of a table.
        if (s.Questionnaire is not { } q)
        {
            layout.Paragraph(L["The customer was not asked."], 9.5);
        }
        else
        {
            var answers = new List<(string, string?)>
            {
                (L["Status"], Text<WwftQuestionnaireStatus>(q.Status))
            };
            // The answer rows need a submission time. An accepted-but-unsubmitted questionnaire
            // would show only status and acceptance.
            if (q.SubmittedAt != null)
            {
                answers.Add((L["Answered by"], $"{Dash(q.SubmittedByName)}, {DateTime(q.SubmittedAt)}"));
                answers.Add((L["Purpose of the relationship"], Dash(q.Purpose)));
                // Three cases: true prints "Correct", false prints "Changes" with the described
                // changes, and null prints "-".
                answers.Add((L["UBOs"], q.UbosCorrect == true
                    ? L["Correct"]
                    : q.UbosCorrect == false ? L["Changes"] + ": " + Dash(q.UboChanges) : "-"));
                if (!string.IsNullOrWhiteSpace(q.SourceOfFunds))
                {
                    answers.Add((L["Source of funds and wealth"], q.SourceOfFunds.Trim()));
                }

                // One line per declared person, with the PEP answer as yes, no or not answered,
                // plus the trimmed detail when one is given.
                answers.Add((L["PEP self-declaration"], q.Peps.Count == 0
                    ? "-"
                    : string.Join("\n", q.Peps.Select(p =>
                        Dash(p.Name) + ": " +
                        (p.Pep == true ? L["PEP"] : p.Pep == false ? L["Not a PEP"] : L["Not answered"]) +
                        (string.IsNullOrWhiteSpace(p.Detail) ? "" : " - " + p.Detail!.Trim())))));
            }

            if (q.AcceptedAt != null)
            {
                answers.Add((L["Accepted by"], $"{Dash(q.AcceptedByName)}, {DateTime(q.AcceptedAt)}"));
            }

            layout.KeyValues(answers);
        }

        if (!string.IsNullOrWhiteSpace(s.Notes))
        {
            layout.Heading(L["Notes"]);
            layout.Paragraph(s.Notes.Trim(), 9.5);
        }

        // The history table is added only for a non-empty list. The row with this review's Id is
        // marked as this review.
        if (history is { Count: > 0 })
        {
            layout.Heading(L["Review history"]);
            layout.Table(
                [L["Completed on"], L["Completed by"], L["Risk level"], L["Next review"]],
                new[] { 0.28, 0.32, 0.18, 0.22 },
                history.Select(h => new[]
                {
                    Date(DateOnly.FromDateTime(h.CompletedAt.UtcDateTime)) +
                    (h.Id == review.Id ? " (" + (string)L["this review"] + ")" : ""),
                    Dash(h.CompletedByName),
                    Text<WwftRiskLevel>(h.Risk.ToString()),
                    Date(h.NextReviewDate)
                }),
                false);
        }

        layout.Space(6);
        // The retention sentence depends on the regime and includes the review Id, so the printout
        // can be traced back to the record.
        layout.Paragraph(amlr
            ? L["This dossier is printed from the review recorded in the portal ({0}). Keep it five years after the business relationship ends, then delete it (AMLR art. 77).", review.Id]
            : L["This dossier is printed from the review recorded in the portal ({0}). Keep it at least five years after the business relationship ends (Wwft art. 33).", review.Id],
            7.5, muted: true);
        layout.Paragraph(L["Made by {0} on {1}.", brand.FirmName, DateTime(printedAt)], 7.5, muted: true);

        // The organogram: the structure as recorded with the review, or else
        // as it stands in the portal now. Only when it has something to draw.
        var organogram = s.Structure ?? currentStructure;
        // HasDrawing decides whether anything is drawn. When the structure is empty the organogram
        // is skipped, even if one was recorded.
        if (organogram != null && WwftOrganogramPdf.HasDrawing(organogram))
        {
            WwftOrganogramPdf.Draw(
                layout,
                organogram,
                name,
                s.Structure == null
                    ? L["Structure as it is in the portal now (not recorded when the review was completed), {0}.", Date(DateOnly.FromDateTime(printedAt.UtcDateTime))]
                    : L["As recorded when the review was completed, {0}.", Date(DateOnly.FromDateTime(review.CompletedAt.UtcDateTime))],
                L);
        }

        // Finish is the final layout call and comes after the organogram, so nothing is added to
        // the layout after it.
        layout.Finish();

        using var stream = new MemoryStream();
        // The document is saved into memory and its bytes are returned. No file is written.
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>
    /// Shared with other code in this assembly. Null or whitespace becomes "-", and any other text
    /// is trimmed.
    /// </summary>
    internal static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
}
