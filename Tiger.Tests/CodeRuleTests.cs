/*
 * Tests the code-rule cache against the database. Each test clears the rule, detail, generation,
 * history and item tables and seeds items I01 and I02, then inserts its own rules through Rule. It
 * then checks that the cache loads those rules, verifies codes part by part, and generates codes
 * while writing history rows and per-key serial state. Rule stamps a rule's details with a time
 * from Next, and every later call to Next returns a later time, so a rule inserted later always
 * looks newer than what the cache has seen. All tests share one host through the "host"
 * collection.
 */
using Rhea.Common;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;
using static Tiger.Model.BAS_CODE_DTL.DATA_TYPEs;

namespace Tiger.Tests;

[Collection("host")]
public class CodeRuleTests {
	/// <summary>
	/// Cache under test, resolved from the shared host container.
	/// </summary>
	readonly ICodeRuleCache cache;
	/// <summary>
	/// Static so the latest handed-out time survives the new class instance xUnit creates for each
	/// test.
	/// </summary>
	static DateTime last;
	/// <summary>
	/// Alias for the String member, whose bare name would clash with System.String under the static
	/// import.
	/// </summary>
	const BAS_CODE_DTL.DATA_TYPEs Str = BAS_CODE_DTL.DATA_TYPEs.String;

	public CodeRuleTests(HostFixture host) {
		cache = host.Resolve<ICodeRuleCache>();
		// Runs before every test; the two items give DB-checked and ColumnTables parts something
		// to match.
		HostFixture.Clear("BAS_CODE_RULE", "BAS_CODE_DTL", "BAS_CODE_GEN", "BAS_CODE_HIS", "BAS_ITEM");
		Biz.Db.Insertable(new List<BAS_ITEM> { new() { ITEM_CODE = "I01" }, new() { ITEM_CODE = "I02" } }).ExecuteCommand();
	}

	// Detail times only grow, so the cache sees each test's rules as newer.
	static DateTime Next() => last = (last > DateTime.Now ? last : DateTime.Now).AddSeconds(1);

	/// <summary>
	/// One detail per call; every detail checks against BAS_ITEM.ITEM_CODE, and CHECK_LENGTH 0 is
	/// left for date and time parts, which take their format from DATA_CASE.
	/// </summary>
	static BAS_CODE_DTL D(BAS_CODE_DTL.DATA_TYPEs type, int len = 0, string dataCase = null, int min = 1, int max = 999, int step = 1, string ignore = null, BAS_CODE_DTL.SERIAL_RESETs reset = 0) =>
		new() { DATA_TYPE = (int)type, CHECK_LENGTH = len, DATA_CASE = dataCase, REPEAT_TIMES = 1, SERIAL_MIN = min, SERIAL_MAX = max, SERIAL_INTERVAL = step, SERIAL_IGNORE = ignore, SERIAL_RESET = (int)reset, CHECK_TABLE = "BAS_ITEM", CHECK_FIELD = "ITEM_CODE" };

	static BAS_CODE_RULE Rule(string code, int priority, params BAS_CODE_DTL[] dtls) {
		var rule = new BAS_CODE_RULE { RULE_CODE = code, PRIORITY = priority, Details = [.. dtls] };
		var time = Next();
		// Links each detail to the rule, numbers them 1..n in argument order and gives them all
		// the same update time.
		for (var i = 0; i < dtls.Length; i++) (dtls[i].RULE_ID, dtls[i].RULE_SEQ, dtls[i].UPDATE_TIME) = (rule.ID, i + 1, time);
		Biz.Db.Insertable(rule).ExecuteCommand();
		Biz.Db.Insertable(dtls.ToList()).ExecuteCommand();
		return rule;
	}

	static int Rows<T>() => Biz.Db.Queryable<T>().Count();

	/// <summary>
	/// A loads with both details; B's details are pushed back to a time older than A's, so the
	/// cache treats nothing as newer and B stays unknown until every detail gets a fresh time.
	/// </summary>
	[Fact]
	public void RulesReloadOnlyWhenADetailIsNewer() {
		Rule("A", 0, D(Str, 2), D(SN, 3));
		Assert.Equal(2, cache.Rules.Single(q => q.RULE_CODE == "A").Details.Count);
		var b = Rule("B", 0, D(Str, 2));
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_DTL SET UPDATE_TIME = '2001-01-01' WHERE RULE_ID = @b", new SqlSugar.SugarParameter("@b", b.ID));
		Assert.Null(cache["B"]);
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_DTL SET UPDATE_TIME = @t", new SqlSugar.SugarParameter("@t", Next()));
		Assert.NotNull(cache["B"]);
	}

