// Stand-in for the maker's framework (Rhea.Common): the database client, with audit stamps and transactions that report a DbResult.
using SqlSugar;

namespace Rhea.Common;

public class DbClient : SqlSugarClient {
	public DbClient(ConnectionConfig config) : base(config) { }

	// The (…, user) overloads stamp CREATE_USER/CREATE_TIME (inserts) and UPDATE_USER/UPDATE_TIME (inserts and updates).
	public Insertable<T> Insertable<T>(T insertObj, string user) where T : class, new() => Insertable(Stamp(new List<T> { insertObj }, user, true));
	public Insertable<T> Insertable<T>(List<T> insertObjs, string user) where T : class, new() => Insertable(Stamp(insertObjs, user, true));
	public Updateable<T> Updateable<T>(T updateObj, string user) where T : class, new() => Updateable(Stamp(new List<T> { updateObj }, user, false));
	public Updateable<T> Updateable<T>(List<T> updateObjs, string user) where T : class, new() => Updateable(Stamp(updateObjs, user, false));
	public Storageable<T> Storageable<T>(List<T> dataList, string user) where T : class, new() =>
		new(this, dataList, (e, insert) => Stamp(new List<T> { e }, user, insert));
	/// <summary>Deletes what the following Where selects; deletes are always physical.</summary>
	public Deleteable<T> Deleteable<T>(bool isLogic) where T : class, new() => Deleteable<T>();

	/// <summary>Runs the action in a transaction (or in the one already open) and reports instead of throwing.</summary>
	public DbResult<bool> UseTran(Action action) {
		var own = !InTran;
		try {
			if (own) BeginTran();
			action();
			if (own) CommitTran();
			return new DbResult<bool> { IsSuccess = true, Data = true };
		} catch (Exception ex) {
			if (own) RollbackTran();
			return new DbResult<bool> { ErrorException = ex, ErrorMessage = ex.Message };
		}
	}

	static List<T> Stamp<T>(List<T> items, string user, bool insert) {
		var now = DateTime.Now;
		foreach (var e in items) {
			var type = e.GetType();
			if (insert) {
				type.GetProperty("CREATE_USER")?.SetValue(e, user);
				type.GetProperty("CREATE_TIME")?.SetValue(e, now);
			}
			type.GetProperty("UPDATE_USER")?.SetValue(e, user);
			type.GetProperty("UPDATE_TIME")?.SetValue(e, now);
		}
		return items;
	}
}

public class DbResult<T> {
	public bool IsSuccess { get; set; }
	public string ErrorMessage { get; set; }
	public Exception ErrorException { get; set; }
	public T Data { get; set; }
}
