// Stand-in for the maker's framework (Rhea.Common): paging and query envelopes, and the ByAuth/ToPage query extensions.
using SqlSugar;

namespace Rhea.Common;

/// <summary>One page of rows; pageIndex counts from 1.</summary>
public class PageAble<T> {
	public int pageIndex { get; set; }
	public int pageSize { get; set; }
	public int draw { get; set; }
	public string sqlcmd { get; set; }
	public List<T> data { get; set; }
}

public class QueryAble<T> {
	public string where { get; set; }
	public string order { get; set; }
	public PageAble<T> page { get; set; }
	public List<T> Items { get; set; }
}

public class UpdateAble<T> {
	public List<T> Items { get; set; }
	public string[] UpdateColumnList { get; set; }
}

public static class SugarQueryableExtensions {
	public static PageAble<T> ToPage<T>(this ISugarQueryable<T> queryable, int pageIndex, int pageSize) => new() {
		pageIndex = pageIndex,
		pageSize = pageSize,
		data = queryable.ToList().Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList()
	};
	public static Task<PageAble<T>> ToPageAsync<T>(this ISugarQueryable<T> queryable, int pageIndex, int pageSize) => Task.Run(() => queryable.ToPage(pageIndex, pageSize));

	// The user's further permission rules: none beyond the code filters Tiger.IBusiness.DbExtension.ByAuth applies.
	public static ISugarQueryable<T> ByAuth<T>(this ISugarQueryable<T> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2> ByAuth<T, T2>(this ISugarQueryable<T, T2> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3> ByAuth<T, T2, T3>(this ISugarQueryable<T, T2, T3> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4> ByAuth<T, T2, T3, T4>(this ISugarQueryable<T, T2, T3, T4> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5> ByAuth<T, T2, T3, T4, T5>(this ISugarQueryable<T, T2, T3, T4, T5> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5, T6> ByAuth<T, T2, T3, T4, T5, T6>(this ISugarQueryable<T, T2, T3, T4, T5, T6> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7> ByAuth<T, T2, T3, T4, T5, T6, T7>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8> ByAuth<T, T2, T3, T4, T5, T6, T7, T8>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9, T10>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> q, string userId, AuthOption options) => q;
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> q, string userId, AuthOption options) => q;
}
