/*
 * Runs the IDbBase data-access calls against BAS_ITEM. It covers inserts, updates, save and
 * storageable upserts, deletes, plain, paged, QueryAble and raw-SQL queries, counts, existence
 * checks, authorisation-code filters, parameterised SQL and delete-then-insert replacement. The
 * constructor empties BAS_ITEM and resolves the IDbBase of the default database. Each test seeds
 * rows, runs calls, and compares results through Rows or Codes, which turn the table or a result
 * into a sorted string. The failure tests check IsSuccessed and also confirm that the failed batch
 * and transaction calls left the table unchanged.
 */
using Rhea.Common;
using SqlSugar;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;

namespace Tiger.Tests;

/// <summary>IBiz.DB/DbBase and every IDbBase call of Tiger.Business.DbBase, on BAS_ITEM.</summary>
[Collection("host")]
public class DataAccessTests {
	readonly HostFixture host;
	readonly IDbBase db;
	public DataAccessTests(HostFixture host) {
		this.host = host;
		HostFixture.Clear("BAS_ITEM");
		// DbBase with no name resolves the default database, which is Main unless the test-server
		// switch is on.
		db = host.Resolve<IBiz>().DbBase();
	}

	/// <summary>
	/// ID equals the code, so key-based calls can find a row by its code; the authorisation columns
	/// default to O1, P1 and W1.
	/// </summary>
	static BAS_ITEM Item(string code, string org = "O1", string prod = "P1", string wh = "W1", string? route = null) =>
		new() { ID = code, ITEM_CODE = code, AUTH_ORG = org, AUTH_PROD = prod, AUTH_WH = wh, DEFAULT_ROUTE = route };

	/// <summary>The rows as "CODE:ROUTE", in code order.</summary>
	static string Rows() => string.Join(",", Biz.Db.Queryable<BAS_ITEM>().ToList().OrderBy(q => q.ITEM_CODE).Select(q => q.ITEM_CODE + ":" + q.DEFAULT_ROUTE));
	/// <summary>
	/// Sorted, so the order in which a call returns rows does not matter.
	/// </summary>
	static string Codes(IEnumerable<BAS_ITEM> items) => string.Join(",", items.Select(q => q.ITEM_CODE).Order());

	/// <summary>
	/// Inserts straight through Biz.Db, outside the calls under test.
	/// </summary>
	void Seed(params BAS_ITEM[] items) => Biz.Db.Insertable(items.ToList()).ExecuteCommand();

	/// <summary>
	/// Unknown names give null; once a "Test" source exists and IsTestServer is true, the unnamed
	/// DB and DbBase switch to it. The changed connection string tells the two apart, and finally
	/// removes the source again.
	/// </summary>
	[Fact]
	public void DbAndDbBaseByName() {
		var biz = host.Resolve<IBiz>();
		var main = host.Configuration["Databases:Main:ConnectionString"];
		Assert.Equal(main, biz.DB().CurrentConnectionConfig.ConnectionString);
		Assert.Equal(main, ((Tiger.Business.DbBase)biz.DbBase("Main")).Db.CurrentConnectionConfig.ConnectionString);
		Assert.Null(biz.DB("Nope"));
		Assert.Null(biz.DbBase("Nope"));
		var test = main + "Application Name=test;";
		Biz.DataSource.Add(new Database { Name = "Test", Type = DbType.MySql, ConnectionString = test });
		host.Configuration["IsTestServer"] = "true";
		try {
			Assert.Equal(test, biz.DB().CurrentConnectionConfig.ConnectionString);
			Assert.Equal(test, ((Tiger.Business.DbBase)biz.DbBase()).Db.CurrentConnectionConfig.ConnectionString);
		} finally {
			host.Configuration["IsTestServer"] = "false";
			Biz.DataSource.Remove("Test");
		}
	}

