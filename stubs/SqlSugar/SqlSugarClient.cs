// Stand-in for SqlSugar (the ORM, not served by any registry): the client, its settings, Ado, Aop, mapping and command execution over ADO.NET.
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace SqlSugar;

public enum DbType { MySql, Sqlite, Oracle }
public enum DbLockType { Wait }
public enum OrderByType { Asc, Desc }
public enum JoinType { Inner }

public class ConnMoreSettings {
	public DateTime? DbMinDate { get; set; }
}

public class ConnectionConfig {
	public string ConnectionString { get; set; }
	public DbType DbType { get; set; }
	/// <summary>
	/// Never read in this stub, which disposes each connection after its command unless a
	/// transaction is open; in SqlSugar, false keeps the connection open.
	/// </summary>
	public bool IsAutoCloseConnection { get; set; }
	public ConnMoreSettings MoreSettings { get; set; }
}

public class SugarParameter {
	public SugarParameter(string name, object value) {
		ParameterName = name;
		Value = value;
		DbType = value switch {
			short => System.Data.DbType.Int16, int => System.Data.DbType.Int32, long => System.Data.DbType.Int64,
			float => System.Data.DbType.Single, double => System.Data.DbType.Double, decimal => System.Data.DbType.Decimal,
			DateTime => System.Data.DbType.DateTime, bool => System.Data.DbType.Boolean, byte[] => System.Data.DbType.Binary,
			_ => System.Data.DbType.String
		};
	}
	public string ParameterName { get; set; }
	public object Value { get; set; }
	public System.Data.DbType DbType { get; set; }
	public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
}

/// <summary>Hooks every command passes through, in this order: OnExecutingChangeSql, OnLogExecuting, then OnLogExecuted or OnError.</summary>
public class AopProvider {
	public Func<string, SugarParameter[], KeyValuePair<string, SugarParameter[]>> OnExecutingChangeSql { get; set; }
	public Action<string, SugarParameter[]> OnLogExecuting { get; set; }
	public Action<string, SugarParameter[]> OnLogExecuted { get; set; }
	public Action<Exception> OnError { get; set; }
}

/// <summary>Plain SQL and stored procedures; output parameters are written back into SugarParameter.Value.</summary>
public class AdoProvider {
	readonly SqlSugarClient db;
	readonly bool proc;
	internal AdoProvider(SqlSugarClient db, bool proc) { this.db = db; this.proc = proc; }
	public int CommandTimeOut { get => db.Timeout; set => db.Timeout = value; }
	public AdoProvider UseStoredProcedure() => new(db, true);
	public SugarParameter[] GetParameters(object parameters) => SqlSugarClient.ToParameters(parameters);
	public int ExecuteCommand(string sql, params SugarParameter[] parameters) => db.Run(sql, parameters, c => c.ExecuteNonQuery(), proc);
	public int ExecuteCommand(string sql, List<SugarParameter> parameters) => ExecuteCommand(sql, parameters.ToArray());
	public Task<int> ExecuteCommandAsync(string sql, params SugarParameter[] parameters) => Task.Run(() => ExecuteCommand(sql, parameters));
	public Task<int> ExecuteCommandAsync(string sql, List<SugarParameter> parameters) => Task.Run(() => ExecuteCommand(sql, parameters));
	public List<T> SqlQuery<T>(string sql, params SugarParameter[] parameters) => db.Read(typeof(T), sql, parameters, proc).Cast<T>().ToList();
}

public class ContextMethods {
	/// <summary>
	/// Serializes with System.Text.Json, unlike SqlSugar, whose default serializer is
	/// Newtonsoft.Json, so the JSON text can differ.
	/// </summary>
	public string SerializeObject(object value) => JsonSerializer.Serialize(value);
	public void PageEach<T>(IEnumerable<T> pageItems, int pageSize, Action<List<T>> action) {
		foreach (var page in pageItems.Chunk(pageSize)) action(page.ToList());
	}
}

