using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// <summary>How per-client rows cross the pack boundary: identity and bookkeeping stay behind, ids are
/// swapped through a key map, and a row that still points at a client is not knowledge.</summary>
public static partial class KnowledgeRecords
{
    // Identity, never content.
    private static readonly string[] ClientBound =
        ["CustomerId", "PersonId", "FamilyId", "UploadId", "RecognitionId", "BulkIntakeId", "TrainingDocumentId"];

    // The learning loop's own bookkeeping, recounted by whoever learns with the document.
    private static readonly string[] Bookkeeping =
        ["ExamplesJson", "TimesUsed", "TimesApplied", "LastUsedAt"];

    /// <summary>A dropped property is not data: primary keys, shadow properties, client-bound ids,
    /// bookkeeping and who-did-it columns.</summary>
    public static bool IsDropped(IProperty p) =>
        p.IsPrimaryKey() || p.PropertyInfo is null
        || ClientBound.Contains(p.Name) || Bookkeeping.Contains(p.Name)
        || p.Name.EndsWith("ByName", StringComparison.Ordinal)
        || p.Name.EndsWith("ByUserId", StringComparison.Ordinal)
        || p.Name.EndsWith("UserId", StringComparison.Ordinal)
        || p.Name.EndsWith("Email", StringComparison.Ordinal);

    /// <summary>
    /// True when any client-bound id holds something other than an empty Guid or empty string; null
    /// counts as unset.
    /// </summary>
    public static bool IsClientBound(IEntityType type, object row) =>
        type.GetProperties().Any(p => ClientBound.Contains(p.Name) && p.PropertyInfo?.GetValue(row) is { } v && !IsEmpty(v));

    private static bool IsEmpty(object v) => v is Guid id ? id == Guid.Empty : v is string s && s.Length == 0;

    /// <summary>Every property that crosses the boundary, without the time columns.</summary>
    public static IEnumerable<IProperty> Compared(IEntityType type) =>
        type.GetProperties().Where(p => !IsDropped(p) && !IsTime(p.ClrType));

    private static bool IsTime(Type t) =>
        (Nullable.GetUnderlyingType(t) ?? t) is var u && (u == typeof(DateTimeOffset) || u == typeof(DateTime) || u == typeof(DateOnly));

    /// <summary>
    /// Returns null, despite the non-nullable signature, when any carried value cannot be written;
    /// callers must treat that as a row that does not cross.
    /// </summary>
    public static JsonObject Write(IEntityType type, object row, IReadOnlyDictionary<Guid,Guid> keys)
    {
        // Assumes a single Guid primary key that is present in the map; an unmapped key throws
        // rather than skipping the row.
        var pk = (Guid)type.FindPrimaryKey()!.Properties[0].PropertyInfo!.GetValue(row)!;
        // The outgoing key alone fixes the line's place in the pack.
        var json = new JsonObject { ["key"] = keys[pk].ToString("N") };

        foreach (var p in type.GetProperties().Where(p => !IsDropped(p)))
        {
            // One unwritable value voids the whole row, so no partial record ever reaches the
            // pack.
            if (!TryWriteValue(p.PropertyInfo!.GetValue(row), keys, out var node)) return null!;
            json[p.Name] = node;
        }

        return json;
    }

