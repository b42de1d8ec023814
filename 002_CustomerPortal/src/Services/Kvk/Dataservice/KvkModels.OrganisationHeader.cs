using System.Xml.Serialization;

namespace CustomerPortal.Services.Kvk.Dataservice
{
    /// <summary>Natuurlijk of rechts-persoon (bestuurder/aandeelhouder).</summary>
    public sealed record KvkDsPerson
    {
        public KvkPersonKind Kind { get; init; }

        /// <summary>Naam (fullName). Natuurlijk personen hebben dit niet; gebruik voornaam+tussenvoegsel+achternaam.</summary>
        public string? FullName { get; init; }
        /// <summary>voornamen (candidateNames.givenNames) — meerdere voornamen/initialen, spatie-gescheiden.</summary>
        public string? GivenNames { get; init; }
        /// <summary>tussenvoegsel (candidateNames.prefix).</summary>
        public string? Prefix { get; init; }
        /// <summary>Achternaam (candidateNames.familyName.normalized).</summary>
        public string? Surname { get; init; }
        /// <summary>Geconstrueerde achternaam zoals gedrukt op het uittreksel (familyName.constructed / surnameAsPrinted).</summary>
        public string? SurnameAsPrinted { get; init; }
        public KvkDate? BirthDate { get; init; }
        public KvkDate? DeathDate { get; init; }
        /// <summary>KVK-nummer voor rechtspersonen (non-natural-person identifier).</summary>
        public string? KvkNumber { get; init; }
        /// <summary>RSIN voor rechtspersonen.</summary>
        public string? Rsin { get; init; }
        /// <summary>`legalFormOrExtraLegalForm.legalForm.text` (Stichting, B.V., …).</summary>
        public string? LegalFormText { get; init; }
        /// <summary>Uitgebreide rechtsvorm (extraLegalForm.extendedForm); bv. <c>Vereniging van eigenaars</c>, <c>Besloten vennootschap</c>.</summary>
        public string? ExtendedLegalForm { get; init; }

        /// <summary>
        /// Any kind other than the two person kinds counts as an organisation, including kinds
        /// added later.
        /// </summary>
        public bool IsOrganisation => Kind is not (KvkPersonKind.NaturalPerson or KvkPersonKind.NamedPerson);

        /// <summary>Display name for the PDF: rechtspersonen → FullName; natuurlijk personen → voornaam + tussenvoegsel + achternaam.</summary>
        public string DisplayName => FullName
            ?? string.Join(" ", new[] { GivenNames, Prefix, Surname }
                                   .Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