public class SqlSugarClient {
	DbConnection tranConn;
	DbTransaction tran;
	internal int Timeout = 30;

	public SqlSugarClient(ConnectionConfig config) {
		CurrentConnectionConfig = config;
		Ado = new AdoProvider(this, false);
	}

	public ConnectionConfig CurrentConnectionConfig { get; }
	public AdoProvider Ado { get; }
	public AopProvider Aop { get; } = new();
	public ContextMethods Utilities { get; } = new();
	protected bool InTran => tran != null;
	internal bool IsMySql => CurrentConnectionConfig.DbType == DbType.MySql;

	public ISugarQueryable<T> Queryable<T>() => new SugarQueryable<T>(this, Q(EntityInfo.Get(typeof(T)).Table));
	public ISugarQueryable<ExpandoObject> Queryable(string tableName, string shortName) => new SugarQueryable<ExpandoObject>(this, $"{Q(tableName)} {shortName}");
	public ISugarQueryable<T, T2> Queryable<T, T2>(Expression<Func<T, T2, JoinQueryInfos>> joinExpression) => new JoinQueryable<T, T2>(this, joinExpression.Compile());
	public ISugarQueryable<T> SqlQueryable<T>(string sql) where T : class, new() => new SugarQueryable<T>(this, $"({sql}) sq");

	public Insertable<T> Insertable<T>(T insertObj) where T : class, new() => new(this, [insertObj]);
	public Insertable<T> Insertable<T>(List<T> insertObjs) where T : class, new() => new(this, insertObjs);
	public Updateable<T> Updateable<T>() where T : class, new() => new(this, []);
	public Updateable<T> Updateable<T>(T updateObj) where T : class, new() => new(this, [updateObj]);
	public Updateable<T> Updateable<T>(List<T> updateObjs) where T : class, new() => new(this, updateObjs);
	public Deleteable<T> Deleteable<T>() where T : class, new() => new(this);
	public Deleteable<T> Deleteable<T>(T deleteObj) where T : class, new() => new Deleteable<T>(this).Where(deleteObj);
	public Storageable<T> Storageable<T>(T data) where T : class, new() => new(this, [data]);
	public Storageable<T> Storageable<T>(List<T> dataList) where T : class, new() => new(this, dataList);
	public Storageable<T> Saveable<T>(T saveObject) where T : class, new() => new(this, [saveObject]);
	public Storageable<T> Saveable<T>(List<T> saveObjects) where T : class, new() => new(this, saveObjects);

	public void BeginTran() {
		tranConn = Open();
		tran = tranConn.BeginTransaction();
	}
	public void CommitTran() => EndTran(() => tran?.Commit());
	public void RollbackTran() => EndTran(() => tran?.Rollback());
	void EndTran(Action end) {
		try {
			end();
		} finally {
			tran?.Dispose();
			tranConn?.Dispose();
			(tran, tranConn) = (null, null);
		}
	}

	DbConnection Open() {
		var cs = CurrentConnectionConfig.ConnectionString;
		// Oracle, like any DbType that is not MySql, gets a SQLite connection in this stub, unlike
		// SqlSugar, which opens each database type through its own provider.
		DbConnection conn = IsMySql ? new MySqlConnection(cs) : new SqliteConnection(cs);
		conn.Open();
		return conn;
	}

