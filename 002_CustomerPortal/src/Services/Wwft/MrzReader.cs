using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CustomerPortal.Services.Wwft
{
    // The reading of the machine-readable zone at the foot of an identity document: code
    // 9303 (passport, ID card, residence permit) and 9303-7 (visa), which is what every
    // passport at least carries. Read, never verified: the camera hands over whatever it
    // could make of the cardboard it was shown, and the receptionist looks at the result.
    // The check-digits are the cheap confidence score - a line whose digits add up is far
    // more likely read than guessed.

    public static class MrzReader
    {
        // Column for column what a line holds - a letter, a digit or either - sized to the
        // fixed shapes the machine-readable zone comes in: the three-line cards, TD1, at
        // thirty characters, the two-line TD2 at thirty-six, and the two-line passports and
        // visas, TD3, at forty-four. The recogniser's commonest failures are a letter where
        // its digit belongs, or the other way round, a capital O for a zero; the shape of
        // the line is known, so the corrections that go with it can be made.
        private const string Td3Line1 = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        private const string Td3Line2 = "xxxxxxxxxnaaannnnnnnannnnnnnxxxxxxxxxxxxxxxn";
        private const string Td1Line1 = "aaaaaxxxxxxxxxnxxxxxxxxxxxxxxx";
        private const string Td1Line2 = "nnnnnnnannnnnnnaaaxxxxxxxxxxxn";
        private const string Td1Line3 = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        private const string Td2Line1 = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        private const string Td2Line2 = "xxxxxxxxxnaaannnnnnnannnnnnnxxxxxxxn";

        // Pairs a recogniser mixes up - the zero and the capital O that look identical
        // in this font.

        private static readonly Dictionary<char, char> ToDigit = new()
        {
            ['O'] = '0', ['Q'] = '0', ['D'] = '0', ['U'] = '0', ['I'] = '1', ['L'] = '1', ['T'] = '1', ['Z'] = '2', ['B'] = '8', ['S'] = '5', ['G'] = '6'
        };
        private static readonly Dictionary<char, char> ToLetter = new()
        {
            ['0'] = 'O', ['1'] = 'I', ['2'] = 'Z', ['8'] = 'B', ['5'] = 'S', ['6'] = 'G'
        };

        // The pairs recognisers most often swap, tried when a check-digit rules the line
        // out: not on the strength of the resemblance, but because the check-digit says
        // so, one of them or another.

        private static readonly (char, char)[] LookAlikes =
        {
            ('0', 'O'), ('1', 'I'), ('8', 'B'), ('5', 'S'), ('2', 'Z'), ('6', 'G')
        };

        // The zone of interest isn't known until a line matches, and a line only matches
        // once it starts with a document letter and the line below it has the right
        // length - so the place to look is the line, not the pattern spelled out of the length.

        public static MrzData Read(string text, int currentYear, IReadOnlyCollection<(char from, char to)> learned = null)
        {
            learned ??= System.Array.Empty<(char, char)>();

            if (string.IsNullOrWhiteSpace(text))
                return null;

            // A document carries a header above the zone and a declaration beneath it, and
            // the zone's own lines are the ones with the arrows and nothing lowercase or
            // punctuation in them. Whether a pair matched is the length of the lower line,
            // up to two fillers over, and for the top line the same or a shorter stretch
            // padded out with filler.
            List<string> lines = text.Split('\n').Select(Clean).Where(l => l.Length >= 5 && l.Contains('<') && l.All(IsZoneChar)).ToList();

            for (int i = 0; i < lines.Count; i++)
            {
                string top = lines[i];
                // Only the line directly below is tried as partner; a stray line between the two
                // breaks the pair.
                string next = i + 1 < lines.Count ? lines[i + 1] : null;

                // Tried in order TD3, TD1, TD2, and the first pair that fits wins; a 'P' or 'V'
                // top above a 36-wide line falls through to TD2.
                if ((top[0] == 'P' || top[0] == 'V') && next != null && Fits(next, 44) && Loose(top, 44, 10) is { } passport)
                    return Td3(Fix(passport, Td3Line1), FixDates(FixNumber(Fix(Cut(next, 44), Td3Line2), 0, learned), new[] { 13, 21 }, learned), currentYear);

                if ((top[0] == 'I' || top[0] == 'A' || top[0] == 'C') && next != null && Fits(next, 30) && Loose(top, 30, 15) is { } card)
                {
                    // A missing or too-short third line becomes all filler, so names come out
                    // empty instead of the read failing.
                    string extra = i + 2 < lines.Count ? Loose(lines[i + 2], 30, 5) : null;
                    // On cards the number sits in the top line at column five, so FixNumber runs
                    // there and the dates start at columns zero and eight.
                    return Td1(FixNumber(Fix(card, Td1Line1), 5, learned), FixDates(Fix(Cut(next, 30), Td1Line2), new[] { 0, 8 }, learned), Fix(extra ?? new string('<', 30), Td1Line3), currentYear);
                }

                // The middle size, thirty-six characters two lines to a block, read for any
                // of the document letters: older cards and the smaller visas carry it.
                if ((top[0] == 'A' || top[0] == 'C' || top[0] == 'I' || top[0] == 'P' || top[0] == 'V') && next != null && Fits(next, 36) && Loose(top, 36, 10) is { } badge)
                    return Td2(Fix(badge, Td2Line1), FixDates(FixNumber(Fix(Cut(next, 36), Td2Line2), 0, learned), new[] { 13, 21 }, learned), currentYear);
            }

            return null;
        }

        // A camera quickly gets three takes of the same zone and may come out right on
        // the second and wrong on the first, or the other way round: the reader reads
        // each take and the one that fits a document and checks out is what gets used,
        // the fewest check-digits wrong being the measure when none does.

        public static (MrzData Data, int Reading)? ReadBest(IEnumerable<string> readings, int currentYear, IReadOnlyCollection<(char from, char to)> learned = null)
        {
            (MrzData Data, int Reading)? best = null;

            int at = 0;
            foreach (string reading in readings)
            {
                MrzData data = Read(reading, currentYear, learned);

                // A later take replaces the kept one only with strictly fewer failed checks, so on
                // a tie the earlier take stays.
                if (data != null && (best == null || data.FailedChecks.Count < best.Value.Data.FailedChecks.Count))
                {
                    best = (data, at);
                    // The first take that checks out ends the search; later takes are never read.
                    if (data.ChecksValid)
                        break;
                }

                // The index counts every take, including ones that read as nothing, so it names
                // the position in the input.
                at++;
            }

            return best;
        }

        // One cheap pass, so a character recognised within each take the place
        // it could only be - a letter that belongs to a stretch of digits, a
        // zero in a stretch of letters. What it can't settle, the check-digit and
        // the swapping do.

        private static string Fix(string line, string pattern)
        {
            char[] c = line.ToCharArray();

            for (int i = 0; i < c.Length && i < pattern.Length; i++)
            {
                // Columns marked 'x' may hold either, so they're left untouched; a line longer
                // than its pattern keeps its surplus as read.
                if (pattern[i] == 'n' && ToDigit.TryGetValue(c[i], out char d))
                    c[i] = d;
                else if (pattern[i] == 'a' && ToLetter.TryGetValue(c[i], out char h))
                    c[i] = h;
            }

            return new string(c);
        }

        private static string FixNumber(string line, int start, IReadOnlyCollection<(char from, char to)> learned)
        {
            // The document number may hold letters and digits alike, so the look-alikes
            // are tried both ways, together with whatever swaps have been learned.
            return FixByCheck(line, start, 9, LookAlikes.SelectMany(p => new[] { (p.Item1, p.Item2), (p.Item2, p.Item1) }).Concat(learned).ToList());
        }

        private static string FixDates(string line, int[] starts, IReadOnlyCollection<(char from, char to)> learned)
        {
            // Dates are digits only, so only learned swaps from one digit to another are tried
            // there; with none learned the dates are left to Fix alone.
            var digits = learned.Where(p => char.IsAsciiDigit(p.from) && char.IsAsciiDigit(p.to)).ToList();
            if (digits.Count == 0) return line;
            return starts.Aggregate(line, (l, start) => FixByCheck(l, start, 6, digits));
        }

        // With the zone's own check-digit to meet: tried unchanged, and where it
        // doesn't check out one character at a time to each alternative it's been
        // seen mistaken for. The check-digit picks among those, so a swap that
        // belongs in the record is taken and one that doesn't isn't. Only where
        // it comes out one way is the line changed.

        private static string FixByCheck(string line, int start, int length, IReadOnlyList<(char from, char to)> swaps)
        {
            var field = line.Substring(start, length);
            var check = line[start + length];
            if (Check(field, check)) return line;

            var options = Enumerable.Range(0, length)
                .Select(i => swaps.Where(p => p.from == field[i] && p.to != field[i]).Select(p => p.to).Distinct().ToList())
                .ToList();
            var places = Enumerable.Range(0, length).Where(i => options[i].Count > 0).ToList();

            // More suspicious spots than this is a worse fit than none, and the
            // search below is exponential over them.
            if (places.Count > 8 || places.Count == 0) return line;

            var found = new List<(int swaps, string field)>();

            void Go(int at, char[] chars, int swapsSoFar)
            {
                // Caps the candidates at about sixty-five; with up to eight places and several
                // options each the tree can run to thousands of leaves, and past this cap the
                // result is ambiguous anyway.
                if (found.Count > 64) return;

                if (at == places.Count)
                {
                    var candidate = new string(chars);
                    // The untouched field already failed the check above, so a zero-swap leaf is
                    // skipped rather than counted as a fix.
                    if (swapsSoFar > 0 && Check(candidate, check))
                        found.Add((swapsSoFar, candidate));
                    return;
                }

                int i = places[at];
                char original = chars[i];

                // The unchanged character is tried first, then each swap, so every combination of
                // kept and swapped places is reached once; the character is put back after the
                // loop so the caller's array comes back as it went in.
                Go(at + 1, chars, swapsSoFar);

                foreach (char swapped in options[i])
                {
                    chars[i] = swapped;
                    Go(at + 1, chars, swapsSoFar + 1);
                }

                chars[i] = original;
            }

            Go(0, field.ToCharArray(), 0);

            int fewest = found.Count == 0 ? 0 : found.Min(f => f.swaps);
            var candidates = found.Where(f => f.swaps == fewest).Select(f => f.field).Distinct().ToList();
            // Only a single distinct field reached with the fewest swaps is taken; two different
            // fields tying at the same count leave the line as it was, since the check-digit can't
            // choose between them.
            if (candidates.Count != 1) return line;

            return line[..start] + candidates[0] + line[(start + length)..];
        }

        // Neither date can be taken for granted: a line whose other check-digit checks out is far
        // more likely read than guessed, but a reading can always come out shifted or misplaced
        // while the check-digit still adds up. A date that can't be read, or an expiry that isn't
        // after the birth, fails the record.

        private static void Dates(DateOnly? birth, DateOnly? expiry, List<string> failed)
        {
            // A missing date fails the record as well as an expiry on or before the birth.
            if (birth is not { } birth_ || expiry is not { } expiry_ || expiry_ <= birth_)
                failed.Add("dates");
        }

        // Recognisers put spaces and tabs into the zone and read its filler as a guillemet
        // or an angle bracket; all of that goes, and the line is read in capitals.

        private static string Clean(string line)
        {
            var clean = new StringBuilder(line.Length);

            foreach (char c in line.Trim().ToUpperInvariant())
            {
                if (c is '\t' or '\r' or ' ')
                    continue;

                clean.Append(c is '«' or '‹' or '〈' ? '<' : c);
            }

            return clean.ToString();
        }

        // A line of the given length, or up to two characters longer where the surplus
        // is nothing but filler.

        private static bool Fits(string line, int length) =>
            line.Length >= length && line.Length <= length + 2 && line.Take(length).All(IsZoneChar) && line.Skip(length).All(c => c == '<');

        private static string Cut(string line, int length) => line[..length];

        // A top line may lose its trailing filler to the recogniser: one at least this
        // long and still short of the length is padded out again.

        private static string Loose(string line, int length, int minimum)
        {
            if (Fits(line, length))
                return Cut(line, length);

            // Too short to trust, or long yet not fitting, which Fits already refused, gives no
            // line.
            if (line.Length < minimum || line.Length >= length)
                return null;

            return line.PadRight(length, '<');
        }

        private static MrzData Td3(string l1, string l2, int year)
        {
            var failed = new List<string>();
            string number = Field(l2, 0, 9, l2[9], "number", failed);
            string birth = Field(l2, 13, 6, l2[19], "birth", failed);
            string expiry = Field(l2, 21, 6, l2[27], "expiry", failed);

            // A visa carries no composite check-digit.
            if (l1[0] != 'V' && !Check(l2[..10] + l2[13..20] + l2[21..43], l2[43]))
                failed.Add("composite");

            var (surname, given) = Names(l1[5..]);
            DateOnly? born = Date(birth, year, true);
            DateOnly? expires = Date(expiry, year, false);
            Dates(born, expires, failed);

            return new MrzData(KindOf(l1[..2]), "TD3", Code(l1[..2]), Country(l1[2..5]), number, Country(l2[10..13]), surname, given, born, Sex(l2[20]), expires, failed.Count == 0, failed);
        }

        private static MrzData Td1(string l1, string l2, string l3, int year)
        {
            var failed = new List<string>();
            string number = Field(l1, 5, 9, l1[14], "number", failed);
            string birth = Field(l2, 0, 6, l2[6], "birth", failed);
            string expiry = Field(l2, 8, 6, l2[14], "expiry", failed);

            // The composite check runs over the whole first line after the code and country, and
            // over birth, expiry and their digits and the optional stretch of the second, skipping
            // sex and nationality.
            if (!Check(l1[5..30] + l2[..7] + l2[8..15] + l2[18..29], l2[29]))
                failed.Add("composite");

            var (surname, given) = Names(l3);
            DateOnly? born = Date(birth, year, true);
            DateOnly? expires = Date(expiry, year, false);
            Dates(born, expires, failed);

            return new MrzData(KindOf(l1[..2]), "TD1", Code(l1[..2]), Country(l1[2..5]), number, Country(l2[15..18]), surname, given, born, Sex(l2[7]), expires, failed.Count == 0, failed);
        }

        private static MrzData Td2(string l1, string l2, int year)
        {
            var failed = new List<string>();
            string number = Field(l2, 0, 9, l2[9], "number", failed);
            string birth = Field(l2, 13, 6, l2[19], "birth", failed);
            string expiry = Field(l2, 21, 6, l2[27], "expiry", failed);

            // A visa carries no composite check-digit.
            if (l1[0] != 'V' && !Check(l2[..10] + l2[13..20] + l2[21..35], l2[35]))
                failed.Add("composite");

            var (surname, given) = Names(l1[5..]);
            DateOnly? born = Date(birth, year, true);
            DateOnly? expires = Date(expiry, year, false);
            Dates(born, expires, failed);

            return new MrzData(KindOf(l1[..2]), "TD2", Code(l1[..2]), Country(l1[2..5]), number, Country(l2[10..13]), surname, given, born, Sex(l2[20]), expires, failed.Count == 0, failed);
        }

        // What the document is, from its code: 'P' passports, 'V' visas, the residence
        // permits by their own codes, and the remaining 'A', 'C' and 'I' cards.

        public static string KindOf(string code) => code switch
        {
            ['P', ..] => "passport",
            ['V', ..] => "visa",
            "IR" or "AR" or "CR" or "RP" => "residence-permit",
            ['A' or 'C' or 'I', ..] => "id-card",
            _ => "other"
        };

        // A field's own check-digit by the zone's rule: each of its characters read
        // as a value — a digit as itself, a letter as its place in the alphabet from
        // ten, a filler as zero — and weighted 7, 3, 1 across in turn. A recogniser
        // with a letter where a zero was, or the other way round, fails the check,
        // and that's the point: the card stops being trusted rather than believed.

        private static string Field(string line, int start, int length, char check, string name, List<string> failed)
        {
            var value = line.Substring(start, length);
            if (!Check(value, check)) failed.Add(name);
            // The trailing filler is stripped only after the check, which runs on the padded
            // field.
            return value.TrimEnd('<');
        }

        public static int CheckDigit(string value)
        {
            int[] weight = { 7, 3, 1 };
            int sum = 0;

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // A filler and anything outside capitals and digits count as zero. Example: "AB<"
                // weighs 10*7 + 11*3 + 0*1 = 103, check-digit 3.
                int v = ch is >= '0' and <= '9' ? ch - '0' : ch is >= 'A' and <= 'Z' ? ch - 'A' + 10 : 0;
                sum += v * weight[i % 3];
            }

            return sum % 10;
        }

        /// <summary>
        /// A filler in the check-digit position passes only when the field is all filler, the empty
        /// optional field; any other character there fails.
        /// </summary>
        private static bool Check(string value, char check) => check is >= '0' and <= '9' ? CheckDigit(value) == check - '0' : check == '<' && value.All(c => c == '<');

        // The zone is capitals, digits and fillers and nothing else.

        private static bool IsZoneChar(char c) => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '<';

        // The surname is the part before the first pair of fillers; a field without
        // that pair is read whole as the surname.

        private static (string Surname, string GivenNames) Names(string field)
        {
            string Words(string s) => string.Join(" ", s.Split('<', System.StringSplitOptions.RemoveEmptyEntries));

            int at = field.IndexOf("<<", System.StringComparison.Ordinal);
            string surname = at < 0 ? field : field[..at];
            // Whatever follows the double filler, further fillers included, is split into given
            // names; empty stretches disappear.
            string given = at < 0 ? "" : field[(at + 2)..];

            return (Words(surname), Words(given));
        }

        private static string Code(string code) => code.TrimEnd('<');

        // The country with its fillers taken out, and sex only where it's F or M.

        private static string Country(string code) => code.Replace('<', ' ').Trim();

        private static string Sex(char c) => c is 'F' or 'M' ? c.ToString() : null;

        // 'yymmdd' → a date, convention putting births in the century before where 2000 + the
        // year is later than the year of reading, since no one is born in the future. Expiry
        // dates are always put in this century.

        private static DateOnly? Date(string yymmdd, int currentYear, bool birth)
        {
            // The exact parse only screens out impossible dates such as a thirtieth of February;
            // its century is discarded and the one below is put in its place.
            if (!DateOnly.TryParseExact(yymmdd, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                || !int.TryParse(yymmdd[..2], NumberStyles.None, CultureInfo.InvariantCulture, out int yy)
                || !int.TryParse(yymmdd[2..4], NumberStyles.None, CultureInfo.InvariantCulture, out int mm)
                || !int.TryParse(yymmdd[4..], NumberStyles.None, CultureInfo.InvariantCulture, out int dd))
                return null;

            // Example with a reading year of 2024: "30" becomes 1930 for a birth, since 2030 is
            // later, but 2030 for an expiry; "24" is a 2024 birth.
            int century = birth ? 2000 + yy > currentYear ? 1900 : 2000 : 2000;

            try { return new DateOnly(century + yy, mm, dd); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        // A number's mask: every character but the last four. Numbers this
        // short are masked whole.

        public static string Mask(string number)
        {
            var n = (number ?? "").Trim();
            // Example: "AB1234567" becomes "*****4567"; four characters or fewer come back as
            // stars only, and null as empty.
            return n.Length > 4 ? new string('*', n.Length - 4) + n[^4..] : new string('*', n.Length);
        }
    }
}