	[Fact]
	public async Task AddAndUpdate() {
		Assert.True((await db.AddAsync(Item("A"))).IsSuccessed);
		Assert.True((await db.AddListAsync([Item("B"), Item("C")], false)).IsSuccessed);
		// A null DEFAULT_ROUTE shows as nothing after the colon.
		Assert.Equal("A:,B:,C:", Rows());

		Assert.True((await db.UpdateAsync(Item("A", route: "r1"))).IsSuccessed);
		Assert.True((await db.UpdateAsync([Item("B", route: "r2"), Item("C", route: "r3")], false)).IsSuccessed);
		Assert.Equal("A:r1,B:r2,C:r3", Rows());

		// Only the listed column is written: the changed ITEM_CODE stays as stored.
		var a = Item("A", route: "u1");
		a.ITEM_CODE = "X";
		// The row is still found by ID "A" even though ITEM_CODE was changed on the object.
		Assert.True((await db.UpdateAsync(new UpdateAble<BAS_ITEM> { Items = [a], UpdateColumnList = ["DEFAULT_ROUTE"] })).IsSuccessed);
		Assert.Equal("A:u1,B:r2,C:r3", Rows());
	}

	[Fact]
	public async Task SaveAndStorageableInsertOrUpdate() {
		// Save inserts a new key and updates an existing one; the list form does both in one call.
		Assert.True((await db.SaveAsync(Item("A", route: "s1"))).IsSuccessed);
		Assert.True((await db.SaveAsync(Item("A", route: "s2"), false)).IsSuccessed);
		Assert.Equal("A:s2", Rows());
		Assert.True((await db.SaveListAsync([Item("A", route: "s3"), Item("B", route: "s3")])).IsSuccessed);
		Assert.Equal("A:s3,B:s3", Rows());
		Assert.True((await db.StorageableAsync(Item("C", route: "t1"))).IsSuccessed);
		Assert.True((await db.StorageableAsync(Item("C", route: "t2"), false)).IsSuccessed);
		// A is overwritten and D is added, while B and C keep their earlier routes.
		Assert.True((await db.StorageableListAsync([Item("A", route: "t3"), Item("D", route: "t3")])).IsSuccessed);
		Assert.Equal("A:t3,B:s3,C:t2,D:t3", Rows());
	}

	[Fact]
	public async Task DeleteByKeysEntityListAndWhere() {
		Seed(Item("A"), Item("B"), Item("C"), Item("D"), Item("E"), Item("F", "O2"), Item("G", "O2"));
		// The empty entity only supplies the table type; the keys are matched against ID.
		Assert.True((await db.DeleteAsync(new BAS_ITEM(), ["A", "B"])).IsSuccessed);
		Assert.Equal("C:,D:,E:,F:,G:", Rows());
		Assert.True((await db.DeleteAsync(Item("C"), false)).IsSuccessed);
		Assert.True((await db.DeleteAsync([Item("D"), Item("E")])).IsSuccessed);
		Assert.Equal("F:,G:", Rows());
		// A raw where-string delete, run after the key, entity and list forms.
		Assert.True((await db.DeleteAsync(new BAS_ITEM(), "ITEM_CODE='F'")).IsSuccessed);
		Assert.Equal("G:", Rows());
	}

	[Fact]
	public async Task QueryAllWherePageQueryAbleAndSql() {
		Seed(Item("A", route: "r"), Item("B"), Item("C", route: "r"), Item("D", route: "r"));
		Assert.Equal("A,B,C,D", Codes((await db.QueryAsync(new BAS_ITEM())).Data));
		Assert.Equal("A,C,D", Codes((await db.QueryAsync(new BAS_ITEM(), "DEFAULT_ROUTE='r'", false)).Data));
		// Page 2 of size 2 over four rows holds the last two.
		Assert.Equal(2, (await db.QueryAsync(new PageAble<BAS_ITEM> { pageIndex = 2, pageSize = 2 })).Data.data.Count);
		// QueryPageAsync echoes draw and applies sqlcmd as a filter: 2 of the 3 "r" rows fit on
		// page 1.
		var page = (await db.QueryPageAsync(new PageAble<BAS_ITEM> { pageIndex = 1, pageSize = 2, draw = 7, sqlcmd = "DEFAULT_ROUTE='r'" })).Data;
		Assert.Equal((7, 2), (page.draw, page.data.Count));

		var q = (await db.QueryAsync(new QueryAble<BAS_ITEM> { where = "DEFAULT_ROUTE='r'", order = "ITEM_CODE DESC" })).Data;
		Assert.Equal("D,C,A", string.Join(",", q.Items.Select(i => i.ITEM_CODE)));
		// Ordered by code, page 2 of size 3 starts at the fourth row, D.
		q = (await db.QueryAsync(new QueryAble<BAS_ITEM> { order = "ITEM_CODE", page = new() { pageIndex = 2, pageSize = 3 } })).Data;
		Assert.Equal("D", string.Join(",", q.Items.Select(i => i.ITEM_CODE)));

		var sql = "SELECT * FROM BAS_ITEM WHERE DEFAULT_ROUTE IS NULL";
		Assert.Equal("B", Codes((await db.QuerySqlAsync(new BAS_ITEM(), sql)).Data));
		// The paged SQL form runs sqlcmd as a full statement: 4 rows fit in a page of 5, and draw
		// comes back as 3.
		var sqlPage = (await db.QuerySqlAsync(new PageAble<BAS_ITEM> { pageIndex = 1, pageSize = 5, draw = 3, sqlcmd = "SELECT * FROM BAS_ITEM" })).Data;
		Assert.Equal((3, 4), (sqlPage.draw, sqlPage.data.Count));
	}

