// Stand-in for SqlSugar (the ORM, not served by any registry): inserts, updates, deletes and upserts of mapped entities.
using System.Linq.Expressions;
using static SqlSugar.SqlSugarClient;

namespace SqlSugar;

public class Insertable<T> where T : class, new() {
	readonly SqlSugarClient db;
	readonly List<T> items;
	internal Insertable(SqlSugarClient db, List<T> items) { this.db = db; this.items = items; }

	public int ExecuteCommand() {
		var info = EntityInfo.Get(typeof(T));
		var cols = info.Columns.Where(c => !c.IsIdentity).ToList();
		var head = $"INSERT INTO {Q(info.Table)} ({string.Join(",", cols.Select(c => Q(c.Name)))}) VALUES ";
		// Many rows per statement, kept under SQLite's limit of 32766 parameters.
		return db.ExecAll(items.Chunk(Math.Max(1, 30000 / cols.Count)).Select(rows => {
			var ps = new List<SugarParameter>();
			return (head + string.Join(",", rows.Select(e => "(" + string.Join(",", cols.Select(c => P(ps, c.Get(e)))) + ")")), ps);
		}).ToList());
	}
	public Task<int> ExecuteCommandAsync() => Task.Run(ExecuteCommand);
}

/// <summary>Updates the given entities by key (the primary key, or Storageable's WhereColumns), or with
/// SetColumns the rows that Where selects.</summary>
public class Updateable<T> where T : class, new() {
	readonly SqlSugarClient db;
	readonly List<T> items;
	readonly List<ColumnInfo> keys;
	readonly EntityInfo info = EntityInfo.Get(typeof(T));
	readonly SugarQueryable<T> query;
	readonly List<(ColumnInfo col, object value)> sets = [];
	readonly List<string> ignore = [];
	string[] only;

	internal Updateable(SqlSugarClient db, List<T> items, List<ColumnInfo> keys = null) {
		this.db = db;
		this.items = items;
		this.keys = keys;
		query = new SugarQueryable<T>(db, Q(info.Table));
	}

	public Updateable<T> UpdateColumns(Expression<Func<T, object>> columns) => UpdateColumns(Names(columns).ToArray());
	public Updateable<T> UpdateColumns(params string[] columns) { only = columns; return this; }
	public Updateable<T> IgnoreColumns(Expression<Func<T, object>> columns) { ignore.AddRange(Names(columns)); return this; }
	/// <summary>`t => t.COL == value` sets COL to value.</summary>
	public Updateable<T> SetColumns(Expression<Func<T, bool>> columns) {
		var eq = (BinaryExpression)columns.Body;
		var member = (MemberExpression)(eq.Left is UnaryExpression u ? u.Operand : eq.Left);
		// The right side is compiled and run once as a constant, so unlike SqlSugar it cannot
		// refer to the row's own columns, as in t => t.A == t.A + 1.
		sets.Add((info.Column(member.Member.Name), Expression.Lambda(eq.Right).Compile().DynamicInvoke()));
		return this;
	}
	public Updateable<T> Where(Expression<Func<T, bool>> expression) { query.Where(expression); return this; }

	public int ExecuteCommand() {
		var keys = this.keys ?? info.KeyColumns;
		var table = Q(info.Table);
		if (sets.Count > 0) {
			// SqlSugar turns SetColumns and Where into one UPDATE with that condition; this stub
			// reads the matching rows first and updates them by key, so it needs a primary key.
			var rows = query.ToList();
			if (rows.Count == 0) return 0;
			var ps = new List<SugarParameter>();
			var set = string.Join(",", sets.Select(s => $"{Q(s.col.Name)}={P(ps, s.value)}"));
			return db.Exec($"UPDATE {table} SET {set} WHERE {KeyWhere(rows.Select(r => KeyOf(r, keys)), keys, ps)}", ps);
		}
		bool Named(ColumnInfo c, IEnumerable<string> names) => names.Any(n => n.Equals(c.Name, StringComparison.OrdinalIgnoreCase) || n.Equals(c.Prop.Name, StringComparison.OrdinalIgnoreCase));
		var cols = info.Columns.Where(c => !keys.Contains(c) && (only == null || Named(c, only)) && !Named(c, ignore)).ToList();
		return db.ExecAll(items.Select(e => {
			var ps = new List<SugarParameter>();
			var set = string.Join(",", cols.Select(c => $"{Q(c.Name)}={P(ps, c.Get(e))}"));
			return ($"UPDATE {table} SET {set} WHERE {KeyWhere([KeyOf(e, keys)], keys, ps)}", ps);
		}).ToList());
	}
	public Task<int> ExecuteCommandAsync() => Task.Run(ExecuteCommand);
}

