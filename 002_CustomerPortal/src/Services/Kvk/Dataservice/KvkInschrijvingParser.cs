/*
 * Turns a KvK dataservice XML reply into a KvkInschrijving record for the portal. Load parses the
 * string with DTDs and external resolution turned off. Parse then strips the personal-number
 * elements from the document, finds the response element, and reads its meldingen and the
 * maatschappelijkeActiviteit product. From that product it builds branches, functions, addresses,
 * capital and a raw node tree. Every read goes through the Child, Children and Text helpers, which
 * match on local name only, so namespace prefixes in the reply never matter. Most helpers accept a
 * null element and return null, which lets missing sections fall through as empty values.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;


namespace CustomerPortal.Services.Kvk.Dataservice;


/// <summary>Maps KvK dataservice XML onto the portal model. No BSN is ever mapped.</summary>
public static class KvkInschrijvingParser
{
    /// <summary>
    /// Names are compared case-insensitively and only by local name, so "BSN" or a prefixed "bsn"
    /// element is caught the same way.
    /// </summary>
    private static readonly HashSet<string> Removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bsn", "burgerservicenummer" };

    public static XDocument Load(string xml)
    {

        // A DOCTYPE makes the reader throw an XmlException rather than expand entities. Input
        // longer than 20,000,000 characters also throws while reading.
        XmlReaderSettings xmlReaderSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 20000000L
        };
        using (XmlReader reader = XmlReader.Create(new StringReader(xml), xmlReaderSettings))
        {
            return XDocument.Load(reader, LoadOptions.None);
        }
    }

    /// <summary>Omit the personal registration numbers before the model and the diagnostic view take them.</summary>
    public static int RemoveBsn(XContainer doc)
    {

        // The matches are copied into a list before any removal. Removing nodes while
        // Descendants() is still being enumerated would disturb the walk. Removing an element also
        // drops its whole subtree.
        List<XElement> list = (from e in doc.Descendants()
                               where Removed.Contains(e.Name.LocalName)
                               select e).ToList();
        foreach (XElement item in list)
        {
            item.Remove();
        }
        // Returns how many matching elements were found. Parse ignores this count.
        return list.Count;
    }

    /// <summary>Dataservices answer with namespace-prefixed elements, so element names are matched by LocalName.</summary>
    public static XElement ResponseElement(XDocument doc)
    {

        // Takes the first descendant in document order whose local name ends with "Response" and
        // that has a direct meldingen child. It returns null if no element fits, and the Parse
        // steps below tolerate that.
        return doc.Descendants().FirstOrDefault(delegate (XElement e)
        {
            if (e.Name.LocalName.EndsWith("Response", StringComparison.Ordinal))
            {
                return e.Elements().Any((c) => c.Name.LocalName == "meldingen");
            }
            return false;
        });
    }



    public static KvkInschrijving Parse(string xml)
    {

        // Convenience overload. Load's XmlException on bad or oversized input propagates out of
        // here.
        return Parse(Load(xml));
    }

    public static KvkInschrijving Parse(XDocument doc)
    {

        // The passed document is changed in place. The removal runs before Node builds the Tree,
        // so the diagnostic tree never holds those elements either.
        RemoveBsn(doc);
        XElement response = ResponseElement(doc);
        // Each child of meldingen becomes one message named by its element. A missing code or
        // omschrijving becomes an empty string, and a missing referentie stays null. With no
        // meldingen element the list is empty, not null.
        List<KvkMelding> meldingen = Child(response, "meldingen")?.Elements().Select((m) => new KvkMelding(m.Name.LocalName, Text(m, "code") ?? "", Text(m, "omschrijving") ?? "", Text(m, "referentie"))).ToList() ?? new List<KvkMelding>();
        XElement activity = Child(response, "product")?.Elements().FirstOrDefault((e) => e.Name.LocalName == "maatschappelijkeActiviteit");
        // Without a product activity only the peilmoment, the messages and the raw response tree
        // are filled. HasProduct keeps its default in that case.
        if (activity == null)
        {
            return new KvkInschrijving
            {
                Peilmoment = response?.Attribute("peilmoment")?.Value,
                Meldingen = meldingen,
                Tree = ((response == null) ? null : Node(response))
            };
        }
        XElement manifestation = Child(activity, "manifesteertZichAls");
        XElement enterprise = ((manifestation == null) ? null : Child(manifestation, "onderneming"));
        XElement ownerRelation = Child(activity, "heeftAlsEigenaar");
        XElement relation = ((ownerRelation == null) ? null : PersonElement(ownerRelation));
        List<KvkDsBranch> branches = new List<KvkDsBranch>();
        HashSet<string> seen = new HashSet<string>();

        // Branches are deduplicated by vestigingsnummer. A branch without a number gets a fresh
        // Guid key, so it is always added. The main branch is added first, so a later copy of the
        // same number from wordtUitgeoefendIn is dropped and the kept entry still has IsMain true.
        Action<XElement, bool> addBranch = delegate (XElement element, bool main)
        {
            if (element != null)
            {
                KvkDsBranch item = Branch(element, main);
                string key = item.Vestigingsnummer ?? Guid.NewGuid().ToString();
                if (seen.Add(key))
                {
                    branches.Add(item);
                }
                else if (main)
                {
                    int index = branches.FindIndex((b) => b.Vestigingsnummer == key);
                    // The `with` expression copies the stored branch with IsMain set and writes
                    // the copy back into the list at the same index.
                    branches[index] = branches[index] with
                    {
                        IsMain = true
                    };
                }
            }
        };
        XElement mainBranch = Child(activity, "wordtGeleidVanuit");
        if (mainBranch != null)
        {
            addBranch(mainBranch.Elements().FirstOrDefault((e) => e.Name.LocalName == "commercieleVestiging" || e.Name.LocalName == "nietCommercieleVestiging"), true);
        }

        // Enterprise branches come before activity branches. If both list the same
        // vestigingsnummer, the enterprise version is the one kept.
        IEnumerable<XElement> enterpriseBranches = ((enterprise == null) ? Enumerable.Empty<XElement>() : Children(enterprise, "wordtUitgeoefendIn"));
        IEnumerable<XElement> activityBranches = Children(activity, "wordtUitgeoefendIn");
        foreach (XElement branch in enterpriseBranches.Concat(activityBranches))
        {
            addBranch(branch.Elements().FirstOrDefault((e) => e.Name.LocalName == "commercieleVestiging" || e.Name.LocalName == "nietCommercieleVestiging"), false);
        }
        List<KvkDsFunction> functions = new List<KvkDsFunction>();
        if (relation != null)
        {
            // Only heeft and is relations of the owner yield functions. Inside each relation, the
            // first child that is not extraElementen is taken as the function element, and the
            // relation name is recorded with it.
            foreach (XElement functionRelation in from e in relation.Elements()
                                                  where e.Name.LocalName == "heeft" || e.Name.LocalName == "is"
                                                  select e)
            {
                XElement function = functionRelation.Elements().FirstOrDefault((e) => e.Name.LocalName != "extraElementen");
                if (function != null)
                {
                    functions.Add(Function(function, functionRelation.Name.LocalName));
                }
            }
        }
        KvkInschrijving kvkInschrijving = new KvkInschrijving
        {
            Peilmoment = response.Attribute("peilmoment")?.Value,
            Meldingen = meldingen,
            HasProduct = true,
            KvkNumber = Text(activity, "kvkNummer"),
            Name = Text(activity, "naam"),
            RegisteredSince = Date(Child(activity, "registratie"), "datumAanvang"),
            RegisteredUntil = Date(Child(activity, "registratie"), "datumEinde"),
            NonMailing = YesNo(Child(activity, "nonMailing")),
            TradeNames = (from t in ((enterprise == null) ? Enumerable.Empty<XElement>() : Children(enterprise, "handeltOnder")).Select((XElement t) => Child(t, "handelsnaam")).OfType<XElement>()
                          orderby int.TryParse(Text(t, "volgorde"), out var order) ? order : int.MaxValue
                          select Text(t, "naam")).OfType<string>().Distinct()
                          .ToList(),



            Activities = Sbi((enterprise != null && Children(enterprise, "sbiActiviteit").Any()) ? enterprise : activity),
            FullTime = Int(enterprise, "voltijdWerkzamePersonen"),
            PartTime = Int(enterprise, "deeltijdWerkzamePersonen"),
            Employees = Int(enterprise, "totaalWerkzamePersonen"),
            EnterpriseSince = ((enterprise == null) ? null : Date(Child(enterprise, "registratie"), "datumAanvang")),
            VisitingAddress = (Address(Child(activity, "bezoekLocatie")) ?? Address((relation == null) ? null : Child(relation, "bezoekLocatie"))),
            PostalAddress = (Address(Child(activity, "postLocatie")) ?? Address((relation == null) ? null : Child(relation, "postLocatie"))),
            Contact = (Contact(Child(activity, "communicatiegegevens") ?? ((relation == null) ? null : Child(relation, "communicatiegegevens")))),
            Branches = branches,
            Owner = ((relation == null) ? null : Person(relation)),


            Rsin = ((relation == null) ? null : Text(relation, "rsin")),
            LegalForm = ((relation == null) ? null : Code(Child(relation, "rechtsvorm")))
        };
        var result = kvkInschrijving;
        // Text and Date already return null for a null parent, so these lines need no explicit
        // relation check.
        result.PersonLegalForm = Text(relation, "persoonRechtsvorm");
        result.ExtendedLegalForm = Text(relation, "uitgebreideRechtsvorm");
        result.StatutoryName = ((relation == null) ? null : Text(Child(relation, "naamgeving"), "naam"));
        result.StatutorySeat = Text(relation, "statutaireZetel");
        result.DeedDate = Date(relation, "datumAkteOprichting");
        result.FoundedDate = Date(relation, "datumOprichting");
        result.FirstRegistration = ((relation == null) ? null : Date(relation, "datumEersteInschrijvingHandelsregister"));
        // The deed date of the statutes change is preferred. The date of the last statutes change
        // is used only when the deed date is absent or unknown.
        result.LastStatutesChange = ((relation == null) ? null : Date(relation, "datumAkteStatutenwijziging") ?? Date(relation, "datumLaatsteStatutenwijziging"));
        result.Structure = ((relation == null) ? null : Code(Child(relation, "structuur")));
        result.AuthorisedCapital = ((relation == null) ? null : Capital(Child(relation, "maatschappelijkKapitaal")));
        result.IssuedCapital = ((relation == null) ? null : Capital(Child(relation, "geplaatstKapitaal")));
        result.PaidUpCapital = ((relation == null) ? null : Capital(Child(relation, "gestortKapitaal")));
        result.Functions = functions;
        // The tree is built from the activity element only, so on this path the meldingen sit in
        // Meldingen and not in Tree.
        result.Tree = Node(activity);
        return result;
    }


    /// <summary>
    /// Builds one branch from a commercieleVestiging or nietCommercieleVestiging element.
    /// Commercial is true only for the former.
    /// </summary>
    private static KvkDsBranch Branch(XElement v, bool main)
    {

        XElement a = Child(v, "activiteiten");
        KvkDsBranch result = new KvkDsBranch
        {
            Vestigingsnummer = Text(v, "vestigingsnummer"),
            IsMain = main,
            Commercial = (v.Name.LocalName == "commercieleVestiging"),
            FirstTradeName = (Text(v, "eersteHandelsnaam") ?? ((Child(v, "naamgeving") != null) ? Text(Child(v, "naamgeving"), "naam") : null)),
            TradeNames = (from t in Children(v, "handeltOnder").Select((XElement t) => Child(t, "handelsnaam")).OfType<XElement>()
                          orderby int.TryParse(Text(t, "volgorde"), out var order) ? order : int.MaxValue
                          select Text(t, "naam")).OfType<string>().Distinct()
                          .ToList(),



            VisitingAddress = Address(Child(v, "bezoekLocatie")),
            PostalAddress = Address(Child(v, "postLocatie")),
            Contact = Contact(Child(v, "communicatiegegevens")),
            ActivityText = ((a == null) ? null : Text(a, "omschrijving")),


            Activities = ((a == null) ? new List<KvkDsSbi>() : Sbi(a))
        };
        result.FullTime = Int(v, "voltijdWerkzamePersonen");
        result.PartTime = Int(v, "deeltijdWerkzamePersonen");
        result.Employees = Int(v, "totaalWerkzamePersonen");
        result.Exports = ((a == null) ? null : YesNo(Child(a, "exporteert")));
        result.Imports = ((a == null) ? null : YesNo(Child(a, "importeert")));
        result.Since = Date(Child(v, "registratie"), "datumAanvang");
        result.Until = Date(Child(v, "registratie"), "datumEinde");
        return result;
    }

    /// <summary>
    /// Builds one function from the element chosen in Parse. relation is the name of the wrapping
    /// element, either heeft or is.
    /// </summary>
    private static KvkDsFunction Function(XElement f, string relation)
    {

        XElement authority = Child(f, "bevoegdheid");
        XElement volmacht = Child(f, "volmacht");
        XElement functionTitle = Child(f, "functietitel");
        XElement person = Child(f, "door") ?? Child(f, "voor");
        XElement representative = Child(f, "wordtVertegenwoordigdDoor");
        string limit = null;
        KvkDsMoney limitInEuros = ((authority == null) ? null : Money(Child(authority, "beperkingInEuros")));
        // A euro restriction counts only when its amount parsed as a number. In that case the text
        // "beperkt tot" is put before the money text. Otherwise the description of
        // overigeBeperking is used, if there is one.
        if (limitInEuros != null && limitInEuros.Amount.HasValue)
        {
            limit = "beperkt tot " + limitInEuros.Text;
        }
        else if (authority != null)
        {
            KvkCode otherLimit = Code(Child(authority, "overigeBeperking"));
            if (otherLimit != null)
            {
                limit = otherLimit.Text;
            }
        }
        KvkDsFunction result = new KvkDsFunction
        {
            Kind = f.Name.LocalName,
            Relation = relation,
            Function = Code(Child(f, "functie")),
            Title = ((functionTitle == null) ? null : Text(functionTitle, "titel")),
            StatutoryTitle = ((functionTitle == null) ? null : YesNo(Child(functionTitle, "isStatutaireTitel"))),
            Authority = ((authority == null) ? null : Code(Child(authority, "soort"))),
            AuthorisedWithOthers = ((authority == null) ? null : YesNo(Child(authority, "isBevoegdMetAnderePersonen"))),
            AuthorityLimit = limit
        };
        result.Volmacht = ((volmacht == null) ? null : Volmacht(volmacht));
        result.IssuedCapital = Capital(Child(f, "geplaatstKapitaal"));
        result.PaidUpCapital = Capital(Child(f, "gestortKapitaal"));
        // Suspension is indicated only by the presence of a schorsing element. Its content is
        // never read.
        result.Suspended = Child(f, "schorsing") != null;
        result.Since = Date(Child(f, "registratie"), "datumAanvang");
        result.Until = Date(Child(f, "registratie"), "datumEinde");
        // The person is taken from door or voor, and the representative from
        // wordtVertegenwoordigdDoor. In both cases only when one of the recognised person elements
        // sits inside; otherwise the field is null.
        result.Person = ((person == null) ? null : ((PersonElement(person) == null) ? null : Person(PersonElement(person))));
        result.RepresentedBy = ((representative == null) ? null : ((PersonElement(representative) == null) ? null : Person(PersonElement(representative))));
        return result;
    }

    private static KvkDsVolmacht Volmacht(XElement v)
    {

        XElement limited = Child(v, "beperkteVolmacht");
        // Each beperkingInHandeling becomes one string: the kind of act and the money text joined
        // with a space, with blank parts skipped. An entry with neither part comes out empty and
        // is dropped.
        List<string> demands = ((limited == null) ? new List<string>() : Children(limited, "beperkingInHandeling").Select(delegate (XElement b)
        {
            string[] values = new string[2]
            {
                    Code(Child(b, "soortHandeling"))?.Text,
                    Money(Child(b, "beperkingInGeld"))?.Text
            };
            return string.Join(" ", values.Where((string s) => !string.IsNullOrWhiteSpace(s)));
        }).Where((string s) => s.Length > 0).ToList());
        KvkDsMoney limit = ((limited == null) ? null : Money(Child(limited, "beperkingInGeld")));
        // The overall money limit gets the prefix "tot " only when its amount parsed. The fields
        // below it come only from beperkteVolmacht, so an unrestricted volmacht leaves them null
        // and the demands empty.
        return new KvkDsVolmacht(Code(Child(v, "typeVolmacht"))?.Text, YesNo(Child(v, "isStatutair")), (limit != null && limit.Amount.HasValue) ? ("tot " + limit.Text) : null, (limited == null) ? null : Code(Child(limited, "magOpgaveHandelsregisterDoen"))?.Text, (limited == null) ? null : Text(limited, "omschrijvingOverigeVolmacht"), demands);
    }

    private static XElement PersonElement(XElement relation)
    {

        // Returns the first child whose local name is one of the eight person kinds, or null. The
        // switch in Person maps these same names.
        return relation.Elements().FirstOrDefault(delegate (XElement e)
        {
            string localName = e.Name.LocalName;
            if (localName == "natuurlijkPersoon" || localName == "rechtspersoon" || localName == "samenwerkingsverband" || localName == "eenmanszaakMetMeerdereEigenaren" || localName == "buitenlandseVennootschap" || localName == "rechtspersoonInOprichting" || localName == "naamPersoon" || localName == "afgeslotenMoeder")
            {
                return true;
            }
            return false;
        });
    }

    private static KvkDsPerson Person(XElement p)
    {

        KvkPersonKind kind = p.Name.LocalName switch
        {
            "natuurlijkPersoon" => KvkPersonKind.NaturalPerson,
            "rechtspersoon" => KvkPersonKind.LegalEntity,
            "samenwerkingsverband" => KvkPersonKind.Partnership,
            "eenmanszaakMetMeerdereEigenaren" => KvkPersonKind.SoleProprietorshipWithOwners,
            "buitenlandseVennootschap" => KvkPersonKind.ForeignCompany,
            "rechtspersoonInOprichting" => KvkPersonKind.LegalEntityInFormation,
            "naamPersoon" => KvkPersonKind.NamedPerson,
            "afgeslotenMoeder" => KvkPersonKind.ClosedParent,
            _ => KvkPersonKind.Other,
        };
        Dictionary<string, string> d = Extras(p);
        string kvkNumber = Text(p, "kvkNummer");
        // The KvK number is looked up in three steps. First the person's own kvkNummer, then the
        // one on the activity under isEigenaarVan, and last an extraElementen entry named
        // kvkNummer.
        if (kvkNumber == null)
        {
            XElement ownerOf = Child(p, "isEigenaarVan");
            XElement ownedActivity = ((ownerOf == null) ? null : Child(ownerOf, "maatschappelijkeActiviteit"));
            kvkNumber = (Text(ownedActivity, "kvkNummer") ?? d.GetValueOrDefault("kvkNummer"));
        }
        return new KvkDsPerson
        {
            Kind = kind,
            FullName = (Text(p, "volledigeNaam") ?? Text(Child(p, "naamgeving"), "naam") ?? Text(p, "naam")),
            GivenNames = Text(p, "voornamen"),
            Prefix = Text(p, "voorvoegselGeslachtsnaam"),
            Surname = Text(p, "geslachtsnaam"),
            SurnameAsPrinted = d.GetValueOrDefault("achternaam"),
            BirthDate = Date(p, "geboortedatum"),
            DeathDate = Date(p, "overlijdensdatum"),
            KvkNumber = kvkNumber,
            Rsin = Text(p, "rsin"),
            LegalFormText = (Code(Child(p, "rechtsvorm"))?.Text ?? Text(p, "persoonRechtsvorm")),
            ExtendedLegalForm = Text(p, "uitgebreideRechtsvorm")
        };
    }

    private static Dictionary<string, string> Extras(XElement e)
    {

        // Only extra elements that have a naam attribute and a non-blank value are kept. If a name
        // repeats, the first value wins, trimmed. With no extraElementen the dictionary is empty.
        return (from x in Child(e, "extraElementen")?.Elements() ?? Array.Empty<XElement>()
                where x.Attribute("naam") != null && !string.IsNullOrWhiteSpace(x.Value)
                group x by x.Attribute("naam").Value into g
                select g).ToDictionary((IGrouping<string, XElement> g) => g.Key, (IGrouping<string, XElement> g) => g.First().Value.Trim());
    }

    private static KvkDsAddress Address(XElement location)
    {

        if (location == null)
        {
            return null;
        }
        // A missing or unrecognised afgeschermd code counts as not shielded.
        bool shielded = YesNo(Child(location, "afgeschermd")).GetValueOrDefault();
        string fullText = Text(location, "volledigAdres");
        XElement address = Child(location, "adres");
        XElement domestic = ((address == null) ? null : Child(address, "binnenlandsAdres"));
        XElement foreign = ((address == null) ? null : Child(address, "buitenlandsAdres"));
        if (domestic != null)
        {
            XElement postcode = Child(domestic, "postcode");
            // The digit and letter parts are concatenated and upper-cased. For example, "1234" and
            // "ab" give "1234AB". A missing part adds nothing, and if both are missing the
            // postcode is null.
            string value = ((postcode == null) ? null : (Text(postcode, "cijfercombinatie") + Text(postcode, "lettercombinatie")));
            string postBox = Text(domestic, "postbusnummer");
            return new KvkDsAddress
            {
                Street = ((postBox != null) ? "Postbus" : Text(domestic, "straatnaam")),
                HouseNumber = (postBox ?? Text(domestic, "huisnummer")),
                HouseLetter = Text(domestic, "huisletter"),
                Addition = (Text(domestic, "huisnummerToevoeging") ?? Code(Child(domestic, "aanduidingBijHuisnummer"))?.Text),
                PostBox = postBox,
                Postcode = (string.IsNullOrEmpty(value) ? null : value.ToUpperInvariant()),
                City = Text(domestic, "plaats"),
                Country = "NL",
                FullText = fullText,
                Shielded = shielded
            };
        }
        if (foreign != null)
        {
            KvkCode country = Code(Child(foreign, "land"));
            return new KvkDsAddress
            {
                Street = Text(foreign, "straatHuisnummer"),
                City = Text(foreign, "postcodeWoonplaats"),
                Country = ((country?.Code != null && country.Code.Length == 2) ? country.Code.ToUpperInvariant() : null),
                CountryText = country?.Text,
                FullText = (fullText ?? string.Join(", ", (new string[4]
                {
                    Text(foreign, "straatHuisnummer"),
                    Text(foreign, "postcodeWoonplaats"),
                    Text(foreign, "regio"),
                    country?.Text
                }).Where((string s) => s != null))),
                Shielded = shielded,
                Foreign = true
            };
        }

        // A location that is neither domestic nor foreign yields an address only if it has a full
        // text. Without one, the result is null.
        return (fullText == null) ? null : new KvkDsAddress
        {
            FullText = fullText,
            Shielded = shielded
        };
    }

    private static KvkDsContact Contact(XElement c)
    {

        if (c == null)
        {
            return KvkDsContact.Empty;
        }
        // Each number is the toegangscode and the nummer joined by a space and trimmed. Blank
        // results are dropped.
        List<(string value, string soort)> list = Children(c, "communicatienummer").Select((n) => (value: $"{Text(n, "toegangscode")} {Text(n, "nummer")}".Trim(), soort: Code(Child(n, "soort"))?.Code)).Where((n) => n.value.Length > 0).ToList();
        // Numbers whose soort code is "F" go to the second list and all others to the first. Both
        // lists, along with the e-mail and domain lists, drop duplicates while keeping the first
        // occurrence.
        return new KvkDsContact(list.Where((n) => n.soort != "F").Select((n) => n.value).Distinct()
            .ToList(), list.Where((n) => n.soort == "F").Select((n) => n.value).Distinct()
            .ToList(), Children(c, "emailAdres").Select((XElement e) => e.Value.Trim()).Where((string e) => e.Length > 0)
            .Distinct()
            .ToList(), Children(c, "domeinNaam").Select((XElement e) => e.Value.Trim()).Where((string e) => e.Length > 0)
            .Distinct()
            .ToList());
    }

    private static List<KvkDsSbi> Sbi(XElement parent)
    {

        // Entries without a code are dropped. Main activities sort first, then the rest by
        // volgorde. When a code appears twice, only the first one in that order is kept, so a
        // main-flagged copy wins over a plain one.
        return Children(parent, "sbiActiviteit").Select((XElement s) =>
            (Code: Code(Child(s, "sbiCode")), Main: YesNo(Child(s, "isHoofdactiviteit")).GetValueOrDefault(), Order: int.TryParse(Text(s, "volgorde"), out var order) ? order : int.MaxValue))
            .Where((s) => s.Code != null)
            .OrderByDescending((s) => s.Main)
            .ThenBy((s) => s.Order)
            .Select((s) => new KvkDsSbi(s.Code.Code, s.Code.Text, s.Main))
            .GroupBy((KvkDsSbi s) => s.Code)
            .Select((IGrouping<string, KvkDsSbi> g) => g.First())
            .ToList();
    }

    private static KvkDsCapital Capital(XElement k)
    {

        if (k == null)
        {
            return null;
        }
        // Each share line reads as the count, then "×", then the kind and the value's money text,
        // with the whole string trimmed. A missing aandeel leaves only the count and the sign.
        List<string> source = Children(k, "aandeelSamenstelling").Select((XElement a) => (Amount: Text(a, "aantal"), Share: Child(a, "aandeel")))
            .Select((a) => $"{a.Amount} × {((a.Share == null) ? "" : Text(a.Share, "soort"))} {((a.Share == null) ? "" : Money(Child(a.Share, "waarde"))?.Text)}".Trim())
            .ToList();
        return new KvkDsCapital(Money(Child(k, "bedrag")), source);
    }

    private static KvkDsMoney Money(XElement g)
    {

        if (g == null)
        {
            return null;
        }
        decimal result;
        // Parsing uses the invariant culture with NumberStyles.Number, so "1,000.50" gives
        // 1000.50. Text that cannot be parsed leaves Amount null but still records the currency
        // code.
        return new KvkDsMoney(decimal.TryParse(Text(g, "waarde"), NumberStyles.Number, CultureInfo.InvariantCulture, out result) ? new decimal?(result) : null, Code(Child(g, "valuta"))?.Code);
    }

    private static KvkCode Code(XElement e)
    {

        if (e == null)
        {
            return null;
        }
        string text = Text(e, "code");
        // There is no code without a code element. When omschrijving is absent, the code itself
        // doubles as the description.
        return (text == null) ? null : new KvkCode(text, Text(e, "omschrijving") ?? text);
    }

    private static bool? YesNo(XElement e)
    {

        // The code "J" maps to true and "N" to false. Any other code, or none, gives null.
        return Code(e)?.Code switch
        {
            "J" => true,
            "N" => false,
            _ => null,
        };
    }

    private static KvkDate Date(XElement parent, string name)
    {

        if (parent != null)
        {
            // A date is returned only when KvkDate.From yields a value whose Known flag is set.
            // Otherwise the result is null.
            KvkDate kvkDate = KvkDate.From(Text(parent, name));
            if (kvkDate != null && kvkDate.Known)
            {
                return kvkDate;
            }
            return null;
        }
        return null;
    }

    private static int? Int(XElement parent, string name)
    {

        // The value is parsed as an invariant integer. A null parent, a missing element or
        // non-numeric text all give null.
        if (parent != null && int.TryParse(Text(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }
        return null;
    }

    private static XElement Child(XElement parent, string name)
    {

        if (parent == null)
        {
            return null;
        }
        return parent.Elements().FirstOrDefault((XElement e) => e.Name.LocalName == name);
    }

    /// <summary>
    /// Unlike Child, this helper needs a non-null parent. Callers check for null before using it.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement parent, string name)
    {

        return from e in parent.Elements()
               where e.Name.LocalName == name
               select e;
    }

    private static string Text(XElement parent, string name)
    {

        XElement element = Child(parent, name);
        // Only leaf elements yield text. An element with child elements, or one whose trimmed
        // value is empty, gives null.
        if (element != null && !element.HasElements)
        {
            string text = element.Value.Trim();
            if (text != null && text.Length > 0)
            {
                return text;
            }
            return null;
        }
        return null;
    }

    public static KvkNode Node(XElement e)
    {

        // Copies an element recursively into a KvkNode. Only leaf elements get text,
        // whitespace-only text becomes null, and namespace declarations are left out of the
        // attribute list.
        return new KvkNode(e.Name.LocalName, e.HasElements ? null : ((e.Value.Trim() is { Length: > 0 } text) ? text : null), (from a in e.Attributes().Where((XAttribute a) => !a.IsNamespaceDeclaration)
                                                                                                                            select new KeyValuePair<string, string>(a.Name.LocalName, a.Value)).ToList(),
            e.Elements().Select(Node).ToList());
    }
}
