/*
 * Tests the Excel import service on BAS_ITEM. Import inserts new rows and updates the one whose ID
 * matches the stored row, at a small and a larger count. ValidateTableImport labels each incoming
 * row without writing anything. Clear resets the table to the single stored item.
 */
using Newtonsoft.Json;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class ImportTests(HostFixture host) {
	readonly IImportExcel import = host.Resolve<IImportExcel>();
	/// <summary>
	/// Its ID is reused by the first imported row, so that row updates instead of inserting.
	/// </summary>
	readonly BAS_ITEM stored = new() { ITEM_CODE = "OLD", DEFAULT_ROUTE = "R1" };

	void Clear() {
		HostFixture.Clear("BAS_ITEM");
		Biz.Db.Insertable(stored).ExecuteCommand();
	}

	[Theory]
	[InlineData(3)]
	[InlineData(150)]
	public async Task ImportInsertsAndUpdatesByKey(int count) {
		Clear();
		var rows = Enumerable.Range(0, count).Select(i => new BAS_ITEM { ITEM_CODE = $"N{i}" }).ToList();
		rows[0].ID = stored.ID;
		var ret = await import.Import(new BAS_ITEM(), new ImportInput { EntityJson = JsonConvert.SerializeObject(rows) });
		Assert.True(ret.IsSuccessed);
		var items = Biz.Db.Queryable<BAS_ITEM>().ToList();
		// count rows in all: one updated in place, count − 1 inserted.
		Assert.Equal(count, items.Count);
		Assert.Equal("N0", items.Single(q => q.ID == stored.ID).ITEM_CODE);
	}

	[Fact]
	public async Task ValidateMarksEachRow() {
		Clear();
		var rows = new[] { ("OLD", "R2"), ("NEW", "R2"), ("BAD", null), ("OLD", null) }.Select(r => new BAS_ITEM { ITEM_CODE = r.Item1, DEFAULT_ROUTE = r.Item2 });
		// CheckJson names the fields that must be filled; where names the key used to match stored
		// rows.
		var input = new ImportValidateInput { EntityJson = JsonConvert.SerializeObject(rows), CheckJson = "[\"ITEM_CODE\",\"DEFAULT_ROUTE\"]", where = "[\"ITEM_CODE\"]" };
		var ret = await import.ValidateTableImport(new BAS_ITEM(), input);
		// OLD matches the stored key and NEW does not; the two rows with no DEFAULT_ROUTE fail the
		// checked fields and share one label.
		Assert.Equal(["修改", "新增", "数据异常", "数据异常"], ret.Data.Select(q => q.VALIDATION_TYPE));
		Assert.Single(Biz.Db.Queryable<BAS_ITEM>().ToList());
	}
}
