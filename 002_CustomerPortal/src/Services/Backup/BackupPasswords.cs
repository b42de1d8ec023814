using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CustomerPortal.Services.Backup;

/// <summary>Passwords that are accepted for portal backups. Length and randomness count: a common word, a year, a keyboard pattern or a common word plus a bolted-on symbol is a short password in longer clothing. Four different uncommon words are accepted as well, and the portal can suggest such a passphrase itself.</summary>
public static class BackupPasswords
{
    /// <summary>At least this many characters.</summary>
    public const int MinLength = 16;

    /// <summary>Four different words that are not on the common list are accepted whatever their length.</summary>
    public const int MinWords = 4;

    /// <summary>How many words a generated passphrase has.</summary>
    public const int GeneratedWords = 5;

    /// <summary>The reason a password is not accepted, in one sentence for the person, or null when it is.</summary>
    public static string? Problem(string? password)
    {
        // Blank or whitespace-only input gets its own message, so the person is asked to enter
        // something rather than told it is weak.
        if (string.IsNullOrWhiteSpace(password))
            return "Enter a backup password.";
        // This sentence quotes MinLength and MinWords as numbers, so change it together with those
        // constants.
        if (!IsStrong(password))
            return "Use at least 16 characters, or at least 4 different words, and no common word, year or keyboard pattern (such as Welkom2024!).";
        return null;
    }

    /// <summary>Whether <paramref name="password"/> would be accepted — the same test without the sentence, for the places that only need the answer.</summary>
    public static bool IsStrong(string? password)
    {
        if (string.IsNullOrWhiteSpace(password))
            return false;
        // Leading and trailing spaces are dropped, so padding never counts towards the length.
        var text = password.Trim();
        // The word test comes first: four different uncommon words pass even when the whole is
        // shorter than MinLength.
        if (Words(text) >= MinWords)
            return true;
        // From here on only passwords of at least MinLength characters remain, judged as one
        // string.
        if (text.Length < MinLength)
            return false;
        // The whole normalized text is compared, so "P@ssw0rd" is caught as "password"; a common
        // word inside a longer text is handled by Remainder instead.
        if (Common.Contains(Normalize(text)))
            return false;
        if (text.ToLowerInvariant().Distinct().Count() < 6)     // "aaaaaaaaaaaaaaaa" is not a password
            return false;
        // Example: "Welkom2024!!!!!!" has 16 characters and normalizes to "welkom2o2aiiiiii".
        // Taking out "welkom" leaves the letters o, a and one run of i, which is 3, below 8.
        return Remainder(text) >= 8;
    }

    /// <summary>A new one, for somebody who does not want to think up their own: <see cref="GeneratedWords"/> different words from <see cref="WordList"/>, separated by spaces. No digits, punctuation or capitals, so it is easy to type and to remember.</summary>
    public static string Generate()
    {
        var words = new string[GeneratedWords];
        for (var i = 0; i < words.Length; i++)
        {
            string word;
            // GetInt32 returns an index from 0 up to WordList.Length - 1. The retry loop ends
            // because the list holds far more different words than GeneratedWords.
            do word = WordList[RandomNumberGenerator.GetInt32(WordList.Length)]; while (words.Take(i).Contains(word));   // never the same twice
            words[i] = word;
        }
        return string.Join(' ', words);
    }

    // ---- what counts as uncommon enough ----------------------------------

    // Keyboard rows (qwerty and azerty) and the alphabet; runs of four or more from them don't count as uncommon letters.
    private static readonly string[] KeyboardRows = ["qwertyuiop", "asdfghjkl", "zxcvbnm", "azertyuiop", "qsdfghjklm", "wxcvbn", "abcdefghijklmnopqrstuvwxyz"];

    // Words a person is likely to put in a password instead of a random one; compared after Normalize, so case and a leet digit don't fool it.
    private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
    {
        "password", "passwoord", "wachtwoord",
        "welkom", "welcome", "geheim", "secret", "admin", "administrator", "beheer", "backup",
        "portal", "portaal", "klant", "kantoor", "office", "qwerty", "azerty", "letmein", "iloveyou",
        "monkey", "dragon", "master", "football", "voetbal", "ajax", "feyenoord", "psv", "sunshine", "princess", "shadow", "summer", "zomer", "winter", "lente", "herfst", "autumn", "spring",
        "test", "changeme", "default", "login", "inloggen", "server", "windows", "microsoft", "nederland", "holland", "amsterdam", "rotterdam", "utrecht", "denhaag", "eindhoven",
        "abc", "xyz", "hallo", "hello"
    };

