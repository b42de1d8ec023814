#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(CustomerPortal.Pages.Admin.Signing.Pages_Admin_Signing_Token), @"mvc.1.0.razor-page", @"/Pages/Admin/Signing/Token.cshtml")]

namespace CustomerPortal.Pages.Admin.Signing
{
    // Renders the Dutch explanation of sealing PDFs with the office's own certificate on a USB
    // token. The body is always Dutch, whatever the UI culture; only a short notice above it
    // changes with the culture. Nothing here reads Model.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Admin/Signing/Token.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Admin_Signing_Token : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        /// <summary>
        /// Shared by every render, so it must stay immutable. Its value is the page the back link
        /// points to. The anchor tag helper turns it into a URL, so renaming or moving the Settings
        /// page also changes this link.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Admin/Signing/Settings", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner per page instance; it runs all tag helpers attached to the current execution
        /// context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use rather than in the field initializer, because the delegates bind to
        /// instance methods and a field initializer cannot reference the instance.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in document order. The order of the Write calls is the order of
        /// the HTML, so moving a call moves that part of the page.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The title stays Dutch on every culture, to match the body below.
            ViewData["Title"] = "Documenten verzegelen met een eigen certificaat";
            // Only the two-letter code is compared, so every Dutch variant (nl-NL, nl-BE) counts
            // as Dutch. Any other culture, the invariant one included, shows the notice.
            bool isDutch = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl";
            // lang="nl" on the wrapper marks the whole body as Dutch for browsers and screen
            // readers, even when the rest of the portal is in another language.
            WriteLiteral("\n<div class=\"col-lg-9\" lang=\"nl\">\n");
            // The notice is the only culture-dependent output; Dutch readers do not see it.
            if (!isDutch)
            {
                WriteLiteral("        <p class=\"alert alert-info\" lang=\"en\">");
                // A LocalizedString is not HTML content, so Write encodes it; markup in a
                // translation shows as plain text.
                Write(L["This explanation is in Dutch only."]);
                WriteLiteral("</p>\n");
            }
            // Literal text goes out unencoded, and a doubled quote in the verbatim string produces
            // one quote. Entities such as &gt; must stay written as entities.
            WriteLiteral(@"
    <h1 class=""h3 mb-2"">Documenten verzegelen met een eigen certificaat</h1>
    <p class=""text-muted"">Uitleg voor kantoren die het portaal gebruiken. Algemene informatie, geen juridisch advies. Voorwaarden en prijzen veranderen; controleer ze altijd bij de aanbieder.</p>
    <p>");
            // Opens a scope for the back link. The lambda holds the link text and runs only if the
            // tag helper leaves the content untouched. Every Begin needs the matching End further
            // down.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f553cd30657f1800699429e3bb33b2d4197a3851ae435271732a19517ff1b3dd5802", async() => {
                WriteLiteral("Terug naar Instellingen &gt; Ondertekenen");
            }
            );
            // The helper has to be added to the context before RunAsync, or it never processes the
            // tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            // Page is set from the shared attribute, so the property and the attribute list always
            // carry the same target.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_0.Value;
            // Registers the attribute in the context as well, so the tag helper sees it among the
            // tag's attributes.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The anchor tag helper fills in href from Page during this call.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When the helper has not set the content, the child lambda runs to produce the link
            // text. Without this step the link would have no text.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished anchor tag, including the computed href.
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope opened by Begin; an unbalanced pair breaks the output of any later
            // tag helper.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"</p>

    <h2 class=""h5 mt-4"">In het kort</h2>
    <p>
        Als iedereen een document heeft ondertekend, verzegelt het portaal de pdf. Dat zegel laat zien dat het document van uw kantoor komt
        en daarna niet meer is veranderd. Standaard gebruikt het portaal een certificaat dat het zelf maakt. Dat werkt, maar Adobe Reader
        toont het als ""niet geverifieerd"". Met een <strong>eigen certificaat op een USB-token</strong> ziet uw klant in Adobe Reader een
        groene balk met de naam van uw kantoor.
    </p>

    <h2 class=""h5 mt-4"">Drie niveaus</h2>
    <p>De Europese eIDAS-verordening kent drie niveaus. Voor een handtekening (van een persoon) en een zegel (van een organisatie) zijn ze gelijk:</p>
    <ol>
        <li><strong>Gewoon.</strong> Elke elektronische vorm, bijvoorbeeld een getypte naam onder een e-mail. Rechtsgeldig, maar het bewijs is zwak.</li>
        <li><strong>Geavanceerd.</strong> Uniek gekoppeld aan de ondertekenaar, die daarmee te identificeren is, en elke latere wijziging va");
            // Continues the word cut off at the end of the previous call. The pieces are written
            // back to back, so the split does not show, but an edit must keep the joined words
            // intact.
            WriteLiteral(@"lt op
            (eIDAS artikel 26 voor handtekeningen, artikel 36 voor zegels).</li>
        <li><strong>Gekwalificeerd.</strong> Geavanceerd, gemaakt met een gekwalificeerd certificaat van een erkende aanbieder en met een beveiligd
            middel (zoals een USB-token). Een gekwalificeerde handtekening staat gelijk aan een handgeschreven handtekening (artikel 25, lid 2).
            Een gekwalificeerd zegel heeft het wettelijke vermoeden dat het document echt van de organisatie komt en ongeschonden is (artikel 35, lid 2).</li>
    </ol>

    <h2 class=""h5 mt-4"">De handtekening van uw klant</h2>
    <p>
        Voor de handtekening van de klant, bijvoorbeeld onder een opdrachtbevestiging, is geen eigen certificaat nodig. Wat het portaal al doet
        (inloggen met wachtwoord en authenticator-app, akkoord geven, audit log, verzegeling en tijdstempel) is een geavanceerde elektronische
        handtekening. Die is in Nederland rechtsgeldig voor vormvrije stukken (artikel 3:15a Burgerlijk Wetboek).
       ");
            // The leading space continues the whitespace from the previous piece. The browser
            // collapses it, so it changes nothing visible.
            WriteLiteral(@" Het zegel gaat over de afzender: uw kantoor.
    </p>

    <h2 class=""h5 mt-4"">Wat is een zegel op een USB-token?</h2>
    <p>
        Een elektronisch zegel is een digitaal stempel van <strong>uw organisatie</strong>, niet van een persoon. Het zegt: ""dit document komt
        echt van kantoor X en is daarna niet meer veranderd"". Het certificaat staat op een USB-token: een stickje met een beveiligde chip.
        De geheime sleutel kan die chip nooit verlaten. Kopiëren of stelen via internet kan dus niet; wie wil zegelen, heeft het stickje én de pincode nodig.
    </p>
    <p>
        <strong>Elk kantoor koopt er zelf een.</strong> Het zegel staat op naam van het kantoor dat het document verstuurt. Het portaal levert de
        techniek; uw kantoor levert het eigen zegel.
    </p>

    <h2 class=""h5 mt-4"">Twee mogelijkheden naast elkaar</h2>
    <div class=""table-responsive"">
        <table class=""table table-sm align-top"">
            <thead>
                <tr><th></th><th>Afdelings- of organisatiecertifi");
            // Continues the word from the previous piece, like the other cut-off literals.
            WriteLiteral(@"caat (AATL)</th><th>Gekwalificeerd zegel (QSealC)</th></tr>
            </thead>
            <tbody>
                <tr><th scope=""row"">Niveau</th><td>Geavanceerd</td><td>Gekwalificeerd</td></tr>
                <tr><th scope=""row"">In Adobe Reader</th><td>Groen: de uitgever staat op de Adobe Approved Trust List (AATL)</td><td>Groen: de uitgever staat op de EU Trusted List, die Adobe ook gebruikt</td></tr>
                <tr><th scope=""row"">Juridisch</th><td>Geavanceerd zegel; bij een geschil moet u de echtheid zo nodig aantonen</td><td>Wettelijk vermoeden van echtheid en ongeschondenheid (eIDAS artikel 35)</td></tr>
                <tr><th scope=""row"">Kosten</th><td>Lager</td><td>Hoger</td></tr>
                <tr><th scope=""row"">Geschikt voor</th><td>De meeste kantoorstukken: opdrachtbevestigingen, rapporten, jaarstukken voor de klant</td><td>Stukken waarbij u het sterkste bewijs wilt, of als een afnemer om een gekwalificeerd zegel vraagt</td></tr>
                <tr><th scope=""row"">In het portaal</th><td colspan=""2"">Beide werken met ""Certificaat uit Windows / USB-token"". De lijst toont het niveau: ""Gekwalificeerd (QSealC/QES)"" of ""Geavanceerd"".</td></tr>
            </tbody>
        </table>
    </div>
    <p class=""small text-muted"">
        Of een certificaat op de AATL staat, is niet altijd aan het certificaat zelf te zien. Staat er alleen ""Geavanceerd"" in de lijst, doe dan
        de Proef-ondertekening en open de pdf in Adobe Reader: een groene balk betekent dat Adobe het vertrouwt.
    </p>

    <h2 class=""h5 mt-4"">Waar koopt u het?</h2>
    <p>
        Voorbeelden, geen aanbeveling (op alfabetische volgorde). <strong>Prijzen verschillen sterk; vraag een offerte.</strong>
        Kies voor een gekwalificeerd zegel alleen een aanbieder die op de officiële
        <a href=""https://eidas.ec.europa.eu/efda/trust-services/browse/eidas/tls"" target=""_blank"" rel=""noopener noreferrer"">EU Trusted List</a>
        staat als aanbieder van gekwalificeerde zegels. Voor een AATL-certificaat staat de uitgever op de
 ");
            WriteLiteral(@"       <a href=""https://helpx.adobe.com/acrobat/kb/approved-trust-list1.html"" target=""_blank"" rel=""noopener noreferrer"">Adobe Approved Trust List</a>.
    </p>
    <div class=""table-responsive"">
        <table class=""table table-sm align-top"">
            <thead><tr><th>Aanbieder</th><th>Vorm</th><th>Werkt met de USB-token-optie</th></tr></thead>
            <tbody>
                <tr>
                    <td><a href=""https://www.digicert.com/qualified-certificates/psd2-qualified-electronic-seal-qsealc"" target=""_blank"" rel=""noopener noreferrer"">DigiCert / QuoVadis</a></td>
                    <td>Gekwalificeerd zegel</td>
                    <td>Vraag naar levering op een USB-token</td>
                </tr>
                <tr>
                    <td><a href=""https://www.digidentity.eu/nl/products/digital-signing"" target=""_blank"" rel=""noopener noreferrer"">Digidentity</a></td>
                    <td>Zegel in de cloud, geen USB-token</td>
                    <td>Nee: daarvoor moet het portaal hun cloud-kopp");
            WriteLiteral(@"eling ondersteunen</td>
                </tr>
                <tr>
                    <td><a href=""https://www.globalsign.com/nl-nl/gekwalificeerde-vertrouwensdiensten/gekwalificeerde-certificaten-elektronische-zegels"" target=""_blank"" rel=""noopener noreferrer"">GlobalSign</a>,
                        bijvoorbeeld via <a href=""https://www.digitalehandtekeningen.nl/support/Veelgestelde_vragen/USB_tokens"" target=""_blank"" rel=""noopener noreferrer"">Xolphin (digitalehandtekeningen.nl)</a></td>
                    <td>AATL-certificaat voor pdf-ondertekening (afdeling of organisatie) en gekwalificeerd zegel, op een USB-token</td>
                    <td>Ja</td>
                </tr>
                <tr>
                    <td><a href=""https://www.kpn.com/zakelijk/pki-certificaten/eseal"" target=""_blank"" rel=""noopener noreferrer"">KPN</a> (PKIoverheid eSeal)</td>
                    <td>eIDAS-zegel; vanaf 28 oktober 2026 alleen 1 jaar geldig; u moet al KPN-klant zijn; 2 tot 8 weken doorlooptijd</td>
                   ");
            WriteLiteral(@" <td>Vraag naar levering op een USB-token</td>
                </tr>
                <tr>
                    <td><a href=""https://www.sectigo.com/ssl-certificates-tls/eidas-sealing-certificates-physical-token"" target=""_blank"" rel=""noopener noreferrer"">Sectigo</a></td>
                    <td>Gekwalificeerd zegel op een USB-token</td>
                    <td>Ja</td>
                </tr>
            </tbody>
        </table>
    </div>
    <p>Vraag in de offerte om een certificaat <strong>op een USB-token</strong> voor het ondertekenen of verzegelen van pdf-documenten.</p>

    <h3 class=""h6 mt-3"">Wat heeft u nodig bij de aanvraag?</h3>
    <p>Dat verschilt per aanbieder. Meestal vragen ze:</p>
    <ul>
        <li>een KvK-uittreksel van uw organisatie;</li>
        <li>een identiteitscontrole van de aanvrager, via video-ident, of een verklaring van een notaris, advocaat of accountant;</li>
        <li>een telefoontje naar het officiële nummer van uw bedrijf;</li>
        <li>een getekende abonnee-overeenkoms");
            WriteLiteral(@"t.</li>
    </ul>
    <p>Reken op een paar dagen tot enkele weken doorlooptijd.</p>

    <h2 class=""h5 mt-4"">Zo werkt het in het portaal</h2>
    <ol>
        <li>U koopt het certificaat bij een aanbieder (zie hierboven). De aanbieder controleert uw bedrijf en uw identiteit en stuurt het USB-token op.</li>
        <li>U installeert de software van de token-leverancier op de pc waarop het portaal draait. Meestal is dat
            <a href=""https://cpl.thalesgroup.com/access-management/security-applications/authentication-client-token-management"" target=""_blank"" rel=""noopener noreferrer"">SafeNet Authentication Client</a>;
            de aanbieder geeft de downloadlink.</li>
        <li>U steekt het token in die pc en laat het daar zitten.</li>
        <li>In het portaal gaat u naar <strong>Instellingen &gt; Ondertekenen</strong>, onderdeel <strong>""Certificaat uit Windows / USB-token""</strong>.
            U kiest het certificaat uit de lijst en vult eenmalig de pincode in; het portaal bewaart die versleuteld e");
            WriteLiteral(@"n toont hem nooit meer.</li>
        <li>U klikt op <strong>""Proef-ondertekening""</strong> en opent de proef-pdf in Adobe Reader. Ziet u de groene balk, dan is alles goed.</li>
    </ol>
    <p>
        Vanaf dat moment verzegelt het portaal documenten automatisch met uw eigen certificaat. Is het token er niet, of klopt de pincode niet,
        dan stopt het verzegelen met een duidelijke melding. Het portaal valt nooit stilletjes terug op een ander certificaat.
    </p>

    <h2 class=""h5 mt-4"">Voor wie het installeert: de dienst moet het certificaat zien</h2>
    <p>
        Het portaal draait als Windows-service. Een service ziet alleen de certificaten in het archief van de computer
        (<code>LocalMachine\My</code>, in Windows ""Computercertificaten beheren"") en in het eigen archief van het account waaronder de service draait
        (<code>CurrentUser\My</code> van dat account). De token-software zet het certificaat meestal alleen bij de ingelogde gebruiker neer;
        dat ziet de service niet. Kies ");
            WriteLiteral(@"daarom één van deze twee:
    </p>
    <ol>
        <li><strong>Importeer het certificaat in het archief van de computer.</strong> Exporteer in de token-software het certificaat (zonder sleutel,
            als .cer), open <code>certlm.msc</code>, ga naar Persoonlijk &gt; Certificaten en kies Alle taken &gt; Importeren. Koppel daarna het certificaat
            aan de sleutel op het token met <code>certutil -repairstore my &lt;serienummer&gt;</code> in een opdrachtprompt als beheerder
            (het serienummer staat bij de details van het certificaat). Laat dit zo nodig doen door uw IT-beheerder of de aanbieder.</li>
        <li><strong>Of laat de service draaien onder het Windows-account</strong> waarin het token al zichtbaar is: in <code>services.msc</code>,
            eigenschappen van de portal-service, tabblad Aanmelden, ""Dit account"". Let op: dat account moet dan ook bij de gegevensmap van het portaal kunnen.</li>
    </ol>
    <p>Daarna verschijnt het certificaat in de lijst onder Instellingen &gt;");
            WriteLiteral(@" Ondertekenen, met ""archief van de computer"" of ""archief van het service-account"".</p>

    <h2 class=""h5 mt-4"">Testen</h2>
    <ul>
        <li><strong>Proef-ondertekening</strong> (Instellingen &gt; Ondertekenen) verzegelt een voorbeeld-pdf zonder klantgegevens, precies zoals een ondertekend document.
            Open die in Adobe Acrobat Reader (niet in de browser) en kijk naar de balk bovenaan en het Handtekeningvenster.</li>
        <li>Geel of ""geldigheid onbekend""? Dan vertrouwt Adobe de uitgever niet (nog), of ontbreekt een tussencertificaat. Installeer de tussencertificaten
            van de aanbieder op de portal-pc en probeer het opnieuw.</li>
        <li>De statuspagina (Verbindingen en vervaldatums) toont of het token gevonden wordt en tot wanneer het certificaat geldig is.</li>
    </ul>

    <h2 class=""h5 mt-4"">Let op</h2>
    <ul>
        <li><strong>Bewaar de pincode en de PUK veilig.</strong> Na een aantal verkeerde pogingen blokkeert het token. Weigert het token de opgeslagen pincode,
    ");
            WriteLiteral(@"        dan wist het portaal die meteen, zodat het token niet geblokkeerd raakt; vul dan de juiste pincode opnieuw in.</li>
        <li><strong>Vervaldatum.</strong> Meestal na 1 tot 3 jaar. Eigenaren en beheerders krijgen een e-mail 60, 30, 14 en 7 dagen vooraf en op de dag zelf.
            Vraag op tijd een nieuw certificaat aan en kies het daarna onder Instellingen &gt; Ondertekenen.</li>
        <li><strong>Token eruit?</strong> Wordt het token langer dan een dag niet gevonden, dan krijgen eigenaren en beheerders één e-mail.</li>
        <li><strong>De dienst moet het certificaat kunnen zien</strong> (zie hierboven).</li>
    </ul>

    <h2 class=""h5 mt-4"">Bronnen</h2>
    <ul class=""small"">
        <li><a");
            // Writes href through the attribute writer instead of as literal text. The 1 means one
            // value part follows before EndWriteAttribute closes the quote.
            BeginWriteAttribute("href", " href=\"", 13930, "\"", 13959, 1);
            // With the last argument false, the value goes through the HTML encoder. The URL holds
            // no characters the encoder changes.
            WriteAttributeValue("", 13937, "https://eur-lex.europa.eu/eli/reg/2014/910/oj", 13937, 22, false);
            EndWriteAttribute();
            WriteLiteral(" target=\"_blank\" rel=\"noopener noreferrer\">eIDAS-verordening (EU) nr. 910/2014</a>, artikelen 25, 26, 35 en 36</li>\n        <li><a");
            BeginWriteAttribute("href", " href=\"", 14090, "\"", 14123, 1);
            WriteAttributeValue("", 14097, "https://wetten.overheid.nl/BWBR0005291/", 14097, 26, false);
            EndWriteAttribute();
            WriteLiteral(" target=\"_blank\" rel=\"noopener noreferrer\">Burgerlijk Wetboek Boek 3</a>, artikel 15a</li>\n        <li><a href=\"https://eidas.ec.europa.eu/efda/trust-services/browse/eidas/tls\" target=\"_blank\" rel=\"noopener noreferrer\">EU Trusted List</a>\n            en <a href=\"https://helpx.adobe.com/acrobat/kb/approved-trust-list1.html\" target=\"_blank\" rel=\"noopener noreferrer\">Adobe Approved Trust List</a></li>\n        <li>Microsoft: <a href=\"https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.x509store\" target=\"_blank\" rel=\"noopener noreferrer\">X509Store (certificaatarchieven)</a>,\n            <a href=\"https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.storelocation\" target=\"_blank\" rel=\"noopener noreferrer\">StoreLocation (LocalMachine en CurrentUser)</a></li>\n        <li>Microsoft CNG: <a href=\"https://learn.microsoft.com/en-us/windows/win32/seccng/key-storage-property-identifiers\" target=\"_blank\" rel=\"noopener noreferrer\">Key Storage Propert");
            WriteLiteral(@"y Identifiers (NCRYPT_PIN_PROPERTY, ""SmartCardPin"")</a>,
            <a href=""https://learn.microsoft.com/en-us/windows/win32/seccng/key-storage-and-retrieval"" target=""_blank"" rel=""noopener noreferrer"">Key Storage and Retrieval</a></li>
        <li>Microsoft: <a href=""https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/certutil"" target=""_blank"" rel=""noopener noreferrer"">certutil</a>,
            <a href=""https://learn.microsoft.com/en-us/windows/win32/services/service-user-accounts"" target=""_blank"" rel=""noopener noreferrer"">Service User Accounts</a></li>
    </ul>
    <p class=""small text-muted"">Algemene informatie, geen juridisch advies.</p>
</div>
");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::CustomerPortal.Services.Documents.DocumentNumbering DocNumbers { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Localization.IHtmlLocalizer<SharedResource> H { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<global::CustomerPortal.Pages.Admin.Signing.TokenModel> Html { get; private set; } = default!;
        /// <summary>
        /// Null when no PageContext is set; Model then throws.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<global::CustomerPortal.Pages.Admin.Signing.TokenModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<global::CustomerPortal.Pages.Admin.Signing.TokenModel>)PageContext?.ViewData;
        public global::CustomerPortal.Pages.Admin.Signing.TokenModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
