// Stand-in for the maker's framework (Rhea.Common): the extension methods the code calls on objects, strings and enums.
using System.Collections;
using System.ComponentModel;

namespace Rhea.Common;

public static class ObjectExtensions {
	/// <summary>True for null, DBNull, "" and empty collections.</summary>
	public static bool IsNullOrEmpty(this object value) => value switch {
		null or DBNull => true,
		string s => s.Length == 0,
		IEnumerable e => !e.GetEnumerator().MoveNext(),
		_ => false,
	};

	/// <summary>The value, or defaultValue when the value is null or empty.</summary>
	public static string IsNullOrEmpty(this string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;

	/// <summary>0 for null; otherwise Convert.ToInt32 (numbers, numeric strings, enums).</summary>
	public static int ToInt32(this object value) => value is null or DBNull ? 0 : Convert.ToInt32(value);

	/// <summary>"true"/"false" in any case, or "1"; anything else is false.</summary>
	public static bool ToBoolean(this object value) {
		var s = value?.ToString()?.Trim();
		return bool.TryParse(s, out var b) ? b : s == "1";
	}

	/// <summary>Type, message, inner exceptions and stack trace.</summary>
	public static string StackTraceMessage(this Exception ex) => ex.ToString();

	public static IEnumerable<T> WhereIF<T>(this IEnumerable<T> source, bool isWhere, Func<T, bool> predicate) => isWhere ? source.Where(predicate) : source;
}

public static class EnumHelper {
	/// <summary>The enum member for a stored number; also callable as EnumHelper.GetEnum&lt;T&gt;(n).</summary>
	public static T GetEnum<T>(this int value) where T : struct, Enum => (T)Enum.ToObject(typeof(T), value);

	public static int GetValue(this Enum value) => Convert.ToInt32(value);

	/// <summary>The member's [Description], else its name.</summary>
	public static string GetDesc(Enum value) {
		var name = value.ToString();
		var field = value.GetType().GetField(name);
		return field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description ?? name;
	}
}
