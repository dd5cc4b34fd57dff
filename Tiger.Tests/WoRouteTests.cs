/*
 * Tests IRoute's work-order route operations: reading an order's graph, saving it, saving node
 * posts, deleting routes and copying a product route onto an order. The constructor calls
 * RouteTests.Reset, and rows are seeded and read back through RouteTests helpers imported
 * statically. Wo builds an order on route R1 with ROUTE_STATUS 2 and an ID of "id" plus its
 * number. WNode builds a node, by default of WO1 on route idR1.
 */
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;
using static Tiger.Tests.RouteTests;

namespace Tiger.Tests;

[Collection("host")]
public class WoRouteTests {
	readonly IRoute R;
	public WoRouteTests(HostFixture host) {
		R = host.Resolve<IRoute>();
		Reset();
	}

	static BIZ_MES_WO Wo(int status, string no = "WO1") => new() { ID = "id" + no, ORDER_NO = no, ITEM_CODE = "P1", CUST_CODE = "C1", ROUTE_CODE = "R1", ROUTE_STATUS = 2, STATUS = status };
	/// <summary>
	/// GPH_X 5 and the text "t" plus id come back from GetWoRouteData as text.x and text.value.
	/// </summary>
	static MES_WO_NODE WNode(string id, string wo = "WO1", string rot = "idR1") => new() { ID = id, WORK_ORDER = wo, ROT_ID = rot, GPH_X = 5, GPH_TEXT = "t" + id };
	static BIZ_MES_WO TheWo => All<BIZ_MES_WO>().Single();
	/// <summary>An edge, node action, operation and action of WO1 on route idR1.</summary>
	static void AddRouteRows() {
		Add(new MES_WO_EDGE { WORK_ORDER = "WO1", ROT_ID = "idR1" });
		Add(new MES_WO_NODE_ACT { WORK_ORDER = "WO1", ROT_ID = "idR1" });
		Add(new MES_WO_OPER { WORK_ORDER = "WO1", ROT_ID = "idR1" });
		Add(new MES_WO_ACTION { WORK_ORDER = "WO1", ROT_ID = "idR1" });
	}
	static void AssertRouteRowsGone() {
		Assert.Empty(All<MES_WO_EDGE>());
		Assert.Empty(All<MES_WO_NODE_ACT>());
		Assert.Empty(All<MES_WO_OPER>());
		Assert.Empty(All<MES_WO_ACTION>());
	}

	[Fact]
	public async Task GetWoRouteDataGivesTheOrdersGraphByIdOrNumber() {
		Add(Wo(0), Wo(0, "WO2"));
		Add(Rot("R1"));
		Add(WNode("N1"), WNode("N2", "WO2"));
		Add(new MES_WO_NODE_ACT { ID = "A1", WORK_ORDER = "WO1" });
		Add(new MES_WO_EDGE { ID = "E1", WORK_ORDER = "WO1", SRC_NODE = "N1", GPH_TGT_X = 7 });
		// The order is found both by its ID idWO1 and by its number WO1, and WO2's node N2 never
		// appears.
		foreach (var key in new[] { "idWO1", "WO1" }) {
			var d = (await R.GetWoRouteData(key)).Data;
			Assert.Equal(("idR1", "WO1", "P1"), (d.route.ID, d.route.WORK_ORDER, d.route.PROD_CODE));
			var n = Assert.Single(d.nodes).node;
			Assert.Equal(("N1", 5d, "tN1"), (n.id, n.text.x, n.text.value));
			Assert.Equal("A1", Assert.Single(d.acts).node.id);
			var e = Assert.Single(d.edges).edge;
			Assert.Equal(("N1", 7d), (e.sourceNodeId, e.endPoint.x));
		}
		// An empty key and an unknown order both fail.
		Assert.False((await R.GetWoRouteData("")).IsSuccessed);
		Assert.False((await R.GetWoRouteData("WO9")).IsSuccessed);
	}