	/// <summary>Runs one command through the Aop hooks, on the transaction's connection or on a connection of its own.</summary>
	internal TResult Run<TResult>(string sql, SugarParameter[] pars, Func<DbCommand, TResult> exec, bool proc = false) {
		pars ??= [];
		if (Aop.OnExecutingChangeSql != null) {
			var changed = Aop.OnExecutingChangeSql(sql, pars);
			(sql, pars) = (changed.Key, changed.Value ?? []);
		}
		Aop.OnLogExecuting?.Invoke(sql, pars);
		var conn = tranConn;
		try {
			conn ??= Open();
			using var cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			cmd.Transaction = tran;
			cmd.CommandTimeout = Timeout;
			if (proc) cmd.CommandType = CommandType.StoredProcedure;
			foreach (var p in pars) {
				var dp = cmd.CreateParameter();
				dp.ParameterName = p.ParameterName;
				dp.Value = p.Value ?? DBNull.Value;
				dp.Direction = p.Direction;
				cmd.Parameters.Add(dp);
			}
			var result = exec(cmd);
			for (var i = 0; i < pars.Length; i++)
				if (pars[i].Direction != ParameterDirection.Input) pars[i].Value = cmd.Parameters[i].Value is DBNull ? null : cmd.Parameters[i].Value;
			Aop.OnLogExecuted?.Invoke(sql, pars);
			return result;
		} catch (Exception ex) {
			Aop.OnError?.Invoke(ex);
			throw;
		} finally {
			if (conn != tranConn) conn?.Dispose();
		}
	}

	internal int Exec(string sql, List<SugarParameter> pars) => Run(sql, pars.ToArray(), c => c.ExecuteNonQuery());
	internal long Scalar(string sql, List<SugarParameter> pars) => Convert.ToInt64(Run(sql, pars.ToArray(), c => c.ExecuteScalar()));

	/// <summary>Runs several statements as one unit: inside the open transaction, or in one of their own.</summary>
	internal int ExecAll(List<(string sql, List<SugarParameter> pars)> cmds) {
		if (cmds.Count == 0) return 0;
		if (cmds.Count == 1 || InTran) return cmds.Sum(c => Exec(c.sql, c.pars));
		BeginTran();
		try {
			var n = cmds.Sum(c => Exec(c.sql, c.pars));
			CommitTran();
			return n;
		} catch {
			RollbackTran();
			throw;
		}
	}

	/// <summary>Reads rows into new objects of the type, matching columns to mapped properties by name.</summary>
	internal List<object> Read(Type type, string sql, SugarParameter[] pars, bool proc = false) => Run(sql, pars, cmd => {
		using var r = cmd.ExecuteReader();
		var list = new List<object>();
		var info = EntityInfo.Get(type);
		var cols = Enumerable.Range(0, r.FieldCount).Select(i => info.Column(r.GetName(i))).ToArray();
		while (r.Read()) {
			var o = Activator.CreateInstance(type);
			for (var i = 0; i < r.FieldCount; i++) {
				if (o is IDictionary<string, object> d) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
				else cols[i]?.Set(o, r.GetValue(i));
			}
			list.Add(o);
		}
		return list;
	}, proc);

	/// <summary>Fills each [Navigate(OneToMany, FK)] list with the child rows whose FK equals the parent's key.</summary>
	internal void Include<T>(List<T> parents) {
		var info = EntityInfo.Get(typeof(T));
		foreach (var (prop, nav) in info.Navs) {
			// Navigations other than OneToMany are skipped and left unfilled in this stub, unlike
			// SqlSugar, which also loads OneToOne and ManyToMany.
			if (parents.Count == 0 || nav.NavigateType != NavigateType.OneToMany) continue;
			var key = info.KeyColumns.Single();
			var childType = prop.PropertyType.GetGenericArguments()[0];
			var child = EntityInfo.Get(childType);
			var fk = child.Column(nav.Name);
			var ps = new List<SugarParameter>();
			var ins = string.Join(",", parents.Select(p => key.Get(p)).Distinct().Select(v => P(ps, v)));
			var rows = Read(childType, $"SELECT * FROM {Q(child.Table)} WHERE {Q(fk.Name)} IN ({ins})", ps.ToArray());
			var byKey = rows.ToLookup(c => Convert.ToString(fk.Get(c), CultureInfo.InvariantCulture));
			foreach (var p in parents) {
				var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(childType));
				foreach (var c in byKey[Convert.ToString(key.Get(p), CultureInfo.InvariantCulture)]) list.Add(c);
				prop.SetValue(p, list);
			}
		}
	}

	internal static string Q(string name) => $"`{name}`";

	/// <summary>Adds a value as a new parameter and returns its name.</summary>
	internal static string P(List<SugarParameter> ps, object value) {
		var name = "@p" + ps.Count;
		ps.Add(new SugarParameter(name, value));
		return name;
	}

	internal static object[] KeyOf(object entity, List<ColumnInfo> keys) => keys.Select(k => k.Get(entity)).ToArray();

	/// <summary>"(k1=@a AND k2=@b) OR (...)" for the given key value rows.</summary>
	internal static string KeyWhere(IEnumerable<object[]> keyValues, List<ColumnInfo> keys, List<SugarParameter> ps) =>
		string.Join(" OR ", keyValues.Select(v => "(" + string.Join(" AND ", keys.Select((k, i) => $"{Q(k.Name)}={P(ps, v[i])}")) + ")"));

	internal static SugarParameter[] ToParameters(object parameters) => parameters switch {
		null => [],
		IEnumerable<SugarParameter> list => list.ToArray(),
		_ => parameters.GetType().GetProperties().Select(p => new SugarParameter("@" + p.Name, p.GetValue(parameters))).ToArray()
	};

	/// <summary>Property names of `x => x.A` or `x => new { x.A, x.B }`.</summary>
	internal static List<string> Names(LambdaExpression e) {
		var body = e.Body is UnaryExpression u ? u.Operand : e.Body;
		return body is NewExpression n ? n.Arguments.Select(a => ((MemberExpression)a).Member.Name).ToList() : [((MemberExpression)body).Member.Name];
	}
}