	[Fact]
	public void StartLoadsRulesOnItsThread() {
		// Stopped first so that S is inserted while no background load runs.
		cache.Stop();
		Rule("S", 0, D(Str, 2));
		cache.Start();
		// Gives the restarted thread time to load S before the details are removed.
		Thread.Sleep(2000);
		// With no details left the readers never reload, so only the thread can have loaded S.
		HostFixture.Clear("BAS_CODE_DTL");
		Assert.Single(cache["S"]!.Details);
	}

	[Theory]
	[InlineData("ABI010040", true)]
	[InlineData("ABI01004", false)]  // pattern
	[InlineData("ABI010005", false)] // below SERIAL_MIN
	[InlineData("ABI010105", false)] // above SERIAL_MAX
	[InlineData("ABI010027", false)] // off SERIAL_INTERVAL
	[InlineData("ABI010035", false)] // SERIAL_IGNORE
	[InlineData("ABI990040", false)] // not in CHECK_TABLE
	public void VerifyByRule(string code, bool pass) {
		// Parts are 2 free characters, 3 characters found in BAS_ITEM, and a 4-digit serial in
		// 10..100 on steps of 5 with 35 ignored; "ABI010040" is AB + I01 + 40, and 40 meets every
		// bound.
		var rule = Rule("V", 0, D(Str, 2), D(DB, 3), D(SN, 4, min: 10, max: 100, step: 5, ignore: "35"));
		Assert.Equal(pass, cache.Verify(code, rule).IsSuccessed);
	}

	/// <summary>
	/// 4000 parallel checks alternate a valid code with "ABI990027", which fails both the item
	/// lookup and the step; any crossover between calls would show up as a wrong result.
	/// </summary>
	[Fact]
	public void VerifyingTwoCodesAtOnceChecksEachCodesOwnParts() {
		var rule = Rule("V", 0, D(Str, 2), D(DB, 3), D(SN, 4, min: 10, max: 100, step: 5));
		var wrong = 0;
		Parallel.For(0, 4000, i => { if (cache.Verify(i % 2 == 0 ? "ABI010040" : "ABI990027", rule).IsSuccessed != (i % 2 == 0)) Interlocked.Increment(ref wrong); });
		Assert.Equal(0, wrong);
	}

	[Fact]
	public void VerifyByPredicateReturnsMatchesByPriority() {
		Rule("P1", 2, D(Str, 3));
		Rule("P2", 1, D(Str, 1), D(Number, 2));
		Rule("P3", 0, D(Str, 3));
		Rule("P4", 0, D(Number, 3));
		// X12 fits P1 (3 characters) and P2 (1 character plus 2 digits), not P4 (3 digits); the
		// predicate drops P3, and P2 comes first because its PRIORITY value is lower.
		var ret = cache.Verify("X12", q => q.RULE_CODE != "P3");
		Assert.Equal(["P2", "P1"], ((List<RuleVerifier>)ret.Data).Select(q => q.Rule.RULE_CODE));
		Assert.False(cache.Verify("X12", q => q.RULE_CODE == "P4").IsSuccessed);
	}

	[Fact]
	public void GenerateRecordsCode() {
		// The ColumnTables part takes the argument I01, then two-digit year, then a 3-digit serial
		// starting at the default minimum 1.
		var rule = Rule("G", 0, D(ColumnTables, 3), D(Date, dataCase: "yy"), D(SN, 3));
		var ret = cache.Generate("G", "I01");
		Assert.Equal($"I01{DateTime.Now:yy}001", ret.Data);
		Assert.Equal(ret.Data, Biz.Db.Queryable<BAS_CODE_HIS>().Single().GEN_CODE);
		// The serial counter is kept per argument value, here I01.
		Assert.Equal("I01", Biz.Db.Queryable<BAS_CODE_GEN>().Single().SERIAL_KEY);
		Assert.True(cache.Verify((string)ret.Data, rule).IsSuccessed);
	}

	[Fact]
	public void GenerateDateAndTimeByDataCase() {
		Rule("D", 0, D(Date, dataCase: "yyyy"), D(Date, dataCase: "q"), D(Date, dataCase: "mm"), D(Date, dataCase: "m"), D(Date, dataCase: "dy"), D(Time, dataCase: "hh"));
		var n = DateTime.Now;
		// Quarter is (Month + 2) / 3, so May gives 2; "m" picks one character per month, so
		// October gives A; "dy" is the DayOfWeek number, with Sunday as 0.
		Assert.Equal($"{n:yyyy}{(n.Month + 2) / 3}{n:MM}{"123456789ABC"[n.Month - 1]}{(int)n.DayOfWeek}{n:HH}", cache.Generate("D").Data);
	}