	[Fact]
	public async Task SaveWoRouteDataReplacesTheGraphAndAddsOpersAndActions() {
		Add(WNode("N0"), WNode("N9", "WO2"));
		Add(new MES_WO_EDGE { ID = "E0", WORK_ORDER = "WO1" });
		Add(new MES_WO_OPER { NODE_ID = "N1", IS_ACTIVE = "N" });
		var d = new WoRouteData {
			workorder = "WO1", nodes = [WNode("N1"), WNode("N2")], edges = [new() { ID = "E1", WORK_ORDER = "WO1" }],
			acts = [new() { ID = "A1", NODE_ID = "N2", WORK_ORDER = "WO1" }]
		};
		Assert.True((await R.SaveWoRouteData(d)).IsSuccessed);
		// WO1's nodes are replaced by N1 and N2 while WO2's N9 stays, and edge E0 gives way to E1.
		Assert.Equal(["N1", "N2", "N9"], All<MES_WO_NODE>().Select(q => q.ID).Order());
		Assert.Equal("E1", Assert.Single(All<MES_WO_EDGE>()).ID);
		Assert.Equal("A1", Assert.Single(All<MES_WO_NODE_ACT>()).ID);
		// The existing oper of N1 keeps IS_ACTIVE N, N2 gets a new oper marked Y, and the act on
		// N2 yields one action row.
		Assert.Equal(["N1N", "N2Y"], All<MES_WO_OPER>().Select(q => q.NODE_ID + q.IS_ACTIVE).Order());
		var a = Assert.Single(All<MES_WO_ACTION>());
		Assert.Equal(("A1", "N2", "WO1"), (a.ACT_ID, a.NODE_ID, a.WORK_ORDER));
	}

	[Fact]
	public async Task SaveWoRouteNodePostUpsertsByKey() {
		var p = new MES_WO_NODE_POST { ID = "P1", UPDATE_USER = "a" };
		Assert.True((await R.SaveWoRouteNodePost([p])).IsSuccessed);
		p.UPDATE_USER = "b";
		Assert.True((await R.SaveWoRouteNodePost([p])).IsSuccessed);
		// The second save updated the row with the same ID rather than adding one.
		Assert.Equal("b", Assert.Single(All<MES_WO_NODE_POST>()).UPDATE_USER);
	}

	[Fact]
	public async Task DeleteWoRouteRemovesTheRouteAndResetsTheOrder() {
		Add(Wo(1));
		Add(WNode("N1"), WNode("N9", "WO2"));
		AddRouteRows();
		Assert.True((await R.DeleteWoRoute(new() { wo = "WO1", rotId = "idR1" })).IsSuccessed);
		Assert.Equal("N9", Assert.Single(All<MES_WO_NODE>()).ID);
		AssertRouteRowsGone();
		// Removing the order's only route clears its status, route status and route code, and
		// WO2's node N9 is kept.
		Assert.Equal((0, 0, ""), (TheWo.STATUS, TheWo.ROUTE_STATUS, TheWo.ROUTE_CODE));
	}

	/// <summary>
	/// Of the statuses in the name, only 2 is tried: it fails and keeps node N1, while 5 is
	/// accepted.
	/// </summary>
	[Theory]
	[InlineData(2, false)]
	[InlineData(5, true)]
	public async Task DeleteWoRouteIsRefusedForStatusesTwoToFour(int status, bool ok) {
		Add(Wo(status));
		Add(WNode("N1"));
		Assert.Equal(ok, (await R.DeleteWoRoute(new() { wo = "WO1", rotId = "idR1" })).IsSuccessed);
		Assert.Equal(ok, All<MES_WO_NODE>().Count == 0);
	}

	[Fact]
	public async Task DeleteWoRouteKeepsTheOrderWhileAnotherRouteRemains() {
		Add(Wo(1));
		Add(WNode("N1"), WNode("N2", "WO1", "idR2"));
		Add(Rot("R1"));
		Assert.False((await R.DeleteWoRoute(new() { wo = "WO1", rotCode = "R9" })).IsSuccessed); // no such route: nothing goes
		Assert.Equal(2, All<MES_WO_NODE>().Count);
		// Route code R1 deletes node N1 only. Because N2 on idR2 remains, the order keeps status
		// 1, route status 2 and code R1.
		Assert.True((await R.DeleteWoRoute(new() { wo = "WO1", rotCode = "R1" })).IsSuccessed);
		Assert.Equal("N2", Assert.Single(All<MES_WO_NODE>()).ID);
		Assert.Equal((1, 2, "R1"), (TheWo.STATUS, TheWo.ROUTE_STATUS, TheWo.ROUTE_CODE));
	}

