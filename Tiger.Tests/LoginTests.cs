/*
 * Tests the login service's BS and CS sessions against a real database. Each test starts from
 * emptied user, rights, factory, session and log tables and a fixed grant: user "ann" belongs to
 * group G, whose role R covers organisations and factory F1. Each test then calls login, session
 * lookup, organisation switching or logout and checks the rows left behind. Lookups are shown to
 * drop sessions idle for more than four hours.
 */
using Rhea.Common;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class LoginTests {
	/// <summary>
	/// xUnit creates a new instance for each test, so the constructor's table reset runs before
	/// every test.
	/// </summary>
	readonly ILogin login;

	// User "ann" (password "pw") in group G, whose role R gives organisation O1 (checked),
	// O2 (half-checked only) and factory F1.
	public LoginTests(HostFixture host) {
		login = host.Resolve<ILogin>();
		// Session and log tables are emptied too, so that Single() and row counts see only this
		// test's rows in the shared host collection.
		HostFixture.Clear("SYS_USER", "SYS_USERINGROUP", "SYS_USERGROUP_ROLE", "SYS_ROLE_ORG", "SYS_ROLE_PROD", "MES_FACTORY",
			"SYS_BS_LOGIN", "SYS_CS_LOGIN", "LOG_BS_LOGIN", "LOG_CS_LOGIN");
		Biz.Db.Insertable(new SYS_USERINGROUP { USER_ID = "u1", USERGROUP_CODE = "G" }).ExecuteCommand();
		Biz.Db.Insertable(new SYS_USERGROUP_ROLE { USERGROUP_CODE = "G", ROLE_CODE = "R" }).ExecuteCommand();
		Biz.Db.Insertable(new List<SYS_ROLE_ORG> { new() { ROLE_CODE = "R", ORG_CODE = "O1", HALF_CHECK = "N" }, new() { ROLE_CODE = "R", ORG_CODE = "O2", HALF_CHECK = "Y" } }).ExecuteCommand();
		Biz.Db.Insertable(new SYS_ROLE_PROD { ROLE_CODE = "R", PROD_CODE = "F1", HALF_CHECK = "N" }).ExecuteCommand();
		Biz.Db.Insertable(new MES_FACTORY { FTY_CODE = "F1", FTY_NAME = "Plant 1" }).ExecuteCommand();
	}

	/// <summary>
	/// The user row is kept out of the constructor so each test can choose the status. ID "u1"
	/// matches the group row, while logins use the code "ann".
	/// </summary>
	static void User(string status = "ENABLE") =>
		Biz.Db.Insertable(new SYS_USER { ID = "u1", USER_ID = "ann", USER_NAME = "Ann", USER_PWD = "pw", STATUS_CODE = status }).ExecuteCommand();

	static ApiAction<UserInfo> Info(string pwd, string org, string prod = null) =>
		new() { Data = new() { USER_CODE = "ann", PASSWORD = pwd, ORG_CODE = org, PROD_CODE = prod, ip = "10.0.0.1" } };

	static int Rows<T>() => Biz.Db.Queryable<T>().Count();

	/// <summary>
	/// Inserts a session directly with LAST_ACCESS set hoursAgo in the past. The add call must
	/// report "1" before the token is returned.
	/// </summary>
	async Task<string> Session(double hoursAgo = 0) {
		var s = new SYS_BS_LOGIN { TOKEN = Guid.NewGuid().ToString("N"), USER_ID = "ann", LAST_ACCESS = DateTime.Now.AddHours(-hoursAgo) };
		Assert.Equal("1", (await login.AddLOG_BS_LOGINAsync(s)).Data);
		return s.TOKEN;
	}

	[Fact]
	public async Task BSLoginStoresSessionAndLog() {
		User();
		var res = await login.BSLogin(Info("pw", "O1"));
		Assert.True(res.IsSuccessed, res.Message);
		var stored = Biz.Db.Queryable<SYS_BS_LOGIN>().Single();
		// A single tuple comparison covers the returned token and the stored user, organisation
		// and client IP.
		Assert.Equal((res.Data.TOKEN, "ann", "O1", "10.0.0.1"), (stored.TOKEN, stored.USER_ID, stored.ORG_CODE, stored.CLIENT_IP));
		Assert.Equal("ann", Biz.Db.Queryable<LOG_BS_LOGIN>().Single().USER_ID);
	}

	[Theory]
	[InlineData("pw", "O2", "F1", "ENABLE", null)] // the organisation is only half-checked: the product lets in
	[InlineData("bad", "O1", null, "ENABLE", "SYS.Login.errMsg401")]
	[InlineData("pw", "O2", "F2", "ENABLE", "SYS.Login.isNotOrgCode")]
	[InlineData("pw", "O1", null, "DISABLE", "SYS.Login.dbTranError")]
	public async Task BSLoginChecksPasswordStatusAndRights(string pwd, string org, string? prod, string status, string? error) {
		User(status);
		var res = await login.BSLogin(Info(pwd, org, prod));
		// Success is expected exactly when no error key is given. A failure must carry the
		// translated key and store no session; for example, password "bad" gives the errMsg401
		// text and zero rows.
		Assert.Equal(error == null, res.IsSuccessed);
		if (error != null) Assert.Equal((Biz.T(error), 0), (res.Message, Rows<SYS_BS_LOGIN>()));
		else Assert.Equal(("F1", "Plant 1", null), (res.Data.FTY_CODE, res.Data.FTY_NAME, res.Data.ORG_CODE)); // O2 is not granted
	}

	[Fact]
	public async Task AddLoginAndGetBSLoginInfoDropSessionsIdleOverFourHours() {
		// Ages of 3.9 and 4.1 hours straddle the four-hour limit. Looking up the stale token
		// returns null and deletes its row, leaving only the fresh one.
		var fresh = await Session(3.9);
		var stale = await Session(4.1);
		Assert.Equal("ann", (await login.GetBSLoginInfo(fresh)).USER_ID);
		Assert.Null(await login.GetBSLoginInfo(stale));
		Assert.Equal(fresh, Biz.Db.Queryable<SYS_BS_LOGIN>().Single().TOKEN);
	}

	[Fact]
	public async Task BSSwitchOrgCodeChangesTheSessionToTheUsersOrganisations() {
		User();
		var token = await Session();
		// Any factory code is accepted, "F9" included. O2 is refused because it is only
		// half-checked, so the session keeps O1/F9.
		Assert.True((await login.BSSwitchOrgCode(token, "O1", "F9")).IsSuccessed);
		var refused = await login.BSSwitchOrgCode(token, "O2", "F1");
		Assert.Equal((false, Biz.T("SYS.Login.isNotOrgCode")), (refused.IsSuccessed, refused.Message));
		var s = await login.GetBSLoginInfo(token);
		Assert.Equal(("O1", "F9"), (s.ORG_CODE, s.FTY_CODE));
	}

	[Fact]
	public async Task BSLogoutDeletesTheSession() {
		var token = await Session();
		var other = await Session();
		Assert.True((await login.BSLogout(token)).IsSuccessed);
		Assert.Equal(other, Biz.Db.Queryable<SYS_BS_LOGIN>().Single().TOKEN);
	}

	[Fact]
	public async Task CSLoginStoresSessionAndLog() {
		User();
		// The CS login accepts "O9", which the role does not grant. The session stores the product
		// with a null organisation, while the log keeps the requested one.
		var res = await login.CSLogin(Info("pw", "O9", "F1"));
		Assert.True(res.IsSuccessed, res.Message);
		var s = Biz.Db.Queryable<SYS_CS_LOGIN>().Single();
		Assert.Equal((res.Data.TOKEN, "ann", "F1", null), (s.TOKEN, s.USER_ID, s.PROD_CODE, s.ORG_CODE));
		var log = Biz.Db.Queryable<LOG_CS_LOGIN>().Single();
		Assert.Equal(("ann", "O9"), (log.USER_ID, log.ORG_CODE));
	}

	[Fact]
	public async Task GetCSLoginInfoDropsIdleSessionsAndCSLogoutDeletes() {
		User();
		var a = (await login.CSLogin(Info("pw", "O1"))).Data.TOKEN;
		var b = (await login.CSLogin(Info("pw", "O1"))).Data.TOKEN;
		Assert.Equal("ann", (await login.GetCSLoginInfo(a)).USER_ID);
		// CSLogin stamps the current time, so session a is aged directly in the table. The lookup
		// then drops a, and logging out b leaves no rows.
		Biz.Db.Updateable<SYS_CS_LOGIN>().SetColumns(x => x.LAST_ACCESS == DateTime.Now.AddHours(-4.1)).Where(x => x.TOKEN == a).ExecuteCommand();
		Assert.Null(await login.GetCSLoginInfo(a));
		Assert.True((await login.CSLogout(b)).IsSuccessed);
		Assert.Equal(0, Rows<SYS_CS_LOGIN>());
	}
}
