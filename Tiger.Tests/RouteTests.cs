/*
 * Tests the route service on route graph tables and on product bindings: product operations,
 * product actions and an item's default route. The constructor empties those tables, plus the
 * work-order tables, before every test. The helpers build rows with fixed values. A route coded X
 * has ID "idX". Nodes, acts and edges default to route idR1. Product rows bind node N1 or action
 * A1 to product P1, customer C1 and organisation O1.
 */
using Rhea.Common;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class RouteTests {
	readonly IRoute R;
	public RouteTests(HostFixture host) {
		R = host.Resolve<IRoute>();
		Reset();
	}

	internal static void Reset() {
		HostFixture.Clear("MES_ROUTE", "MES_ROUTE_NODE", "MES_ROUTE_NODE_ACT", "MES_ROUTE_EDGE", "MES_ROUTE_NODE_POST", "MES_PROD_OPER", "MES_PROD_ACTION", "BAS_ITEM",
			"BIZ_MES_WO", "MES_WO_NODE", "MES_WO_NODE_ACT", "MES_WO_EDGE", "MES_WO_NODE_POST", "MES_WO_OPER", "MES_WO_ACTION");
	}

	internal static List<T> All<T>() => Biz.Db.Queryable<T>().ToList();
	internal static void Add<T>(params T[] rows) where T : class, new() => Biz.Db.Insertable(rows.ToList()).ExecuteCommand();
	internal static MES_ROUTE Rot(string code) => new() { ID = "id" + code, ROT_CODE = code, ROT_NAME = code };
	internal static MES_ROUTE_NODE Node(string id, string rot = "idR1") => new() { ID = id, ROT_ID = rot, NODE_NAME = id, GPH_X = 1, GPH_Y = 2, GPH_TEXT = "t" + id };
	internal static MES_ROUTE_NODE_ACT Act(string id, string node, string rot = "idR1") => new() { ID = id, NODE_ID = node, ROT_ID = rot, ACT_CODE = id };
	/// <summary>
	/// Every edge runs from N1 to N2, with a source x of 3 and a target y of 4; GetRouteData maps
	/// these to startPoint.x and pointsList[1].y.
	/// </summary>
	internal static MES_ROUTE_EDGE Edge(string id, string rot = "idR1") => new() { ID = id, ROT_ID = rot, SRC_NODE = "N1", TGT_NODE = "N2", GPH_SRC_X = 3, GPH_TGT_Y = 4 };
	internal static MES_PROD_OPER Oper(string rot, string prod = "P1", string cust = "C1") => new() { ROT_ID = rot, NODE_ID = "N1", PROD_CODE = prod, CUST_CODE = cust, AUTH_ORG = "O1" };
	static MES_PROD_ACTION PAct(string rot, string prod = "P1", string cust = "C1") => new() { ROT_ID = rot, ACT_ID = "A1", PROD_CODE = prod, CUST_CODE = cust };

	[Fact]
	public async Task SaveRouteUpsertsByKeyAndIsRefusedWhileItsCodeIsBound() {
		var r = Rot("R1");
		Assert.True((await R.SaveRoute(r)).IsSuccessed);
		r.ROT_NAME = "new";
		Assert.True((await R.SaveRoute(r)).IsSuccessed);
		Assert.Equal("new", Assert.Single(All<MES_ROUTE>()).ROT_NAME);

		// Once a product operation binds idR1, saving another ID with code R1 is refused and adds
		// no row.
		Add(Oper("idR1"));
		var other = Rot("R1");
		other.ID = "other";
		Assert.False((await R.SaveRoute(other)).IsSuccessed);
		Assert.Equal("idR1", Assert.Single(All<MES_ROUTE>()).ID);
	}

	[Fact]
	public async Task SaveNodesActsEdgesUpsertOnIdAndGhostRow() {
		Add(Node("N1"));
		Add(Act("A1", "N1"));
		Add(Edge("E1"));
		var n = Node("N1"); n.NODE_NAME = "x";
		var a = Act("A1", "N1"); a.ACT_CODE = "x";
		var e = Edge("E1"); e.TGT_NODE = "x";
		// N1 is updated by ID and N2 is inserted.
		Assert.True((await R.SaveNodes([n, Node("N2")])).IsSuccessed);
		Assert.True((await R.SaveActs([a])).IsSuccessed);
		Assert.True((await R.SaveEdges([e])).IsSuccessed);
		Assert.Equal(["N1x", "N2N2"], All<MES_ROUTE_NODE>().OrderBy(q => q.ID).Select(q => q.ID + q.NODE_NAME));
		Assert.Equal("x", Assert.Single(All<MES_ROUTE_NODE_ACT>()).ACT_CODE);
		Assert.Equal("x", Assert.Single(All<MES_ROUTE_EDGE>()).TGT_NODE);
		// A ghost row under the same ID is another key: it is inserted, which the primary key refuses.
		n.GHOST_ROW = true;
		Assert.False((await R.SaveNodes([n])).IsSuccessed);
	}

	[Fact]
	public async Task SaveRouteNodePostUpsertsByKey() {
		// Saving the same ID twice updates the row instead of adding one.
		var p = new MES_ROUTE_NODE_POST { ID = "P1", UPDATE_USER = "a" };
		Assert.True((await R.SaveRouteNodePost([p])).IsSuccessed);
		p.UPDATE_USER = "b";
		Assert.True((await R.SaveRouteNodePost([p])).IsSuccessed);
		Assert.Equal("b", Assert.Single(All<MES_ROUTE_NODE_POST>()).UPDATE_USER);
	}

	[Fact]
	public async Task SaveRouteDataAddsOpersAndActionsOnlyForNewNodesAndActs() {
		var old = Oper("idR1");
		old.IS_ACTIVE = "N";
		Add(old);
		var d = new RouteData { route = new() { ID = "idR1", PROD_CODE = "P1", CUST_CODE = "C1" }, nodes = [Node("N1"), Node("N2")], acts = [Act("A1", "N2")], edges = [] };
		// The second save adds nothing. The existing N1 operation keeps "N", while N2 gains an
		// active one, and the act's product action starts with SETUP_FINISH "N".
		Assert.True((await R.SaveRouteData(d)).IsSuccessed);
		Assert.True((await R.SaveRouteData(d)).IsSuccessed);
		Assert.Equal(["N1N", "N2Y"], All<MES_PROD_OPER>().OrderBy(q => q.NODE_ID).Select(q => q.NODE_ID + q.IS_ACTIVE));
		var act = Assert.Single(All<MES_PROD_ACTION>());
		Assert.Equal(("A1", "N2", "P1", "C1", "N"), (act.ACT_ID, act.NODE_ID, act.PROD_CODE, act.CUST_CODE, act.SETUP_FINISH));
	}

	[Fact]
	public async Task GetRouteGivesTheCodeOrAllOldestFirst() {
		var r1 = Rot("R1");
		var r2 = Rot("R2");
		// R2 is a day older, so an empty code returns all routes oldest first.
		r2.CREATE_TIME = r1.CREATE_TIME.AddDays(-1);
		Add(r1, r2);
		Assert.Equal(["R2", "R1"], (await R.GetRoute("")).Data.Select(q => q.ROT_CODE));
		Assert.Equal("idR1", Assert.Single((await R.GetRoute("R1")).Data).ID);
	}

	[Fact]
	public async Task GetRouteDataGivesTheGraphByIdOrCode() {
		Add(Rot("R1"), Rot("R2"));
		Add(Node("N1"), Node("N9", "idR2"));
		Add(Act("A1", "N1"));
		Add(Edge("E1"));
		// The route ID and the route code yield the same graph, which holds only R1's rows and not
		// N9. The text's y comes from GPH_Y.
		foreach (var key in new[] { "idR1", "R1" }) {
			var d = (await R.GetRouteData(key)).Data;
			Assert.Equal("R1", d.route.ROT_CODE);
			var n = Assert.Single(d.nodes).node;
			Assert.Equal(("N1", 1d, 2d, "tN1", 2d), (n.id, n.x, n.y, n.text.value, n.text.y));
			Assert.Equal("A1", Assert.Single(d.acts).node.id);
			var e = Assert.Single(d.edges).edge;
			Assert.Equal(("N1", "N2", 3d, 4d), (e.sourceNodeId, e.targetNodeId, e.startPoint.x, e.pointsList[1].y));
		}
		// An empty key or an unknown code fails.
		Assert.False((await R.GetRouteData("")).IsSuccessed);
		Assert.False((await R.GetRouteData("R7")).IsSuccessed);
	}

	[Fact]
	public async Task DeleteRouteRemovesItsGraphUnlessBoundToAProduct() {
		Add(Rot("R1"), Rot("R2"));
		Add(Node("N1"), Node("N9", "idR2"));
		Add(Act("A1", "N1"));
		Add(Edge("E1"));
		Add(Oper("idR1"));
		// A product operation blocks deletion, and both routes remain.
		Assert.False((await R.DeleteRoute("idR1")).IsSuccessed);
		Assert.Equal(2, All<MES_ROUTE>().Count);

		HostFixture.Clear("MES_PROD_OPER");
		// Deletion removes idR1's nodes, acts and edges, while idR2's N9 remains.
		Assert.True((await R.DeleteRoute("idR1")).IsSuccessed);
		Assert.Equal("idR2", Assert.Single(All<MES_ROUTE>()).ID);
		Assert.Equal("N9", Assert.Single(All<MES_ROUTE_NODE>()).ID);
		Assert.Empty(All<MES_ROUTE_NODE_ACT>());
		Assert.Empty(All<MES_ROUTE_EDGE>());
	}

	[Fact]
	public async Task SetDefaultRouteSetsOrClearsTheProductsDefault() {
		Add(new BAS_ITEM { ITEM_CODE = "P1", AUTH_ORG = "O1" });
		// The options carry the organisation that must own the item.
		ProdRotInput In(string prod, bool? on, string org = "O1") => new() { prodCode = prod, rotCode = "R1", isDefault = on, options = new AuthOption { OrgCode = org } };
		Assert.True((await R.SetDefaultRoute(In("P1", true))).IsSuccessed);
		Assert.Equal("R1", All<BAS_ITEM>()[0].DEFAULT_ROUTE);
		// A null isDefault clears the default to "", not null.
		Assert.True((await R.SetDefaultRoute(In("P1", null))).IsSuccessed);
		Assert.Equal("", All<BAS_ITEM>()[0].DEFAULT_ROUTE);
		// An unknown item, or one outside organisation O2, fails and leaves the value as it was.
		Assert.False((await R.SetDefaultRoute(In("P9", true))).IsSuccessed);
		Assert.False((await R.SetDefaultRoute(In("P1", true, "O2"))).IsSuccessed);
		Assert.Equal("", All<BAS_ITEM>()[0].DEFAULT_ROUTE);
	}

	[Fact]
	public async Task GetRoutePTreeFlagsTheDefaultRouteUnderTheProductsGroup() {
		Add(new BAS_ITEM { ITEM_CODE = "P1", DEFAULT_ROUTE = "R2" });
		Add(Rot("R1"), Rot("R2"));
		var elsewhere = Oper("idR1");
		elsewhere.AUTH_ORG = "O2";
		// Rows for another product or for O2 are left out of the tree.
		Add(Oper("idR1"), Oper("idR2"), Oper("idR2", "P2"), elsewhere);
		var rows = await R.GetRoutePTree("P1", "O1");
		// A group row "DefaultRoute_O1_P1" with an empty pid parents each route. Only R2, the
		// item's DEFAULT_ROUTE, is flagged.
		Assert.Equal(["DefaultRoute_O1_P1::False", "R1:DefaultRoute_O1_P1:False", "R2:DefaultRoute_O1_P1:True"],
			rows.Select(q => $"{q.code}:{q.pid}:{q.isDefault}"));
	}

	[Fact]
	public async Task DeleteProdRouteDeletesProductRowsOrClearsTheCustomer() {
		Add(Rot("R1"), Rot("R2"));
		Add(Oper("idR1"), Oper("idR1", "P2"), Oper("idR2"));
		Add(PAct("idR1"), PAct("idR1", "P2"), PAct("idR2"));
		Assert.False((await R.DeleteProdRoute(new() { rotCode = "R9", prodCode = "P1" })).IsSuccessed); // no such route: nothing goes
		// rotId with a product deletes that product's rows. rotCode with only a customer clears
		// the customer on R2's rows, leaving "idR2P1".
		Assert.True((await R.DeleteProdRoute(new() { rotId = "idR1", prodCode = "P1" })).IsSuccessed);
		Assert.True((await R.DeleteProdRoute(new() { rotCode = "R2", custCode = "C1" })).IsSuccessed);
		Assert.Equal(["idR1P2C1", "idR2P1"], All<MES_PROD_OPER>().Select(q => q.ROT_ID + q.PROD_CODE + q.CUST_CODE).Order());
		Assert.Equal(["idR1P2C1", "idR2P1"], All<MES_PROD_ACTION>().Select(q => q.ROT_ID + q.PROD_CODE + q.CUST_CODE).Order());
	}
}
