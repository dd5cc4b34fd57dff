// Stand-in for SqlSugar (the ORM, not served by any registry): queries. String conditions go into the SQL text;
// expression predicates, joins, projections, ordering by expression and aggregates run in memory on the rows read.
using System.Data;
using System.Linq.Expressions;

namespace SqlSugar;

public interface ISugarQueryable<T> {
	ISugarQueryable<T> AS(string tableName);
	ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
	ISugarQueryable<T> Where(string whereString, object parameters = null);
	ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);
	ISugarQueryable<T> WhereIF(bool isWhere, string whereString);
	ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
	ISugarQueryable<T> OrderByIF(bool isOrderBy, string orderFields);
	ISugarQueryable<T> Distinct();
	ISugarQueryable<T> TranLock(DbLockType lockType);
	ISugarQueryable<T> IncludesAllFirstLayer();
	List<T> ToList();
	Task<List<T>> ToListAsync();
	DataTable ToDataTable();
	T First();
	Task<T> FirstAsync();
	T Single();
	bool Any();
	bool Any(Expression<Func<T, bool>> expression);
	Task<bool> AnyAsync();
	int Count();
	Task<int> CountAsync();
	TResult Max<TResult>(Expression<Func<T, TResult>> expression);
}

internal class SugarQueryable<T> : ISugarQueryable<T> {
	readonly SqlSugarClient db;
	readonly Func<List<T>> source; // rows of a projection, instead of a table
	string from;
	readonly List<string> wheres = [], orders = [];
	internal readonly List<SugarParameter> Pars = [];
	readonly List<Func<T, bool>> filters = [];
	readonly List<(Func<T, object> key, bool desc)> sorts = [];
	bool distinct, forUpdate, include;

	public SugarQueryable(SqlSugarClient db, string from) { this.db = db; this.from = from; }
	public SugarQueryable(SqlSugarClient db, Func<List<T>> source) { this.db = db; this.source = source; }

	internal bool HasFilters => filters.Count > 0;
	internal string WhereSql => wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", wheres.Select(w => $"({w})"));
	string Sql(string select) => $"SELECT {select} FROM {from}{WhereSql}"
		+ (orders.Count == 0 ? "" : " ORDER BY " + string.Join(",", orders))
		+ (forUpdate && db.IsMySql ? " FOR UPDATE" : "");

	internal ISugarQueryable<T> AddWhere(string whereString, object parameters) {
		wheres.Add(whereString);
		Pars.AddRange(SqlSugarClient.ToParameters(parameters));
		return this;
	}

	public ISugarQueryable<T> AS(string tableName) { from = SqlSugarClient.Q(tableName); return this; }
	public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression) { filters.Add(expression.Compile()); return this; }
	public ISugarQueryable<T> Where(string whereString, object parameters = null) => string.IsNullOrWhiteSpace(whereString) ? this : AddWhere(whereString, parameters);
	public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;
	public ISugarQueryable<T> WhereIF(bool isWhere, string whereString) => isWhere ? Where(whereString) : this;
	public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc) {
		sorts.Add((expression.Compile(), type == OrderByType.Desc));
		return this;
	}
	public ISugarQueryable<T> OrderByIF(bool isOrderBy, string orderFields) {
		if (isOrderBy) orders.Add(orderFields);
		return this;
	}
	public ISugarQueryable<T> Distinct() { distinct = true; return this; }
	/// <summary>
	/// The lock type is ignored and only MySQL gets FOR UPDATE, so on other databases the rows are
	/// read without a lock, unlike SqlSugar.
	/// </summary>
	public ISugarQueryable<T> TranLock(DbLockType lockType) { forUpdate = true; return this; }
	public ISugarQueryable<T> IncludesAllFirstLayer() { include = true; return this; }

	public List<T> ToList() {
		var rows = source != null ? source() : db.Read(typeof(T), Sql(distinct ? "DISTINCT *" : "*"), Pars.ToArray()).Cast<T>();
		var q = rows.Where(r => filters.All(f => f(r)));
		IOrderedEnumerable<T> sorted = null;
		// Expression sorts are applied after the SQL ORDER BY from OrderByIF, so they always take
		// precedence and the string order only breaks ties, whatever order the calls came in;
		// SqlSugar keeps the calls' order.
		foreach (var (key, desc) in sorts)
			sorted = sorted == null ? (desc ? q.OrderByDescending(key) : q.OrderBy(key)) : (desc ? sorted.ThenByDescending(key) : sorted.ThenBy(key));
		q = sorted ?? q;
		if (source != null && distinct) q = q.Distinct();
		var list = q.ToList();
		if (include) db.Include(list);
		return list;
	}
	public Task<List<T>> ToListAsync() => Task.Run(ToList);
	/// <summary>
	/// Only the string conditions and the string order reach this SQL: expression filters and
	/// sorts, Distinct and a projection's rows are ignored here, unlike SqlSugar, where ToDataTable
	/// applies the whole query.
	/// </summary>
	public DataTable ToDataTable() => db.Run(Sql("*"), Pars.ToArray(), cmd => {
		using var r = cmd.ExecuteReader();
		var table = new DataTable();
		table.Load(r);
		return table;
	});
	public T First() => ToList().FirstOrDefault();
	public Task<T> FirstAsync() => Task.Run(First);
	public T Single() => ToList().SingleOrDefault();
	public bool Any() => Count() > 0;
	public bool Any(Expression<Func<T, bool>> expression) => Where(expression).Any();
	public Task<bool> AnyAsync() => Task.Run(Any);
	// Counted by the database when nothing is left to apply in memory.
	public int Count() => source == null && filters.Count == 0 && !distinct
		? Convert.ToInt32(db.Run(Sql("COUNT(*)"), Pars.ToArray(), c => c.ExecuteScalar()))
		: ToList().Count;
	public Task<int> CountAsync() => Task.Run(Count);
	public TResult Max<TResult>(Expression<Func<T, TResult>> expression) => ToList().Select(expression.Compile()).DefaultIfEmpty().Max();
}