/// <summary>Physical deletes: by key (entity, list, In), by string condition, or of the rows an expression selects.</summary>
public class Deleteable<T> where T : class, new() {
	readonly SqlSugarClient db;
	readonly EntityInfo info = EntityInfo.Get(typeof(T));
	readonly SugarQueryable<T> query;
	List<object[]> keyValues;

	internal Deleteable(SqlSugarClient db) {
		this.db = db;
		query = new SugarQueryable<T>(db, Q(info.Table));
	}

	public Deleteable<T> Where(Expression<Func<T, bool>> expression) { query.Where(expression); return this; }
	public Deleteable<T> Where(string whereString) { query.AddWhere(whereString, null); return this; }
	public Deleteable<T> Where(T deleteObj) => Where(new List<T> { deleteObj });
	public Deleteable<T> Where(List<T> deleteObjs) => ByKeys(deleteObjs.Select(e => KeyOf(e, info.KeyColumns)));
	public Deleteable<T> In<PkType>(PkType[] primaryKeyValues) => ByKeys(primaryKeyValues.Select(v => new object[] { v }));
	Deleteable<T> ByKeys(IEnumerable<object[]> values) { (keyValues ??= []).AddRange(values); return this; }

	public int ExecuteCommand() {
		var table = Q(info.Table);
		// With string conditions only (or none: every row) one DELETE does it; otherwise rows are picked first.
		if (keyValues == null && !query.HasFilters) return db.Exec($"DELETE FROM {table}{query.WhereSql}", query.Pars);
		var keys = info.KeyColumns;
		// Unlike SqlSugar, which deletes with the expression's own WHERE, rows matched by an
		// expression are read first and deleted by key, which needs a primary key.
		var values = keyValues ?? query.ToList().Select(e => KeyOf(e, keys)).ToList();
		if (values.Count == 0) return 0;
		var ps = new List<SugarParameter>();
		return db.Exec($"DELETE FROM {table} WHERE {KeyWhere(values, keys, ps)}", ps);
	}
	public Task<int> ExecuteCommandAsync() => Task.Run(ExecuteCommand);
}

/// <summary>Upsert (also Saveable): rows whose key (primary key or WhereColumns) exists are updated, the others inserted.</summary>
public class Storageable<T> where T : class, new() {
	readonly SqlSugarClient db;
	readonly List<T> items;
	readonly Action<T, bool> stamp;
	List<ColumnInfo> keys;

	/// <param name="stamp">called for each row once split, with true for an insert and false for an update</param>
	public Storageable(SqlSugarClient db, List<T> items, Action<T, bool> stamp = null) {
		this.db = db;
		this.items = items;
		this.stamp = stamp;
	}

	public Storageable<T> WhereColumns(Expression<Func<T, object>> columns) {
		keys = Names(columns).Select(EntityInfo.Get(typeof(T)).Column).ToList();
		return this;
	}

	public StorageableResult<T> ToStorage() {
		var info = EntityInfo.Get(typeof(T));
		var keys = this.keys ?? info.KeyColumns;
		List<T> insert = [], update = [];
		foreach (var e in items) {
			var ps = new List<SugarParameter>();
			var exists = db.Scalar($"SELECT COUNT(*) FROM {Q(info.Table)} WHERE {KeyWhere([KeyOf(e, keys)], keys, ps)}", ps) > 0;
			(exists ? update : insert).Add(e);
			stamp?.Invoke(e, !exists);
		}
		return new StorageableResult<T>(new Insertable<T>(db, insert), new Updateable<T>(db, update, keys));
	}

	public int ExecuteCommand() {
		var result = ToStorage();
		return result.AsInsertable.ExecuteCommand() + result.AsUpdateable.ExecuteCommand();
	}
	public Task<int> ExecuteCommandAsync() => Task.Run(ExecuteCommand);
}

public class StorageableResult<T>(Insertable<T> insertable, Updateable<T> updateable) where T : class, new() {
	public Insertable<T> AsInsertable => insertable;
	public Updateable<T> AsUpdateable => updateable;
}