	[Fact]
	public async Task CountExistsAndByAuthVariants() {
		// Only A and D match O1/P1/W1 in all three columns; B has org O2, and C has P2 and W2.
		Seed(Item("A", "O1", "P1", "W1", "r"), Item("B", "O2", "P1", "W1", "r"), Item("C", "O1", "P2", "W2"), Item("D", "O1", "P1", "W1"));
		AuthOption Auth() => new() { OrgCode = "O1", ProdCode = "P1", WhCode = "W1" };
		Assert.Equal(2, (await db.CountAsync(new BAS_ITEM(), "DEFAULT_ROUTE='r'")).Data);
		Assert.Equal(true, (await db.IsExistAsync(new BAS_ITEM(), "ITEM_CODE='C'")).Data);
		Assert.Equal(false, (await db.IsExistAsync(new BAS_ITEM(), "ITEM_CODE='Z'", false)).Data);

		Assert.Equal("A,D", Codes((await db.QueryByAuthAsync(new BAS_ITEM(), Auth())).Data));
		Assert.Equal("A", Codes((await db.QueryByAuthAsync(new BAS_ITEM(), "DEFAULT_ROUTE='r'", Auth())).Data));
		Assert.Equal("A,D", Codes((await db.QueryByAuthAsync(new PageAble<BAS_ITEM> { pageIndex = 1, pageSize = 9 }, Auth())).Data.data));
		Assert.Equal("A", Codes((await db.QueryByAuthPageAsync(new PageAble<BAS_ITEM> { pageIndex = 1, pageSize = 9, sqlcmd = "DEFAULT_ROUTE='r'" }, Auth())).Data.data));
		Assert.Equal("D", Codes((await db.QueryByAuthAsync(new QueryAble<BAS_ITEM> { where = "DEFAULT_ROUTE IS NULL" }, Auth())).Data.Items));
		// Both B and A have route "r", but only A passes the auth filter.
		Assert.Equal(1, (await db.CountByAuthAsync(new BAS_ITEM(), "DEFAULT_ROUTE='r'", Auth())).Data);
		Assert.Equal(false, (await db.IsExistByAuthAsync(new BAS_ITEM(), "ITEM_CODE='B'", Auth())).Data);
	}

	[Theory]
	[InlineData("O1,O2", null, null, null, "A,B")]    // a comma list is ORed
	[InlineData("O1,,O3", null, null, null, "A,C")]   // blank entries are dropped
	[InlineData(",", null, null, null, "")]           // only commas: nothing passes
	[InlineData(" O1", null, null, null, "")]         // entries are not trimmed
	[InlineData("", "O2", null, null, "B")]           // no OrgCode: the current org
	[InlineData("O1", "O2", null, null, "A")]         // OrgCode wins over the current org
	[InlineData("", null, "", "", "A,B,C,D")]         // empty codes: unrestricted
	[InlineData("O1,O3", null, "P2", null, "C")]      // columns are ANDed
	[InlineData(null, null, null, "W1,W3", "A,C")]
	public async Task ByAuthCodes(string? org, string? cur, string? prod, string? wh, string expected) {
		// D has an empty org, so it only appears when no org filter applies.
		Seed(Item("A", "O1", "P1", "W1"), Item("B", "O2", "P1", "W2"), Item("C", "O3", "P2", "W1"), Item("D", "", "P3", "W9"));
		var rows = await db.QueryByAuthAsync(new BAS_ITEM(), new AuthOption { OrgCode = org, CurOrg = cur, ProdCode = prod, WhCode = wh });
		Assert.Equal(expected, Codes(rows.Data));
	}