/// <summary>The ON part of a join: `new JoinQueryInfos(JoinType.Inner, a.X == b.Y)`.</summary>
public class JoinQueryInfos(JoinType joinType, bool joinWhere) {
	public JoinType JoinType => joinType;
	public bool JoinWhere => joinWhere;
}

public interface ISugarQueryable<T, T2> {
	ISugarQueryable<T, T2> Where(Expression<Func<T, bool>> expression);
	ISugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> expression);
	ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> expression);
}

/// <summary>An inner join of two tables, done in memory on both tables' rows.</summary>
internal class JoinQueryable<T, T2>(SqlSugarClient db, Func<T, T2, JoinQueryInfos> join) : ISugarQueryable<T, T2> {
	readonly List<Func<T, T2, bool>> filters = [];

	public ISugarQueryable<T, T2> Where(Expression<Func<T, bool>> expression) {
		var f = expression.Compile();
		filters.Add((a, _) => f(a));
		return this;
	}
	public ISugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> expression) { filters.Add(expression.Compile()); return this; }
	public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> expression) {
		var project = expression.Compile();
		return new SugarQueryable<TResult>(db, () => {
			var right = db.Queryable<T2>().ToList();
			// The JoinType is ignored and every join is inner, so with JoinType.Left a left row
			// with no match is dropped, where SqlSugar keeps it with empty right-side values.
			return db.Queryable<T>().ToList().SelectMany(a => right.Where(b => join(a, b).JoinWhere && filters.All(f => f(a, b))).Select(b => project(a, b))).ToList();
		});
	}
}

// Wider joins: only named by the ByAuth overloads in Tiger.IBusiness.DbExtension.
public interface ISugarQueryable<T, T2, T3> { ISugarQueryable<T, T2, T3> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4> { ISugarQueryable<T, T2, T3, T4> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5> { ISugarQueryable<T, T2, T3, T4, T5> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5, T6> { ISugarQueryable<T, T2, T3, T4, T5, T6> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5, T6, T7> { ISugarQueryable<T, T2, T3, T4, T5, T6, T7> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8> { ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9> { ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10> { ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> { ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> Where(Expression<Func<T, bool>> expression); }
public interface ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> { ISugarQueryable<T, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> Where(Expression<Func<T, bool>> expression); }

/// <summary>Builds a predicate from And/Or parts, for Where and Deleteable/Updateable.Where.</summary>
public static class Expressionable {
	public static Expressionable<T> Create<T>() where T : class, new() => new();
}

public class Expressionable<T> where T : class, new() {
	Expression<Func<T, bool>> exp;
	public Expressionable<T> And(Expression<Func<T, bool>> expression) => Join(Expression.AndAlso, expression);
	public Expressionable<T> Or(Expression<Func<T, bool>> expression) => Join(Expression.OrElse, expression);
	public Expression<Func<T, bool>> ToExpression() => exp ?? (_ => true);

	Expressionable<T> Join(Func<Expression, Expression, BinaryExpression> op, Expression<Func<T, bool>> next) {
		var p = Expression.Parameter(typeof(T));
		exp = exp == null ? next : Expression.Lambda<Func<T, bool>>(op(Expression.Invoke(exp, p), Expression.Invoke(next, p)), p);
		return this;
	}
}
