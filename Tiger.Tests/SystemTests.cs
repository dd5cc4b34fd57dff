/*
 * Tests the ISystem service on menus, roles, user groups, organisation and factory trees, and the
 * system-parameter cache. xUnit builds a new instance for each test, so the constructor clears the
 * menu, role and user tables and reseeds the menu tree before every test. Menu trees are compared
 * as strings from Tree, which puts children in parentheses after their parent, so the seeded tree
 * reads "m2,m1(c2,c1),m3".
 */
using Newtonsoft.Json;
using Rhea.Common;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class SystemTests {
	readonly HostFixture host;
	readonly ISystem sys;

	// Menus under "root" (named "BS"): m2 (SEQ 1), m1 (SEQ 2; children c2, c1) and m3 (SEQ 3, not
	// allowed); IDs i1..i5 follow the codes m1, m2, m3, c1, c2.
	public SystemTests(HostFixture host) {
		this.host = host;
		sys = host.Resolve<ISystem>();
		HostFixture.Clear("SYS_MENU", "SYS_ROLE", "SYS_ROLE_MENU", "SYS_ROLE_ORG", "SYS_ROLE_WH", "SYS_ROLE_PROD", "SYS_USER", "SYS_USERINGROUP", "SYS_USERGROUP_ROLE");
		Biz.Db.Insertable(new List<SYS_MENU> {
			new() { ID = "i0", FUNC_CODE = "root", FUNC_NAME = "BS", PFUNC_CODE = "system01" },
			Menu("i1", "m1", "root", 2, "Y", "Y"), Menu("i2", "m2", "root", 1, "Y", "Y"), Menu("i3", "m3", "root", 3, "N", "N"),
			Menu("i4", "c1", "m1", 2, "Y", "Y"), Menu("i5", "c2", "m1", 1, "Y", "N") }).ExecuteCommand();
	}

	static SYS_MENU Menu(string id, string code, string parent, int seq, string allow, string use) =>
		new() { ID = id, FUNC_CODE = code, FUNC_NAME = code, PFUNC_CODE = parent, SEQ_NO = seq, ALLOW_FLAG = allow, IS_USE = use, PATH = "/" + code };

	static string Tree(string json) => Tree(JsonConvert.DeserializeObject<List<MenuItem>>(json)!);
	/// <summary>
	/// Reads FUNC_CODE, falling back to func_code when it is null; children are rendered
	/// recursively, and an empty list gives an empty string.
	/// </summary>
	static string Tree(List<MenuItem> items) =>
		string.Join(",", items.Select(m => (m.FUNC_CODE ?? m.func_code) + (m.children?.Count > 0 ? $"({Tree(m.children)})" : "")));

	static List<T> Rows<T>() => Biz.Db.Queryable<T>().ToList();

	/// <summary>
	/// A null id makes a new role (isUpdate false). When orgs is null, the org, warehouse and
	/// factory lists are all null, and SaveRole leaves those sets as they are; otherwise W1 is
	/// half-checked and F1 checked.
	/// </summary>
	static ApiAction<SaveRoleStrictlyParams> Role(string id, List<string> menus, List<string> halfMenus, List<string>? orgs = null) =>
		new() { Data = new() { ID = id, isUpdate = id != null, ROLE_CODE = "ROLE1", ROLE_DESC = "role", IS_ACTIVE = "Y",
			menu = new() { Checked = menus, halfChecked = halfMenus }, org = new() { Checked = orgs }, wh = new() { halfChecked = orgs == null ? null : ["W1"] }, fty = new() { Checked = orgs == null ? null : ["F1"] } } };

	/// <summary>
	/// Admin sees every menu, including m3 with ALLOW_FLAG N, ordered by SEQ_NO at each level: m2
	/// (1), m1 (2), m3 (3), and c2 (1) before c1 (2).
	/// </summary>
	[Fact]
	public async Task GetMenuListGivesAdminEveryMenuInOrder() =>
		Assert.Equal("m2,m1(c2,c1),m3", Tree(await sys.getMenuList("admin", "root")));

	[Fact]
	public async Task GetMenuListGivesOthersAllowedMenusOfTheirGroupsRoles() {
		Biz.Db.Insertable(new List<SYS_USER> { new() { USER_ID = "ann" }, new() { USER_ID = "bob" } }).ExecuteCommand();
		Assert.True((await sys.SetSysUserToGroupAsync("", "ann", "G")).IsSuccessed);
		Assert.True((await sys.SaveRole(Role(null, ["i2", "i3", "i4"], ["i1"]))).IsSuccessed);
		Assert.True((await sys.SetRoleToGroupAsync("ROLE1", "G")).IsSuccessed);
		// ROLE1 checks i2, i3 and i4 and half-checks i1. ann gets m2, m1 and c1 through group G.
		// m3 (i3) is dropped although checked, because its ALLOW_FLAG is N, and c2 is absent
		// because the role lacks i5. bob is in no group and gets nothing.
		Assert.Equal("m2,m1(c1)", Tree(await sys.getMenuList("ann", "root")));
		Assert.Equal("", Tree(await sys.getMenuList("bob", "root")));
	}

	/// <summary>
	/// Status Y drops c2 and m3, the two menus with IS_USE N; an empty status returns the whole
	/// tree.
	/// </summary>
	[Theory]
	[InlineData("Y", "m2,m1(c1)")]
	[InlineData("", "m2,m1(c2,c1),m3")]
	public async Task GetMenuListAllGivesTheBSTreeByStatus(string status, string tree) =>
		Assert.Equal(tree, Tree(await sys.getMenuListAll("BSMenus", status)));

	[Fact]
	public async Task SaveMenuInsertsWithNewCodeAndHalfChecksAncestorsThenUpdates() {
		Biz.Db.Insertable(new List<SYS_ROLE_MENU> { new() { FUNC_CODE = "i4", HALF_CHECK = "N" }, new() { FUNC_CODE = "i2", HALF_CHECK = "N" }, new() { FUNC_CODE = "system", HALF_CHECK = "N" } }).ExecuteCommand();
		var menu = new SaveMenuParams { id = "n1", menuName = "new", parentMenu = "c1", orderNo = 1, status = "Y", func_type = "0" };
		Assert.True((await sys.SaveMenu(new() { Data = menu })).IsSuccessed);
		var saved = Rows<SYS_MENU>().Single(m => m.ID == "n1");
		// A new menu gets a generated 32-character FUNC_CODE rather than its id, keeps c1 as its
		// parent and, for this func_type, gets component LAYOUT.
		Assert.Equal((32, "c1", "LAYOUT"), (saved.FUNC_CODE.Length, saved.PFUNC_CODE, saved.COMPONENT));
		// Saving flips i4 (the ID of the parent c1) and the system row to Y. i2 stays N, because
		// it belongs to m2, which is off the new menu's path.
		Assert.Equal("i2:N,i4:Y,system:Y", string.Join(",", Rows<SYS_ROLE_MENU>().OrderBy(r => r.FUNC_CODE).Select(r => $"{r.FUNC_CODE}:{r.HALF_CHECK}")));
		(menu.isUpdate, menu.menuName) = (true, "renamed");
		Assert.True((await sys.SaveMenu(new() { Data = menu })).IsSuccessed);
		var updated = Rows<SYS_MENU>().Single(m => m.ID == "n1");
		// Seven rows, i0 to i5 plus n1, show that the update renamed the menu in place instead of
		// adding a row, and its generated code stayed.
		Assert.Equal(("renamed", saved.FUNC_CODE, 7), (updated.FUNC_NAME, updated.FUNC_CODE, Rows<SYS_MENU>().Count));
	}

	[Fact]
	public async Task SaveRoleStoresRightsAndReplacesOnlyTheSetsSent() {
		Assert.True((await sys.SaveRole(Role(null, ["i2"], ["i1"], ["O1"]))).IsSuccessed);
		var role = Rows<SYS_ROLE>().Single();
		Assert.Equal("ROLE1", role.ROLE_CODE);
		// Lists every right row of the four tables as code:HALF_CHECK, sorted, with "?" for any
		// row of another role; the first save gives "F1:N,i1:Y,i2:N,O1:N,W1:Y".
		string Rights() => string.Join(",", Rows<SYS_ROLE_MENU>().Select(r => (r.ROLE_CODE, r.FUNC_CODE, r.HALF_CHECK))
			.Concat(Rows<SYS_ROLE_ORG>().Select(r => (r.ROLE_CODE, r.ORG_CODE, r.HALF_CHECK))).Concat(Rows<SYS_ROLE_WH>().Select(r => (r.ROLE_CODE, r.WH_CODE, r.HALF_CHECK)))
			.Concat(Rows<SYS_ROLE_PROD>().Select(r => (r.ROLE_CODE, r.PROD_CODE, r.HALF_CHECK))).Select(r => r.Item1 == role.ID ? $"{r.Item2}:{r.Item3}" : "?").Order());
		Assert.Equal("F1:N,i1:Y,i2:N,O1:N,W1:Y", Rights());
		Assert.True((await sys.SaveRole(Role(role.ID, ["i3"], null))).IsSuccessed);
		// The update sends menus only, so i1 and i2 are replaced by i3, while the org, warehouse
		// and factory rights, sent as null lists, stay.
		Assert.Equal("F1:N,i3:N,O1:N,W1:Y", Rights());
		Assert.Single(Rows<SYS_ROLE>());
		var noWh = Role(role.ID, ["i4"], null);
		noWh.Data.wh = null; // a right set that is missing: the save fails and says so
		Assert.False((await sys.SaveRole(noWh)).IsSuccessed);
		// After the failed save the menu set still holds i3, not i4, so nothing of that save was
		// kept.
		Assert.Equal("F1:N,i3:N,O1:N,W1:Y", Rights());
	}

	[Fact]
	public async Task SetRoleToGroupReplacesTheGroupsRoles() {
		Biz.Db.Insertable(new List<SYS_ROLE> { new() { ID = "r1", ROLE_CODE = "R1" }, new() { ID = "r2", ROLE_CODE = "R2" } }).ExecuteCommand();
		Biz.Db.Insertable(new SYS_USERGROUP_ROLE { USERGROUP_CODE = "G2", ROLE_CODE = "r1" }).ExecuteCommand();
		// Roles are passed by code but stored by their IDs, r1 and r2. The second call leaves G
		// with r2 only and does not touch G2's row.
		Assert.True((await sys.SetRoleToGroupAsync("R1,R2", "G")).IsSuccessed);
		Assert.True((await sys.SetRoleToGroupAsync("R2", "G")).IsSuccessed);
		Assert.Equal("G:r2,G2:r1", string.Join(",", Rows<SYS_USERGROUP_ROLE>().Select(r => $"{r.USERGROUP_CODE}:{r.ROLE_CODE}").Order()));
	}

	[Fact]
	public async Task SetSysUserToGroupReplacesTheGroupsUsers() {
		Biz.Db.Insertable(new List<SYS_USER> { new() { ID = "u1", USER_ID = "ann" }, new() { ID = "u2", USER_ID = "bob" } }).ExecuteCommand();
		Biz.Db.Insertable(new SYS_USERINGROUP { USERGROUP_CODE = "G2", USER_ID = "u1" }).ExecuteCommand();
		Assert.True((await sys.SetSysUserToGroupAsync("", "ann,bob", "G")).IsSuccessed);
		Assert.True((await sys.SetSysUserToGroupAsync("ann", "bob", "G")).IsSuccessed);
		// Users are likewise stored by ID. After the second call, with ann in the first argument
		// and bob in the second, G holds only u2 and G2 keeps u1.
		Assert.Equal("G:u2,G2:u1", string.Join(",", Rows<SYS_USERINGROUP>().Select(r => $"{r.USERGROUP_CODE}:{r.USER_ID}").Order()));
	}

	/// <summary>
	/// Roots are organisations whose PARENT is empty or null: O2, O1 and O3 in SEQ_NO order. Status
	/// 1 drops O12 and O3, whose status is 0. Name O1 gives only its subtree, and an unknown name
	/// such as O9 gives the whole tree.
	/// </summary>
	[Theory]
	[InlineData("1", "", "O2,O1(O11)")]
	[InlineData("", "", "O2,O1(O11,O12),O3")]
	[InlineData("", "O1", "O1(O11,O12)")]
	[InlineData("", "O9", "O2,O1(O11,O12),O3")]
	public async Task GetOrgTreeListBuildsTheTreeFromRootsByStatus(string status, string name, string tree) {
		HostFixture.Clear("SYS_ORGANIZATION");
		Biz.Db.Insertable(new List<SYS_ORGANIZATION> { Org("O1", "", 2, 1), Org("O2", null, 1, 1), Org("O11", "O1", 1, 1), Org("O12", "O1", 2, 0), Org("O3", "", 3, 0) }).ExecuteCommand();
		string Tree(List<OrgItem> items) => string.Join(",", items.Select(o => o.deptCode + (o.children!.Count > 0 ? $"({Tree(o.children)})" : "")));
		Assert.Equal(tree, Tree(JsonConvert.DeserializeObject<List<OrgItem>>(await sys.getOrgTreeList(name, status))!));
	}

	static SYS_ORGANIZATION Org(string code, string? parent, int seq, int status) => new() { ORG_CODE = code, ORG_NAME = code, PARENT = parent!, SEQ_NO = seq, STATUS = status };

	[Fact]
	public async Task GetProdTreeListListsTheFactories() {
		HostFixture.Clear("MES_FACTORY");
		Biz.Db.Insertable(new List<MES_FACTORY> { new() { FTY_CODE = "F1" }, new() { FTY_CODE = "F2" } }).ExecuteCommand();
		var items = JsonConvert.DeserializeObject<List<OrgItem>>(await sys.getProdTreeList(""))!;
		Assert.Equal(["F1", "F2"], items.Select(i => i.deptCode!).Order());
		// Factories come back flat, numbered from 0, each with an empty PARENT and no children.
		Assert.Equal("0::0,1::0", string.Join(",", items.Select(i => $"{i.orderNo}:{i.PARENT}:{i.children!.Count}")));
		Assert.Equal("F2", JsonConvert.DeserializeObject<List<OrgItem>>(await sys.getProdTreeList("F2"))!.Single().deptCode);
	}

	// A fresh parameter cache (the host restarted with none stored), then P1 {a} and P2 {a, b}.
	ISysParamCache Params(DateTime time) {
		HostFixture.Clear("SYS_PARAMGROUP", "SYS_PARAM");
		host.Restart();
		Biz.Db.Insertable(new List<SYS_PARAMGROUP> { new() { PRMG_CODE = "P1" }, new() { PRMG_CODE = "P2" } }).ExecuteCommand();
		Param("P1", "a", time); Param("P2", "a", time); Param("P2", "b", time);
		return host.Resolve<ISysParamCache>();
	}

	static void Param(string group, string code, DateTime time) =>
		Biz.Db.Insertable(new SYS_PARAM { PRMG_CODE = group, PARAM_CODE = code, UPDATE_TIME = time }).ExecuteCommand();

	[Fact]
	public async Task GetSysParamGivesTheGroupOrOneParam() {
		Params(DateTime.Now.AddHours(-1));
		// An empty code returns the whole group; a code narrows it to that one parameter.
		Assert.Equal("P2a,P2b", string.Join(",", (await sys.getSysParam("P2", "")).Data.Select(p => p.PRMG_CODE + p.PARAM_CODE).Order()));
		Assert.Equal("P2a", (await sys.getSysParam("P2", "a")).Data.Select(p => p.PRMG_CODE + p.PARAM_CODE).Single());
	}

	[Fact]
	public void SysParamCacheReloadsOnlyOnANewerUpdateTime() {
		var t = DateTime.Now.AddHours(-1);
		var cache = Params(t);
		Assert.Equal(("P1P2", 3), (string.Concat(cache.Groups.Select(g => g.PRMG_CODE).Order()), cache.Params.Count));
		// With only a code, "a" resolves to P1's parameter in this data; adding the group picks
		// P2's.
		Assert.Equal(("P1", "P2"), (cache["a"]!.PRMG_CODE, cache["a", "P2"]!.PRMG_CODE));
		// c is stamped a minute before the loaded rows, so reading c does not reload and finds
		// nothing. d is stamped a minute later, so the next read reloads and brings c in too.
		Param("P1", "c", t.AddMinutes(-1));
		Assert.Null(cache["c"]);
		Param("P1", "d", t.AddMinutes(1));
		Assert.NotNull(cache["c"]);
	}

	[Fact]
	public void SysParamCacheStartLoadsOnItsThread() {
		var cache = Params(DateTime.Now.AddHours(-1));
		cache.Stop();
		cache.Start();
		Thread.Sleep(500);
		// With no parameters left the readers never reload, so only the thread can have loaded them.
		HostFixture.Clear("SYS_PARAM");
		Assert.Equal(3, cache.Params.Count);
	}
}
