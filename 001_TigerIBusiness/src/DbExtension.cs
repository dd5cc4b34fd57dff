/*
 * Narrows SqlSugar queries by authorization codes before handing them to a further ByAuth overload
 * that takes a user id and the options from GetOptions. Each overload reads comma-separated
 * organisation, product and warehouse codes from an AuthOption and adds one Where per non-empty
 * code list, comparing it with the matching AUTH_ORG, AUTH_PROD or AUTH_WH value of the first
 * queried type T. A filter is only added when T has a public property of that name. The overloads
 * differ only in how many joined types the queryable carries, from one to twelve, and filters
 * apply to T alone.
 */
using Rhea.Common;

using SqlSugar;

using System.Reflection;

using Tiger.Model;

namespace Tiger.IBusiness;

public static partial class DbExtension {
	/// <summary>
	/// Single-table entry point, and the only overload that resolves OrgCode against CurOrg before
	/// filtering. The steps run in order: resolve the org code, add the org, product and warehouse
	/// filters, then delegate. Each Where returns a new queryable that is assigned back, so the
	/// filters accumulate and combine with AND. For example, OrgCode "A,B" and WhCode "W1" with an
	/// empty ProdCode keep rows whose AUTH_ORG is A or B and whose AUTH_WH is W1.
	/// </summary>
	public static ISugarQueryable<T> ByAuth<T>(this ISugarQueryable<T> queryable, AuthOption options) where T : iTableHasAuth, new() {
		// The value from IsNullOrEmpty(options.CurOrg) is written back into options.OrgCode, so
		// the org filter below reads this resolved value. The multi-table overloads do not do this
		// and use OrgCode as it arrives.
		options.OrgCode = options.OrgCode.IsNullOrEmpty(options.CurOrg);

		// The reflection lookup runs on the concrete type T and finds only public properties. If T
		// implements AUTH_ORG explicitly, the lookup returns null and no org filter is added, even
		// though the interface constraint is met. An empty or null OrgCode also skips the filter,
		// leaving the org dimension unrestricted.
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			// RemoveEmptyEntries drops blanks, so "A,,B," gives ["A","B"]. Entries are not
			// trimmed, so "A, B" gives "A" and " B", and " B" will not equal a stored "B". A
			// string made only of commas passes the emptiness check but yields an empty list. Any
			// over that list is false for every row, so the query returns nothing.
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			// The lambda is passed to SqlSugar's Where and compared against the AUTH_ORG value of
			// each row of T. The cast to iTableHasAuth gives the lambda access to that member. A
			// row passes when its code equals any entry in the list.
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		// The product filter follows the same rules as the org filter: skipped when ProdCode is
		// empty or T lacks a public AUTH_PROD, and everything filtered out when ProdCode holds
		// only commas. The list form from ToList is compared the same way as the array used for
		// orgs.
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		// The warehouse filter is the third and last of these checks and is ANDed with any org and
		// product filters already added.
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		// The remaining authorization step is delegated to another ByAuth overload with the user
		// id and the result of options.GetOptions(). It receives the queryable with the code
		// filters already attached.
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}


	/// <summary>
	/// Two-table overload with the same three filters as the single-table one. Unlike that
	/// overload, OrgCode is not resolved against CurOrg, so an empty OrgCode here adds no org
	/// filter. The reflection checks and the lambdas refer to T only, so the joined type T2 is not
	/// filtered on AUTH_* values.
	/// </summary>
	public static ISugarQueryable<T, T2> ByAuth<T, T2>(this ISugarQueryable<T, T2> queryable, AuthOption options) where T : iTableHasAuth, new() {
		// Because q is typed as T, each Where uses the single-type lambda form and constrains only
		// the first table of the join.
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		// It delegates with the same UserId and GetOptions arguments as the single-table overload,
		// and the delegated call receives the two-table queryable.
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Three-table version with the same steps. It filters on T only, leaves OrgCode unresolved,
	/// and ends in the matching three-type ByAuth with the user id.
	/// </summary>
	public static ISugarQueryable<T, T2, T3> ByAuth<T, T2, T3>(this ISugarQueryable<T, T2, T3> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Four-table version with the same org, product and warehouse filters on T. OrgCode is taken
	/// as given before delegation.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4> ByAuth<T, T2, T3, T4>(this ISugarQueryable<T, T2, T3, T4> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Five-table version. The three code filters apply to T only, and the joined types T2 to T5
	/// are passed through unchanged.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5> ByAuth<T, T2, T3, T4, T5>(this ISugarQueryable<T, T2, T3, T4, T5> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Six-table version with the same steps and no CurOrg fallback for OrgCode.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5, T6> ByAuth<T, T2, T3, T4, T5, T6>(this ISugarQueryable<T, T2, T3, T4, T5, T6> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Seven-table version. The filters use the same comma-split rules, so blank entries are
	/// dropped and untrimmed spaces stay part of a code.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7> ByAuth<T, T2, T3, T4, T5, T6, T7>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Eight-table version with the same filters on T, followed by the eight-type user-id overload.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8> ByAuth<T, T2, T3, T4, T5, T6, T7, T8>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Nine-table version with the same filters. A code string made only of commas still empties
	/// the result.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Ten-table version. Each filter is added only when its code is non-empty and T exposes the
	/// matching public AUTH_* property.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9, T10>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Eleven-table version with the same org, product and warehouse filtering on the first type.
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
	/// <summary>
	/// Twelve-table version, the widest arity here, with the same three filters on T and delegation
	/// with UserId and GetOptions().
	/// </summary>
	public static ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> ByAuth<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(this ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> queryable, AuthOption options) where T : iTableHasAuth, new() {
		if (!options.OrgCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_ORG)) != null) {
			var orgList = options.OrgCode.Split(",", StringSplitOptions.RemoveEmptyEntries);
			queryable = queryable.Where(q => orgList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_ORG));
		}
		if (!options.ProdCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_PROD)) != null) {
			var prodList = options.ProdCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => prodList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_PROD));
		}
		if (!options.WhCode.IsNullOrEmpty() && typeof(T).GetProperty(nameof(iTableHasAuth.AUTH_WH)) != null) {
			var whList = options.WhCode.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
			queryable = queryable.Where(q => whList.Any(authorization => authorization == ((iTableHasAuth)q).AUTH_WH));
		}
		return queryable.ByAuth(options.UserId, options.GetOptions());
	}
}