    // ---- word count and the unusual part ---------------------------------

    /// <summary>The number of different words of three or more letters that are not on the common list ("Tandenborstel deur boot koffie zomer" counts four).</summary>
    private static int Words(string text) =>
        text.Split([' ', '-', '_', '.', ',', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(word => !Common.Contains(new string(Normalize(word).Where(char.IsLetter).ToArray())))
            .Select(word => new string(word.Where(char.IsLetter).ToArray()).ToLowerInvariant())
            .Where(word => word.Length >= 3 && !Common.Contains(Normalize(word)))
            .Distinct()
            .Count();

    /// <summary>The number of letters left once the common words (<see cref="Common"/>) and keyboard runs of four or more are taken out. Digits, spaces and the like do not count towards it: "welkom" plus any number of exclamation marks leaves nothing.</summary>
    private static int Remainder(string text)
    {
        var rest = Normalize(text);
        // Longest words go first, so "administrator" is removed whole before "admin" could leave
        // "istrator" behind as uncommon letters.
        foreach (var word in Common.OrderByDescending(w => w.Length))
            rest = rest.Replace(word, " ", StringComparison.Ordinal);
        foreach (var row in KeyboardRows)
        {
            // Runs are removed longest first, down to four letters. Runs of three, such as "abc",
            // stay unless Common removes them.
            for (var len = row.Length; len >= 4; len--)
            {
                for (var i = 0; i + len <= row.Length; i++)
                    rest = rest.Replace(row.Substring(i, len), " ", StringComparison.Ordinal);
            }
        }
        // A run of the same letter counts only once.
        var sb = new StringBuilder();
        // Only letters count, and repeats collapse, so "zzzzzzzz" adds 1. Normalize has already
        // turned '!', '@', '$' and leet digits into letters, so those can count here.
        foreach (var ch in rest)
        {
            if (!char.IsLetter(ch))
                continue;
            if (sb.Length == 0 || sb[^1] != ch)
                sb.Append(ch);
        }
        return sb.Length;
    }

    /// <summary>Lowercase, no accents, and the usual tricks swapped back — "P@ssw0rd!" is "password" as far as a person is concerned.</summary>
    private static string Normalize(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var ch in text.Normalize(NormalizationForm.FormD))                       // "password" is the same password whether somebody typed an accent or not
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)  // the accent itself, split off by FormD
                continue;
            // Lowercasing happens before the swap, so 'A' and 'a' end up the same, and '4' and '@'
            // both become 'a'.
            result.Append(char.ToLowerInvariant(ch) switch
            {
                '0' => 'o',
                '1' or '!' or '|' => 'i',
                '3' => 'e',
                '4' or '@' => 'a',
                '5' or '$' => 's',
                '7' => 't',
                var other => other
            });
        }
        return result.ToString();
    }

    // The generator's words — everyday Dutch nouns, verbs and adjectives, lowercase and unaccented so typing one needs no special keys.
    public static readonly string[] WordList =
    [
        "aarde", "abrikoos", "adem", "akker", "anker", "appel", "april", "arend", "augustus",
        "avond", "baai", "bakken", "bakker", "balkon", "banaan", "bang", "bank", "beek",
        "beer", "bellen", "berg", "beuk", "bever", "bezem", "bij", "bijl", "blauw", "blij",
        "bloem", "blokje", "boek", "boom", "boon", "boos", "boot", "bord", "borstel",
        "bos", "bouw", "bouwen", "braaf", "breed", "brief", "brug", "bruin", "buik",
        "bureau", "bus", "cactus", "cirkel", "citroen", "dak", "dal", "dans", "dansen",
        "das", "december", "deeg", "deken", "denken", "diep", "dijk", "dik", "ding",
        "dolfijn", "donder", "dorp", "draad", "draak", "drinken", "drop", "druif",
        "duif", "duiken", "duin", "dun", "eend", "eerlijk", "eik", "eiland", "emmer",
        "engel", "erwt", "eten", "ezel", "fabriek", "fakkel", "februari", "fiets",
        "fietsen", "fluit", "fluiten", "fontein", "foto", "frame", "fris", "fruit",
        "gans", "garage", "gat", "geel", "geit", "gember", "gitaar", "glas", "golf",
        "goud", "gras", "graven", "grijs", "groeien", "groen", "groot", "grot", "haan",
        "haas", "hagel", "hamer", "hand", "handig", "haven", "hek", "helder", "helm",
        "helpen", "hemel", "heuvel", "hoed", "hond", "honing", "hoog", "hoorn", "horen",
        "horloge", "huis", "huppelen", "hut", "ijs", "inkt", "januari", "jas", "jong",
        "juli", "juni", "jurk", "kaars", "kaart", "kaas", "kabel", "kalm", "kam", "kameel",
        "kamer", "kanaal", "kano", "kapper", "kar", "kast", "kasteel", "kat", "kegel",
        "kers", "ketel", "kever", "kiezel", "kijken", "kip", "klimmen", "klok", "knoop",
        "koe", "koffer", "koffie", "kok", "koken", "kompas", "konijn", "koning", "kooi",
        "kool", "koord", "kop", "koraal", "korst", "kort", "koud", "kraan", "krab", "krom",
        "kroon", "kruik", "kuil", "kwiek", "laag", "laars", "lachen", "ladder", "lamp",
        "lang", "lantaarn", "leeuw", "lepel", "letter", "lezen", "licht", "lijm", "lint",
        "lopen", "los", "lucht", "luid", "maan", "maart", "mager", "maken", "malen",
        "mand", "mantel", "markt", "mast", "meer", "mei", "melk", "meloen", "mes", "meten",
        "middag", "mier", "molen", "mooi", "morgen", "mossel", "motor", "muis", "munt",
        "muur", "naald", "nacht", "nat", "nest", "net", "neus", "nieuw", "noot", "november",
        "nuttig", "ochtend", "oever", "oktober", "olifant", "oranje", "oud", "oven", "paard",
        "paars", "pad", "paleis", "palm", "pan", "papier", "park", "pauw", "peer", "pen",
        "peper", "pet", "piano", "pijl", "pijp", "plank", "plat", "plein", "pluim", "plukken",
        "pomp", "pop", "post", "pot", "praten", "pruim", "pudding", "raam", "radijs", "rak",
        "raket", "regen", "rek", "rennen", "ridder", "riet", "ring", "rivier", "roeien",
        "rok", "rond", "rood", "roos", "rots", "roze", "rug", "rusten", "rustig", "sap",
        "schaal", "schaap", "schep", "scherp", "schilderen", "schip", "schoen", "schoon",
        "schop", "schrijven", "september", "sjaal", "slak", "slang", "slapen", "sleutel",
        "slim", "sloep", "sluis", "smal", "smid", "sneeuw", "snel", "snoep", "sok", "spiegel",
        "spin", "spons", "springen", "staan", "stad", "steen", "ster", "sterk", "stil",
        "stoel", "stoer", "storm", "straat", "strand", "stroom", "suiker", "tafel", "tak",
        "tand", "tas", "teen", "tegel", "tekenen", "tellen", "tent", "tijger", "toren", "trap",
        "trein", "trommel", "trots", "tuin", "tulp", "uil", "vaas", "valk", "varen", "vat",
        "veer", "veld", "venster", "vijver", "vinger", "vis", "vlag", "vliegen", "vlinder",
        "vloer", "vlug", "vogel", "vork", "vos", "vrolijk", "vuur", "wagen", "walvis",
        "wand", "wandelen", "warm", "wassen", "water", "weg", "werken", "wiel", "wijs",
        "wild", "wind", "winnen", "wit", "wolk", "worm", "wortel", "zaag", "zacht", "zadel",
        "zagen", "zak", "zee", "zeef", "zeil", "zingen", "zitten", "zoeken", "zoet", "zon",
        "zout", "zwaan", "zwaar", "zwaluw", "zwart", "zwemmen"
    ];
}