/// <summary>How a class maps to a table: class name or [SugarTable]; scalar read/write properties or [SugarColumn(ColumnName)].</summary>
internal class EntityInfo {
	static readonly ConcurrentDictionary<Type, EntityInfo> cache = new();
	public static EntityInfo Get(Type type) => cache.GetOrAdd(type, t => new EntityInfo(t));

	public readonly string Table;
	public readonly List<ColumnInfo> Columns = [];
	public readonly List<(PropertyInfo prop, Navigate nav)> Navs = [];

	EntityInfo(Type type) {
		Table = type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name;
		foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
			if (p.GetCustomAttribute<Navigate>() is { } nav) { Navs.Add((p, nav)); continue; }
			var col = p.GetCustomAttribute<SugarColumn>();
			if (col?.IsIgnore == true || !p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || !IsScalar(p.PropertyType)) continue;
			Columns.Add(new ColumnInfo(p, col?.ColumnName ?? p.Name, col?.IsPrimaryKey == true, col?.IsIdentity == true));
		}
	}

	static bool IsScalar(Type t) {
		t = Nullable.GetUnderlyingType(t) ?? t;
		return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid) || t == typeof(byte[]);
	}

	public List<ColumnInfo> KeyColumns {
		get {
			var keys = Columns.Where(c => c.IsKey).ToList();
			return keys.Count > 0 ? keys : throw new InvalidOperationException($"{Table} has no [SugarColumn(IsPrimaryKey = true)]");
		}
	}

	/// <summary>The column with this column or property name, ignoring case.</summary>
	public ColumnInfo Column(string name) => Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
		?? Columns.FirstOrDefault(c => c.Prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

internal class ColumnInfo(PropertyInfo prop, string name, bool isKey, bool isIdentity) {
	public PropertyInfo Prop => prop;
	public string Name => name;
	public bool IsKey => isKey;
	public bool IsIdentity => isIdentity;

	public object Get(object entity) => prop.GetValue(entity) is Enum e ? Convert.ToInt64(e) : prop.GetValue(entity);

	public void Set(object entity, object value) {
		var t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
		if (value == null || value is DBNull) value = null;
		else if (t == typeof(string)) value = Convert.ToString(value, CultureInfo.InvariantCulture);
		else if (t.IsEnum) value = Enum.ToObject(t, Convert.ToInt64(value));
		else if (t == typeof(Guid) && value is not Guid) value = Guid.Parse(value.ToString());
		else if (!t.IsInstanceOfType(value)) value = Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
		prop.SetValue(entity, value);
	}
}
