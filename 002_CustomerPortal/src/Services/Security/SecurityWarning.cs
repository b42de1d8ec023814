namespace CustomerPortal.Services.Security;
/// <summary>
/// What a security statement is made of: the key to look up, and the parts that slot into
/// its placeholders ({0}, {1}).
/// </summary>
public sealed record SecurityText(string Text, params string[] Args)
{
    public const char KeysMark = '@';
    public const string KeySeparator = "|";
    
	/// <summary>
	/// A key on its own, with no arguments.
	/// </summary>
	public static implicit operator SecurityText(string text) => new(text);

	/// <summary>
	/// An argument carried as keys rather than as already-translated text, so that it is
	/// shown in whichever language the statement is shown in.
	/// </summary>
	public static string Keys(IEnumerable<string> keys) => KeysMark + string.Join(KeySeparator, keys);

	public static string Show(string argument, Func<string, string> translate)
        => argument.Length > 0 && argument[0] == KeysMark
            ? string.Join(", ", argument[1..].Split(KeySeparator).Select(translate))
            : argument;

	/// <summary>
	/// The statement in the localizer's language, with keyed arguments translated as well.
	/// </summary>
	public string Format(Microsoft.Extensions.Localization.IStringLocalizer L)
		=> L[Text, Args.Select(a => Show(a, k => L[k].Value)).ToArray()].Value;
}

/// <summary>
/// A warning somebody accepted: the reason, who accepted it and when.
/// </summary>
public sealed record SecurityAcceptance(string Reason, string By, DateTimeOffset At);
