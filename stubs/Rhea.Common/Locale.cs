// Stand-in for the maker's framework (Rhea.Common): the language settings and the localized message.
namespace Rhea.Common;

/// <summary>Set once at start (BizConfig.InitConfig): key -> (locale such as "zh-CN" -> text).</summary>
public static class Language {
	public static string Default { get; set; } = "zh-CN";
	public static Dictionary<string, Dictionary<string, string>> Dictionary { get; set; } = new();
}

/// <summary>A message key with its format arguments; the text is looked up when asked for.</summary>
public class Locale {
	readonly string key;
	readonly object[] args;

	public Locale(string key, params object[] args) {
		this.key = key;
		this.args = args ?? [];
	}

	/// <summary>The text for the language (matched ignoring case), else the key itself, formatted with the arguments.</summary>
	public string this[string language] {
		get {
			string text = null;
			if (key != null && Language.Dictionary?.TryGetValue(key, out var texts) == true)
				text = texts.FirstOrDefault(p => string.Equals(p.Key, language, StringComparison.OrdinalIgnoreCase)).Value;
			text = text.IsNullOrEmpty() ? key : text;
			return args.Length == 0 || text == null ? text : string.Format(text, args);
		}
	}

	public string Default() => this[Language.Default];
}