	[Fact]
	public async Task DeleteWoRouteWithoutAnOrderDeletesByRoute() {
		Add(WNode("N1"), WNode("N2", "WO2"), WNode("N3", "WO1", "idR2"));
		AddRouteRows();
		// For order WO9, which has no rows, nothing of WO1 or WO2 is deleted. Without an order,
		// every row of route idR1 goes, across WO1 and WO2, and only N3 on idR2 stays.
		Assert.True((await R.DeleteWoRoute(new() { wo = "WO9", rotId = "idR1" })).IsSuccessed);
		Assert.Equal(3, All<MES_WO_NODE>().Count);
		Assert.Single(All<MES_WO_ACTION>());
		Assert.True((await R.DeleteWoRoute(new() { rotId = "idR1" })).IsSuccessed);
		Assert.Equal("N3", Assert.Single(All<MES_WO_NODE>()).ID);
		AssertRouteRowsGone();
	}

	[Theory]
	[InlineData(0, true)]
	[InlineData(1, true)]
	[InlineData(2, false)]
	public async Task ProdRouteToWoTakesOnlyUnstartedOrders(int status, bool ok) {
		var wo = Wo(status);
		wo.ROUTE_STATUS = 0;
		Add(wo);
		// Orders with status 0 or 1 take the route, getting ROUTE_STATUS 1 and code R2; status 2
		// is refused and the order is left as seeded.
		Assert.Equal(ok, (await R.ProdRouteToWo(new() { wo = "WO1", rotCode = "R2" })).IsSuccessed);
		Assert.Equal(ok ? (1, "R2") : (0, "R1"), (TheWo.ROUTE_STATUS, TheWo.ROUTE_CODE));
		Assert.False((await R.ProdRouteToWo(new() { wo = "WO9" })).IsSuccessed);
	}

	[Fact]
	public async Task SetWoProcessCopiesTheProductRouteToTheOrder() {
		var wo = Wo(0);
		wo.ROUTE_STATUS = 0;
		Add(wo);
		Add(Rot("R1"));
		Add(Node("N1"), Node("N2"));
		Add(Act("A1", "N2"));
		Add(Edge("E1"));
		Add(Oper("idR1"), Oper("idR1", "P2"));
		Add(new MES_PROD_ACTION { ROT_ID = "idR1", PROD_CODE = "P1", NODE_ID = "N2", ACT_ID = "A1" });
		// SetWoProcess is called on the concrete Biz.Route.
		var route = (Biz.Route)R;
		var res = await route.SetWoProcess(new() { wo = "WO1", rotId = "nope" });
		// An unknown route ID fails with Data 2 and a message naming the ID, and leaves
		// ROUTE_STATUS at 0.
		Assert.Equal((false, 2, 0), (res.IsSuccessed, Convert.ToInt32(res.Data), TheWo.ROUTE_STATUS));
		Assert.Contains("nope", res.Message);
		res = await route.SetWoProcess(new() { wo = "WO1", rotId = "idR1" });
		Assert.True(res.IsSuccessed, res.Message);
		Assert.Equal(2, TheWo.ROUTE_STATUS);
		var nodes = All<MES_WO_NODE>();
		Assert.Equal(["N1", "N2"], nodes.Select(q => q.NODE_NAME).Order());
		Assert.All(nodes, q => Assert.Equal(("WO1", "P1"), (q.WORK_ORDER, q.PROD_CODE)));
		var edge = Assert.Single(All<MES_WO_EDGE>());
		// Nodes are copied under new IDs, so the edge, node act and action are checked against the
		// copy of N2 rather than its name. Of the two opers seeded, the one copied sits on the
		// edge's source node.
		Assert.Equal(nodes.Single(q => q.NODE_NAME == "N2").ID, edge.TGT_NODE);
		Assert.Equal(edge.TGT_NODE, Assert.Single(All<MES_WO_NODE_ACT>()).NODE_ID);
		Assert.Equal(edge.SRC_NODE, Assert.Single(All<MES_WO_OPER>()).NODE_ID);
		Assert.Equal(edge.TGT_NODE, Assert.Single(All<MES_WO_ACTION>()).NODE_ID);
	}

	[Fact]
	public async Task SetWoProcessIsRefusedWhileTheOrderRuns() {
		Add(Wo(2));
		Add(Rot("R1"));
		Add(Node("N1"));
		// Status 2 refuses the copy, and no node is written.
		Assert.False((await ((Biz.Route)R).SetWoProcess(new() { wo = "WO1", rotId = "idR1" })).IsSuccessed);
		Assert.Empty(All<MES_WO_NODE>());
	}
}