    private static bool TryWriteValue(object? value, IReadOnlyDictionary<Guid,Guid> keys, out JsonNode? node)
    {
        node = null;
        switch (value)
        {
            case null:
                return true;
            case string s: // text can hold an id too
            {
                var text = ReplaceIds(s, keys);
                if (text is null) return false;
                node = JsonValue.Create(text);
                return true;
            }
            // A Guid crosses only through the key map; an id outside it means the row still points
            // somewhere the pack cannot follow.
            case Guid g when keys.TryGetValue(g, out var from):
                node = JsonValue.Create(from.ToString("N"));
                return true;
            // The empty Guid stands for "unset" and is written as a JSON null.
            case Guid empty when empty == Guid.Empty:
                return true;
            case Guid:
                return false;
            // Times cross as a day only, so a date written at 23:30 +02:00 becomes the UTC day
            // before.
            case DateTimeOffset o: // pinned to a culture, wire-stable
                node = JsonValue.Create(o.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return true;
            case DateTime dt:
                node = JsonValue.Create(dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return true;
            case DateOnly d:
                node = JsonValue.Create(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return true;
            case Enum e:
                node = JsonValue.Create(e.ToString());
                return true;
            case bool b:
                node = JsonValue.Create(b);
                return true;
            case int i:
                node = JsonValue.Create(i);
                return true;
            // Wider and narrower integers all land as a JSON long; a ulong falls to the default
            // case and is dropped.
            case long or short or byte:
                node = JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return true;
            // Decimals become doubles and may lose precision, for example 0.1m reads back as
            // 0.1000000000000000055.
            case double or float or decimal:
                node = JsonValue.Create(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                return true;
            // Types not listed carry nothing and do not fail the row.
            default:
                return true; // a property with no value to carry
        }
    }

    /// <summary>Swaps every id in the text through <paramref name="keys"/>, keeping its format; an id
    /// that is not in the map voids the whole text (null).</summary>
    public static string? ReplaceIds(string text, IReadOnlyDictionary<Guid,Guid> keys)
    {
        var missing = false;
        var result = IdPattern().Replace(text, m =>
        {
            // The pattern can match hex that Guid parsing still rejects, and such text passes
            // unchanged.
            if (!Guid.TryParse(m.Value, out var id)) return m.Value;
            // The unmapped id is left in place here, but the flag voids the whole result
            // afterwards.
            if (!keys.TryGetValue(id, out var to)) { missing = true; return m.Value; }
            // The hyphenated "D" form stays hyphenated and the 32-digit "N" form stays plain, so
            // readers of the text see the shape they expect.
            return m.Value.Contains('-') ? to.ToString("D") : to.ToString("N");
        });
        return missing ? null : result;
    }

    /// <summary>The text with every id blanked out.</summary>
    public static string WithoutIds(string text) => IdPattern().Replace(text, " ");

    /// <summary>Builds a new row under a fresh key; every id read is swapped through <paramref name="keys"/>,
    /// and an id that is not in the map fails the row.</summary>
    public static object? Read(IEntityType type, JsonObject json, IReadOnlyDictionary<Guid,Guid> keys,
        out string? problem)
    {
        problem = null;
        var row = Activator.CreateInstance(type.ClrType)!;
        // The incoming key is never reused; every read row gets a fresh local key.
        type.FindPrimaryKey()!.Properties[0].PropertyInfo!.SetValue(row, Guid.NewGuid());

        foreach (var p in type.GetProperties().Where(p => !IsDropped(p)))
        {
            // An absent property keeps the CLR default from the constructor.
            if (!json.TryGetPropertyValue(p.Name, out var node)) continue;

            if (!TryReadValue(p, node, keys, out var value)) { problem = "value:" + p.Name; return null; }

            // An explicit null on a required property refuses the row instead of leaving the
            // default.
            if (value is null && !p.IsNullable) { problem = "missing:" + p.Name; return null; }

            p.PropertyInfo!.SetValue(row, value);
        }
        return row;
    }

    /// <summary>Fail closed: anything that does not fit the property as declared is refused.</summary>
    private static bool TryReadValue(IProperty p, JsonNode? node, IReadOnlyDictionary<Guid,Guid> keys,
        out object? value)
    {
        value = null;
        // JSON null reads as null; the caller decides whether the property allows it.
        if (node is null) return true;
        if (node is not JsonValue jv) return false;
        var t = Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType;
        try
        {
            if (t == typeof(string))
                return jv.TryGetValue<string>(out var s) && s.Length <= (p.GetMaxLength() ?? 8000)
                    && (ReplaceIds(s, keys) is { } text) && ((value = text) is not null || true);
            if (t == typeof(Guid))
                return jv.TryGetValue<string>(out var gv) && Guid.TryParse(gv, out var g)
                    && keys.TryGetValue(g, out var to) && ((value = to) is not null || true);
            if (t == typeof(DateTimeOffset) || t == typeof(DateTime) || t == typeof(DateOnly))
            {
                if (!jv.TryGetValue<string>(out var dv) || !DateOnly.TryParseExact(dv, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var day))
                    return false;
                // The day is taken as midnight UTC, so DateTime values come back with Kind set to
                // UTC.
                var o = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
                value = t == typeof(DateOnly) ? day : t == typeof(DateTime) ? o.UtcDateTime : (object)o;
                return true;
            }
            if (t.IsEnum) // pin it by a name, never by numeric value
            {
                return jv.TryGetValue<string>(out var ev) && Enum.TryParse(t, ev, false, out var e)
                    && Enum.IsDefined(t, e) && !int.TryParse(ev, out _)
                    && ((value = e) is not null || true);
            }
            if (t == typeof(bool)) return jv.TryGetValue<bool>(out var b) && ((value = b) is not null || true);
            if (t == typeof(int)) return jv.TryGetValue<int>(out var i) && ((value = i) is not null || true);
            // NaN and infinities are refused. Long, short and byte read as a JSON long; decimal and
            // float read as a double; a value outside the declared type is refused.
            if (t == typeof(double)) return jv.TryGetValue<double>(out var d) && double.IsFinite(d)
                && ((value = d) is not null || true);
            if (t == typeof(long)) return jv.TryGetValue<long>(out var l) && ((value = l) is not null || true);
            if (t == typeof(short) || t == typeof(byte)) return jv.TryGetValue<long>(out var n)
                && ((value = t == typeof(short) ? checked((short)n) : (object)checked((byte)n)) is not null || true);
            if (t == typeof(float) || t == typeof(decimal)) return jv.TryGetValue<double>(out var f) && double.IsFinite(f)
                && ((value = t == typeof(float) ? checked((float)f) : (object)(decimal)f) is not null || true);
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException)
        {
            return false;
        }
        // An unhandled type reads as nothing and does not fail the row.
        return true; // a CLR type with nothing to set
    }

    /// <summary>The packs' own equality - one definition, so neither side grows its own.</summary>
    public static bool Same(IEntityType type, object a, object b) =>
        Compared(type).All(p => Equals(p.PropertyInfo!.GetValue(a), p.PropertyInfo.GetValue(b)));

    /// <summary>A lesson's own values; keys and bookkeeping keep what they hold.</summary>
    public static void CopyLesson(IEntityType type, object from, object to)
    {
        // Time columns are left out along with keys and bookkeeping, so the target keeps its own
        // dates.
        foreach (var p in Compared(type))
            p.PropertyInfo!.SetValue(to, p.PropertyInfo.GetValue(from));
    }

    // Ids in the hyphenated 36-char form or as 32 hex digits, not part of a longer hex run.
    [GeneratedRegex(@"(?<![0-9a-fA-F-])(?:[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}|[0-9a-fA-F]{32})(?![0-9a-fA-F-])", RegexOptions.None, 1000)]
    private static partial Regex IdPattern();

}
