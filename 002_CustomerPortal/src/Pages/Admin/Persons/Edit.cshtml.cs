/*
 * Creates, edits and deletes a natural person from the admin area, and can attach a newly created
 * person to a company with a role or to a family. GET copies the stored person into Input. POST
 * validates, then either updates the existing person when Id is set, or creates one and decides
 * where to redirect from CustomerId, Role and FamilyId. LoadAsync fills the display-only
 * properties and must run before any returned Page(), because none of them is posted back. Id,
 * CustomerId, Role and FamilyId bind on GET and POST alike, so the context from the query string
 * survives the form post.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Persons;

[AutoInvite]
[PersonScope(new string[] { })]
[CompanyScope(new[] { "CustomerId" })]
public class EditModel(AppDbContext db, PersonService persons, FamilyService families, TimeProvider clock,
    IStringLocalizer<SharedResource> L, ChildNationality childNationality, StaffScopes scopes) : PageModel
{
    // When set, the page edits this person and the delete handler targets it. When absent, POST
    // creates a new person.
    [BindProperty(SupportsGet = true)] public Guid? Id { get; set; }
    // Company context for a new person. With Role, a role is added after creation. Without Role,
    // the flow continues to the invite page.
    [BindProperty(SupportsGet = true)] public Guid? CustomerId { get; set; }
    [BindProperty(SupportsGet = true)] public CompanyRole? Role { get; set; }
    // Raw share text, bound only from the form. TryParseShare turns it into the value passed with
    // the role.
    [BindProperty] public string? Share { get; set; }
    [BindProperty] public bool IsUbo { get; set; }
    [BindProperty(SupportsGet = true)] public Guid? FamilyId { get; set; }
    // Edited fields. On a create GET they keep their defaults, so Country starts as "NL".
    [BindProperty] public InputModel Input { get; set; } = new();

    // The display-only values from here down are filled by LoadAsync on each rendered page.
    public string? CompanyName { get; private set; }
    public LegalForm CompanyForm { get; private set; } = LegalForm.Unknown;
    public string? FamilyName { get; private set; }
    public int Accounts { get; private set; }
    public List<SelectListItem> AccountManagers { get; private set; } = [];
    public Entrepreneurs.ViaPartner? ViaPartner { get; private set; }
    public NationalityFromParents? NationalityHint { get; private set; }

    // The editable address fields, by name.
    public string? AddressValue(string field) => field switch
    {
        "Postcode" => Input.Postcode,
        "HouseNumber" => CompanyLocation.JoinNumber(Input.HouseNumber, Input.HouseNumberAddition),
        "Street" => Input.Street,
        "City" => Input.City,
        "Country" => Input.Country,
        _ => null,
    };

    public async Task<IActionResult> OnGetAsync()
    {
        if (Id is { } id)
        {
            var p = await db.Persons.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
            if (p is null)
                return NotFound();
            // The stored house number is split into number and addition for the form; ToInput
            // joins them again, so an unchanged form writes the same value back.
            var (houseNumber, houseNumberAddition) = CompanyLocation.SplitNumber(p.HouseNumber);
            Input = new InputModel
            {
                Initials = p.Initials, FirstName = p.FirstName, NamePrefix = p.NamePrefix, LastName = p.LastName,
                DateOfBirth = p.DateOfBirth, PlaceOfBirth = p.PlaceOfBirth, Nationality = p.Nationality,
                Email = p.Email, Phone = p.Phone, Street = p.Street, HouseNumber = houseNumber,
                HouseNumberAddition = houseNumberAddition, Postcode = p.Postcode, City = p.City, Country = p.Country,
                AccountManagerId = p.AccountManagerId, DateOfDeath = p.DateOfDeath, Notes = p.Notes,
                CallName = p.CallName, Gender = p.Gender,
            };
        }

        await LoadAsync();
        return Page();
    }

    // Every check adds its error before the single IsValid test, so one post reports all problems
    // at once.
    public async Task<IActionResult> OnPostAsync()
    {
        // A chosen advisor must exist; an unchosen person (no company, no manager)
        // defaults to the creator's dossier below.
        bool unknownChosen = Input.AccountManagerId is { } pickedId && !await db.AccountManagers.AnyAsync(m => m.Id == pickedId);
        // Only a picked id that matches no advisor fails here. A null AccountManagerId passes.
        if (unknownChosen)
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.AccountManagerId), L["Choose an advisor."]);

        // A nationality is an ISO 3166-1 alpha-2 code ("" blanks it).
        if (!string.IsNullOrWhiteSpace(Input.Nationality) && !Regex.IsMatch(Input.Nationality.Trim(), "^[A-Za-z]{2}$"))
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.Nationality), L["Choose a nationality."]);

        // An address country is a known ISO 3166-1 alpha-2 code ("" blanks it).
        if (!string.IsNullOrWhiteSpace(Input.Country) && !Countries.IsKnown(Input.Country))
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.Country), L["Choose a country."]);

        // A death date cannot fall before the birth date.
        if (Input.DateOfBirth is { } born && Input.DateOfDeath is { } died && died < born)
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.DateOfDeath),
                L["The date of death is before the date of birth."]);

        // A natural person whose name reads as a legal-form name is really a company: refuse it, so the
        // admin adds the company and links it under Structures instead.
        var composed = string.Join(' ', new[] { Input.FirstName, Input.NamePrefix, Input.LastName }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        // composed keeps only the non-blank name parts, joined by single spaces: first name "Jan",
        // blank prefix and last name "Smit" give "Jan Smit". The error is shown on the last-name
        // field.
        if (KvkExtractParser.LooksLikeOrganisation(composed))
            ModelState.AddModelError(nameof(Input) + "." + nameof(InputModel.LastName),
                L["This name reads as a company (such as a holding B.V.). Add it as a company and link it under Structures as the parent company, not as a person."]);

        // A share outside 0-100 % is a typing error, not a holding: refuse it before it writes a wrong stake.
        if (!CompanyGroups.TryParseShare(Share, out var share))
            ModelState.AddModelError(nameof(Share), L["A share is between 0 and 100 %."]);

        // Display properties are not posted, so they are reloaded before the form is shown again.
        if (!ModelState.IsValid)
        {
            await LoadAsync();
            return Page();
        }

        // Editing only writes the person fields. CustomerId, Role, Share, IsUbo and FamilyId are
        // ignored here, and a false result from UpdateAsync means the person was not found.
        if (Id is { } id)
        {
            if (!await persons.UpdateAsync(id, Input.ToInput()))
                return NotFound();
            TempData["Message"] = L["Person saved."].Value;
            return RedirectToPage("Details", new { id });
        }

        // A staff member owns the dossier they create (and must have one, so the person
        // stays visible to them afterwards); an admin takes the chosen manager.
        if (CustomerId is null && Input.AccountManagerId is null)
        {
            // Runs only when creating with no company and no chosen advisor. A scope that does not
            // see everything and carries its own manager id assigns that id; otherwise the advisor
            // stays null.
            var scope = await scopes.ForAsync(User, HttpContext.RequestAborted);
            if (scope is { SeesAll: false, AccountManagerId: { } own })
                Input.AccountManagerId = own;
        }

        // The person is created before any role or family link, because those calls need the new
        // person's id.
        var person = await persons.CreateAsync(Input.ToInput());
        var message = L["{0} added.", person.DisplayName].Value;

        if (CustomerId is { } customerId && Role is { } role)
        {
            // The share passed here is the value already validated by TryParseShare above.
            var (roleNotice, inheritanceNotice) = await persons.AddRoleWithNoticeAsync(new RoleInput(
                person.Id, customerId, role, share, IsUbo, null, null, null));
            // At most one notice is appended, and roleNotice wins. With roleNotice null and
            // inheritanceNotice "X", the message becomes "<name> added. X".
            message += roleNotice is null ? inheritanceNotice is null ? "" : " " + inheritanceNotice : " " + roleNotice;

            // When a role notice exists, this block is skipped and control falls through to the
            // family step and then the person's Details page, where the notice is shown.
            if (roleNotice is null)
            {
                // Adding a sole shareholder would otherwise leave the company without
                // legally required management until someone remembers to add one.
                if (role == CompanyRole.Shareholder
                    && await persons.AddDirectorForSoleShareholderAsync(person.Id, customerId) is { } autoDirector)
                    TempData["AutoDirectorRoleId"] = autoDirector.Id.ToString();

                // Only the clean role path returns to the company page.
                TempData["Message"] = message;
                return RedirectToPage("/Admin/Customers/Details", new { id = customerId });
            }
        }
        else if (CustomerId is { } portalCustomer && Role is null)
        {
            // A person added to a company without a role goes on to the invite page for portal access.
            TempData["Message"] = message + " " + L["No role in the company: invite the person for portal access below, or go back to the company."].Value;
            // This branch is reached only when CustomerId is set without a Role, so a FamilyId in
            // the same request is not processed.
            return RedirectToPage("/Admin/Customers/InvitePersons", new { customerId = portalCustomer, preselect = person.Id });
        }

        // A family link is attempted after a role notice or when there is no company.
        if (FamilyId is { } familyId)
        {
            // A non-null result is a notice: it is appended to the message and the person's
            // Details page follows. A null result goes to the family page.
            if (await families.AddMemberAsync(familyId, person.Id) is { } familyNotice)
                message += " " + familyNotice;
            else
            {
                TempData["Message"] = message;
                return RedirectToPage("/Admin/Families/Details", new { id = familyId });
            }
        }

        // This is the fallback for every path that did not redirect earlier.
        TempData["Message"] = message;
        return RedirectToPage("Details", new { id = person.Id });
    }

    // Without an Id there is nothing to delete, so the handler returns NotFound.
    public async Task<IActionResult> OnPostDeleteAsync()
    {
        if (Id is not { } id)
            return NotFound();

        // The name is read before deleting, since it cannot be read afterwards and the
        // confirmation message needs it.
        var name = await db.Persons.Where(p => p.Id == id).Select(p => p.DisplayName).SingleOrDefaultAsync();
        // A non-null result from DeleteAsync is the reason the delete was refused, shown as the
        // message.
        if (await persons.DeleteAsync(id) is { } blocked)
        {
            TempData["Message"] = blocked;
            // A null name means no such person existed, so the user goes to the list; otherwise
            // back to this person's edit page.
            return name is null ? RedirectToPage("Index") : RedirectToPage(new { id });
        }

        // The empty fallback keeps the message format valid when the person was never found.
        TempData["Message"] = L["{0} deleted.", name ?? ""].Value;
        return RedirectToPage("Index");
    }

    // Fills every display-only property from the current Id, CustomerId, FamilyId and Input.
    private async Task LoadAsync()
    {
        // Inactive advisors are left out, except the one currently in Input, so a stored inactive
        // advisor still appears as the selected option.
        AccountManagers = DisplayOrder.Alphabetical(await db.AccountManagers.AsNoTracking()
            .Where(m => m.IsActive || m.Id == Input.AccountManagerId)
            .OrderBy(m => m.DisplayName)
            .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString()))
            .ToListAsync());
        // Looks up the partner for the current person only, using today's UTC date from the
        // injected clock.
        ViaPartner = Id is { } personId
            ? (await Entrepreneurs.ViaPartnersAsync(db, [personId], DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime)))
                .GetValueOrDefault(personId)
            : null;
        CompanyName = CustomerId is null ? null : await db.Customers.Where(c => c.Id == CustomerId).Select(c => c.DisplayName).SingleOrDefaultAsync();
        // Casting to a nullable LegalForm makes a company without a profile yield null, which then
        // becomes LegalForm.Unknown rather than the enum's default value.
        CompanyForm = CustomerId is null
            ? LegalForm.Unknown
            : await db.CompanyProfiles.Where(p => p.CustomerId == CustomerId).Select(p => (LegalForm?)p.LegalForm).SingleOrDefaultAsync() ?? LegalForm.Unknown;
        FamilyName = FamilyId is null ? null : await db.Families.Where(f => f.Id == FamilyId).Select(f => f.Name).SingleOrDefaultAsync();
        // The number of user accounts linked to this person; 0 when creating.
        Accounts = Id is null ? 0 : await db.Users.CountAsync(u => u.PersonId == Id);
        // Looked up for an existing person only, by that person's id; a person absent from the
        // result gives null.
        NationalityHint = Id is { } child
            ? (await childNationality.ForAsync([child])).GetValueOrDefault(child)
            : null;
    }

    // Form fields with data annotations; only FirstName and LastName are required, and the lengths
    // cap what model binding accepts.
    public class InputModel
    {
        [Display(Name = "Initials"), StringLength(20)] public string? Initials { get; set; }

        [Required, Display(Name = "First name"), StringLength(100)] public string FirstName { get; set; } = "";

        [Display(Name = "Call name (roepnaam)"), StringLength(100)] public string? CallName { get; set; }

        [Display(Name = "Gender")] public Gender Gender { get; set; }

        [Display(Name = "Prefix (tussenvoegsel)"), StringLength(20)] public string? NamePrefix { get; set; }

        [Required, Display(Name = "Last name"), StringLength(100)] public string LastName { get; set; } = "";

        [Display(Name = "Date of birth")] public DateOnly? DateOfBirth { get; set; }

        [Display(Name = "Place of birth"), StringLength(100)] public string? PlaceOfBirth { get; set; }

        /// <summary>
        /// Limited to two characters here; OnPostAsync also requires two letters.
        /// </summary>
        [Display(Name = "Nationality"), StringLength(2)] public string? Nationality { get; set; }

        [EmailAddress, StringLength(320), Display(Name = "Email")] public string? Email { get; set; }

        [Display(Name = "Phone"), StringLength(40)] public string? Phone { get; set; }

        [Display(Name = "Street"), StringLength(200)] public string? Street { get; set; }

        [Display(Name = "House number"), StringLength(20)] public string? HouseNumber { get; set; }

        [Display(Name = "Addition"), StringLength(10)] public string? HouseNumberAddition { get; set; }

        [Display(Name = "Postcode"), StringLength(20)] public string? Postcode { get; set; }

        [Display(Name = "City"), StringLength(100)] public string? City { get; set; }

        /// <summary>
        /// The "NL" default applies only to new forms, because the edit GET overwrites it with the
        /// stored value, which may be null.
        /// </summary>
        [Display(Name = "Country"), StringLength(2)] public string? Country { get; set; } = "NL";

        [Display(Name = "Advisor")] public Guid? AccountManagerId { get; set; }

        [Display(Name = "Date of death")] public DateOnly? DateOfDeath { get; set; }

        [Display(Name = "Internal notes (not visible to the customer)"), StringLength(4000)]
        public string? Notes { get; set; }

        /// <summary>
        /// Rejoins the house number and its addition into one value for PersonInput.
        /// </summary>
        public PersonInput ToInput() => new(Initials, FirstName, NamePrefix, LastName, DateOfBirth, PlaceOfBirth, Nationality,
            Email, Phone, Street, CompanyLocation.JoinNumber(HouseNumber, HouseNumberAddition), Postcode, City, Country,
            AccountManagerId, DateOfDeath, Notes, CallName, Gender);
    }
}