	[Fact]
	public void GenerateCountsSerialsPerKeyAndResets() {
		// One-digit serial from 3 to 6 with 4 skipped; ByMax restarts at the minimum after 6.
		Rule("G", 0, D(ColumnTables, 3), D(SN, 1, min: 3, max: 6, ignore: "4", reset: BAS_CODE_DTL.SERIAL_RESETs.ByMax));
		string Gen(string key) => (string)cache.Generate("G", key).Data;
		// I01 runs 3, 5, 6 and then wraps to 3; I02 keeps its own counter, which starts at 3.
		Assert.Equal(["I013", "I015", "I016", "I013", "I023"], new[] { "I01", "I01", "I01", "I01", "I02" }.Select(Gen));
		Assert.Equal(5, Rows<BAS_CODE_HIS>());
		// With reset 1 and I02's stored date one day back, I02 restarts at 3 while I01 carries on
		// to 5.
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_DTL SET SERIAL_RESET = 1");
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_GEN SET SERIAL_DATE = NOW() - INTERVAL 1 DAY WHERE SERIAL_KEY = 'I02'");
		Assert.Equal(["I015", "I023"], new[] { "I01", "I02" }.Select(Gen));
		// by week (from Sunday): last Saturday is last week, however few days ago
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_DTL SET SERIAL_RESET = 2");
		// DAYOFWEEK returns 1 for Sunday through 7 for Saturday, so subtracting it always lands on
		// the previous Saturday; on a Wednesday that is 4 days back.
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_GEN SET SERIAL_DATE = NOW() - INTERVAL DAYOFWEEK(NOW()) DAY WHERE SERIAL_KEY = 'I02'");
		Assert.Equal("I023", Gen("I02"));
		// by month: the same month of another year is another month
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_DTL SET SERIAL_RESET = 3");
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_GEN SET SERIAL_DATE = NOW() - INTERVAL 1 YEAR WHERE SERIAL_KEY = 'I02'");
		Assert.Equal(["I016", "I023"], new[] { "I01", "I02" }.Select(Gen));
		// I01 is now at its maximum under a monthly reset within the same month, so generation
		// fails.
		Biz.Db.Ado.ExecuteCommand("UPDATE BAS_CODE_GEN SET SERIAL_VALUE = 6");
		var ret = cache.Generate("G", "I01");
		Assert.Equal(Biz.L("BAS.CodeRule.GenerateException", "G", "I01").Default(), ret.Message);
		// 5 + 2 + 1 + 2 successful codes; the failed call adds no history row.
		Assert.Equal(10, Rows<BAS_CODE_HIS>());
	}

	[Fact]
	public void GenerateFailureMessages() {
		Rule("G", 0, D(ColumnTables, 3), D(SN, 3));
		// An unknown rule, a missing argument, a wrong-length argument and an argument absent from
		// BAS_ITEM each give their own message, and none of them writes anything.
		Assert.Equal(Biz.L("BAS.CodeRule.GenerateFailed.NotFound", "X", "I01").Default(), cache.Generate("X", "I01").Message);
		Assert.Equal(Biz.L("BAS.CodeRule.GenerateFailed.NotEnoughArgs", "G", "", 1).Default(), cache.Generate("G").Message);
		foreach (var arg in new[] { "I1", "I99" })
			Assert.Equal(Biz.L("BAS.CodeRule.GenerateFailed.NotPassValidation", "G", arg, arg, 1).Default(), cache.Generate("G", arg).Message);
		Assert.Equal(0, Rows<BAS_CODE_HIS>() + Rows<BAS_CODE_GEN>());
	}

	[Fact]
	public void TryGenerateWritesNothing() {
		Rule("T", 0, D(ColumnTables, 3), D(SN, 3));
		cache.Generate("T", "I01");
		// Previews advance no counter: I01 stays at 002 across repeats, and I02 gets no counter
		// row.
		Assert.Equal("I01002", cache.TryGenerate("T", "I01").Data);
		Assert.Equal("I01002", cache.TryGenerate("T", "I01").Data);
		Assert.Equal("I02001", cache.TryGenerate("T", "I02").Data);
		// Only the single real Generate wrote a history row and a counter row.
		Assert.Equal(2, Rows<BAS_CODE_HIS>() + Rows<BAS_CODE_GEN>());
		Assert.Equal("I01002", cache.Generate("T", "I01").Data);
	}

	[Fact]
	public void RuleExtensions() {
		Rule("E", 0, D(Str, 2), D(SN, 2));
		var rule = cache["E"]!;
		// The extensions on a loaded rule take the free part as an argument; Generate still yields
		// 01 because the preview before it changed nothing.
		Assert.Equal("AB01", rule.TryGenerate("AB").Data);
		Assert.Equal("AB01", rule.Generate("AB").Data);
		Assert.Equal([true, false], new[] { "AB01", "ABC1" }.Select(c => rule.Verify(c).IsSuccessed));
	}
}