	[Fact]
	public async Task ExecuteSqlWithParameters() {
		Seed(Item("A"), Item("B"), Item("C"));
		var sql = "UPDATE BAS_ITEM SET DEFAULT_ROUTE=@r WHERE ID=@id";
		// Three overloads (array with flag, flag then params, params only), and each updates
		// exactly one row.
		Assert.Equal(1, (await db.ExecuteSqlCommandAsync(sql, [new SugarParameter("@r", "x"), new SugarParameter("@id", "A")], false)).Data);
		Assert.Equal(1, (await db.ExecuteSqlCommandAsync(sql, false, new SugarParameter("@r", "y"), new SugarParameter("@id", "B"))).Data);
		Assert.Equal(1, (await db.ExecuteSqlCommandAsync(sql, new SugarParameter("@r", "z"), new SugarParameter("@id", "C"))).Data);
		Assert.Equal("A:x,B:y,C:z", Rows());
	}

	[Fact]
	public async Task AddAfterDeleteReplacesTheSelectedRows() {
		Seed(Item("A"), Item("B", "O2"));
		// Only the rows matching the where are deleted before the insert, so B survives.
		Assert.True((await db.AddAfterDeleteAsync(new QueryAble<BAS_ITEM> { where = "AUTH_ORG='O1'", Items = [Item("C")] })).IsSuccessed);
		Assert.Equal("B:,C:", Rows());
		// With no where every row is deleted first.
		Assert.True((await db.AddAfterDeleteAsync(new QueryAble<BAS_ITEM> { Items = [Item("D")] })).IsSuccessed);
		Assert.Equal("D:", Rows());
		// on its own database: one that refuses the login leaves Main as it is
		var refused = host.Configuration["Databases:Main:ConnectionString"]!.Replace("Pwd=tiger", "Pwd=wrong");
		Biz.DataSource.Add(new Database { Name = "Other", Type = DbType.MySql, ConnectionString = refused });
		try {
			Assert.False((await host.Resolve<IBiz>().DbBase("Other").AddAfterDeleteAsync(new QueryAble<BAS_ITEM> { Items = [Item("E")] })).IsSuccessed);
		} finally {
			Biz.DataSource.Remove("Other");
		}
		// Main still holds D, which shows the failed call touched only the named database.
		Assert.Equal("D:", Rows());
	}

	[Fact]
	public async Task FailuresAreReportedAndTransactionsLeaveNothingWritten() {
		Seed(Item("A", route: "a"), Item("B", route: "b"));
		// The delete ran before the failing insert: both are rolled back.
		var replace = await db.AddAfterDeleteAsync(new QueryAble<BAS_ITEM> { Items = [Item("C"), Item("C")] });
		// The message is the zh-CN save-failure text.
		Assert.Equal((false, "作业保存到数据库异常"), (replace.IsSuccessed, replace.Message));
		Assert.Equal("A:a,B:b", Rows());
		// A already exists, so the batch fails and D is not kept either.
		Assert.False((await db.AddListAsync([Item("D"), Item("A")])).IsSuccessed);
		// The 101-character route is expected to fail and undo A's update as well.
		Assert.False((await db.UpdateAsync([Item("A", route: "new"), Item("B", route: new string('x', 101))])).IsSuccessed);
		Assert.Equal("A:a,B:b", Rows());

		Assert.False((await db.AddAsync(Item("A"), false)).IsSuccessed);
		Assert.False((await db.QueryAsync(new BAS_ITEM(), "NO_SUCH_COLUMN=1")).IsSuccessed);
		Assert.False((await db.DeleteAsync(new BAS_ITEM(), "NO_SUCH_COLUMN=1")).IsSuccessed);
		Assert.False((await db.CountByAuthAsync(new BAS_ITEM(), "NO_SUCH_COLUMN=1", new AuthOption())).IsSuccessed);
		var execute = await db.ExecuteSqlCommandAsync("UPDATE NO_SUCH_TABLE SET X=@x", new SugarParameter("@x", 1));
		// Only the first 25 characters are compared, since the rest of the message differs by
		// error.
		Assert.Equal((false, "Execute command exception"), (execute.IsSuccessed, execute.Message[..25]));
		Assert.Equal("A:a,B:b", Rows());
	}
}
