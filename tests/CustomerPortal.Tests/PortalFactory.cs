using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace CustomerPortal.Tests;

/// <summary>
/// The portal as Program.cs joins it, on a fresh data folder of its own, with helpers to create the
/// owner, sign in with the authenticator code and post forms with their antiforgery token.
/// </summary>
public class PortalFactory : WebApplicationFactory<Program>
{
    public const string OwnerEmail = "owner@office.test";
    public const string OwnerPassword = "Correct-Horse-Battery-9";

    /// <summary>A data folder of its own, or a given one that outlives this factory (a second start on it).</summary>
    public PortalFactory(string? dataDirectory = null)
    {
        ownsData = dataDirectory is null;
        DataDirectory = dataDirectory ?? Path.Combine(Path.GetTempPath(), "portal-test-" + Guid.NewGuid().ToString("N"));
    }

    private readonly bool ownsData;

    public string DataDirectory { get; }

    /// <summary>The owner's authenticator key, once <see cref="CreateOwnerAsync"/> has enrolled it.</summary>
    public string? OwnerKey { get; private set; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Testing");
        builder.UseSetting("Portal:DataDirectory", DataDirectory);
    }

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    /// <summary>The antiforgery token of a page's form.</summary>
    public static async Task<string> TokenAsync(HttpClient client, string page)
        => Regex.Match(await client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>GETs a page and posts, as a browser does, one of its forms to that form's address: the form that posts to the page
    /// with <paramref name="handler"/> and has an input (or an address value) for each given field; a page without one fails the test.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string page, IDictionary<string, string> fields, string? handler = null)
        => await PostShownFormAsync(client, await client.GetStringAsync(page), page, fields, handler);

    /// <summary>Posts a form of the page as it was shown earlier (<paramref name="html"/>), as a tab still open on it does.</summary>
    public static async Task<HttpResponseMessage> PostShownFormAsync(HttpClient client, string html, string page, IDictionary<string, string> fields, string? handler = null)
    {
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var target = FormAction(html, page, handler, fields.Keys)
            ?? throw new InvalidOperationException($"{page} offers no form for handler '{handler}' with the fields {string.Join(", ", fields.Keys)}");
        var form = new Dictionary<string, string>(fields) { ["__RequestVerificationToken"] = token };
        return await client.PostAsync(target, new FormUrlEncodedContent(form));
    }

    /// <summary>The address of the page's post form for that handler with an input (or an address value) for each field, or null.</summary>
    private static string? FormAction(string html, string page, string? handler, IEnumerable<string> fields)
    {
        static string PathOf(string url) => url.Split('?', '#')[0].TrimEnd('/');
        foreach (Match form in Regex.Matches(html, "<form\\b([^>]*)>(.*?)</form>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            if (!Regex.IsMatch(form.Groups[1].Value, "method=\"post\"", RegexOptions.IgnoreCase)) continue;
            var action = WebUtility.HtmlDecode(Regex.Match(form.Groups[1].Value, "action=\"([^\"]*)\"").Groups[1].Value);
            // Inputs outside the form that name it in their form attribute are posted with it.
            var id = Regex.Match(form.Groups[1].Value, "\\bid=\"([^\"]+)\"").Groups[1].Value;
            var inputs = form.Groups[2].Value + (id.Length == 0 ? "" : string.Concat(Regex.Matches(html, $"<(?:input|select|textarea)\\b[^>]*\\bform=\"{Regex.Escape(id)}\"[^>]*>").Select(m => m.Value)));
            // A submit button's formaction is where a browser posts the form when that button is pressed.
            var buttons = Regex.Matches(form.Groups[2].Value, "formaction=\"([^\"]*)\"").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value));
            foreach (var target in buttons.Prepend(action.Length == 0 ? page : action))
            {
                if (!string.Equals(PathOf(target), PathOf(page), StringComparison.OrdinalIgnoreCase)) continue;
                var formHandler = Regex.Match(target, "[?&]handler=([^&#]*)", RegexOptions.IgnoreCase).Groups[1].Value;
                if (!string.Equals(formHandler, handler ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                if (fields.All(f => inputs.Contains($"name=\"{f}\"", StringComparison.OrdinalIgnoreCase)
                    || Regex.IsMatch(target, $"[?&]{Regex.Escape(f)}=", RegexOptions.IgnoreCase))) return target;
            }
        }
        return null;
    }

    public static string Location(HttpResponseMessage response) => response.Headers.Location?.OriginalString ?? "";

    /// <summary>Creates the owner at /Setup and enrols the authenticator; the browser is then signed in with mfa.</summary>
    public async Task<HttpClient> CreateOwnerAsync()
    {
        var browser = Browser();
        var code = await File.ReadAllTextAsync(Path.Combine(DataDirectory, "setup-token.txt"));
        var created = await PostFormAsync(browser, "/Setup", new Dictionary<string, string>
        {
            ["Code"] = code.Trim(), ["DisplayName"] = "Olivia Owner", ["Email"] = OwnerEmail, ["Password"] = OwnerPassword,
        });
        if (created.StatusCode != HttpStatusCode.Redirect) throw new InvalidOperationException("Setup refused: " + await created.Content.ReadAsStringAsync());
        var page = await browser.GetStringAsync("/Account/EnableAuthenticator");
        OwnerKey = Regex.Match(page, "id=\"shared-key\">([^<]+)<").Groups[1].Value.Replace(" ", "").ToUpperInvariant();
        var enabled = await PostFormAsync(browser, "/Account/EnableAuthenticator", new Dictionary<string, string> { ["Code"] = Totp(OwnerKey) });
        if (!(await enabled.Content.ReadAsStringAsync()).Contains("recovery-codes")) throw new InvalidOperationException("Enrolment refused.");
        return browser;
    }

    /// <summary>Signs in with password and authenticator code in a new browser.</summary>
    public async Task<HttpClient> SignInAsync(string email, string password, string key)
    {
        var browser = Browser();
        var first = await PostFormAsync(browser, "/Account/Login", new Dictionary<string, string> { ["Input.Email"] = email, ["Input.Password"] = password });
        if (!Location(first).Contains("LoginWith2fa")) throw new InvalidOperationException("Password step refused: " + Location(first));
        var second = await PostFormAsync(browser, Location(first), new Dictionary<string, string> { ["Code"] = Totp(key) });
        if (second.StatusCode != HttpStatusCode.Redirect) throw new InvalidOperationException("Code step refused.");
        return browser;
    }

    /// <summary>The current six-digit code of an RFC 6238 key (base32, 30-second steps, HMAC-SHA1).</summary>
    public static string Totp(string base32Key)
    {
        var bits = 0; var value = 0; var bytes = new List<byte>();
        foreach (var c in base32Key.TrimEnd('='))
        {
            value = (value << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(value >> (bits - 8))); bits -= 8; }
        }
        var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(step);
        var hash = HMACSHA1.HashData(bytes.ToArray(), step);
        var offset = hash[^1] & 0x0f;
        var number = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (number % 1_000_000).ToString("D6");
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (ownsData)
        {
            try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
        }
    }
}
