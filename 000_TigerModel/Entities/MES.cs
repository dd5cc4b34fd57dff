/*
 * Entities for factories, routes and work orders. A route is a graph: a MES_ROUTE header, with
 * nodes, acts and edges that each point to it through ROT_ID. Acts hang off a node through
 * NODE_ID, and edges join SRC_NODE to TGT_NODE. MES_PROD_OPER and MES_PROD_ACTION hold one
 * product's settings on a route node or act, keyed by product, customer, route and node (and act).
 * The MES_WO_ tables have the same shapes with WORK_ORDER added; they hold an order's own copy of
 * the route. System.ComponentModel supplies the Description attribute used on the work-order
 * status names.
 */
using System.ComponentModel;
using SqlSugar;

namespace Tiger.Model;

/// <summary>
/// Its FTY_CODE is what SYS_ROLE_PROD.PROD_CODE and the session FTY_CODE columns carry.
/// </summary>
public class MES_FACTORY : DbEntity {
	public string FTY_CODE { get; set; }
	public string FTY_NAME { get; set; }
	public string REMARK { get; set; }
}

public class MES_POSITION { }

/// <summary>A route header. WORK_ORDER, PROD_CODE and CUST_CODE are filled from a work order or
/// by the editor; they are not columns of the route.</summary>
public class MES_ROUTE : DbEntity {
	public string ROT_CODE { get; set; }
	public string ROT_NAME { get; set; }
	public string ROT_TYPE { get; set; }
	public string ROT_VER { get; set; }
	public string IS_ACTIVE { get; set; }
	public string REMARK { get; set; }
	[SugarColumn(IsIgnore = true)]
	public string WORK_ORDER { get; set; }
	[SugarColumn(IsIgnore = true)]
	public string PROD_CODE { get; set; }
	[SugarColumn(IsIgnore = true)]
	public string CUST_CODE { get; set; }
}

/// <summary>
/// A drawn step of a route. GPH_TYPE, GPH_X, GPH_Y, GPH_PROP and GPH_TEXT have counterparts by name
/// in the editor node's type, x, y, properties and text.
/// </summary>
public class MES_ROUTE_NODE : DbEntity {
	public string ROT_ID { get; set; }
	public string NODE_NAME { get; set; }
	public string OPER_CODE { get; set; }
	public string GPH_TYPE { get; set; }
	public double GPH_X { get; set; }
	public double GPH_Y { get; set; }
	public string GPH_PROP { get; set; }
	public string GPH_TEXT { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
	/// <summary>
	/// Only the route's node, act and edge tables have GHOST_ROW; the MES_WO_ copies do not. On
	/// TSK_TRIG the same flag is what Triggers filters out.
	/// </summary>
	public bool GHOST_ROW { get; set; }
	[SugarColumn(IsIgnore = true)]
	public node node { get; set; }
}

/// <summary>
/// An action drawn beside a node. It is positioned and drawn like a node, but it belongs to the
/// node named by NODE_ID, not straight to the route.
/// </summary>
public class MES_ROUTE_NODE_ACT : DbEntity {
	public string ROT_ID { get; set; }
	public string NODE_ID { get; set; }
	public string ACT_TYPE { get; set; }
	public string ACT_CODE { get; set; }
	public string GPH_TYPE { get; set; }
	public double GPH_X { get; set; }
	public double GPH_Y { get; set; }
	public string GPH_PROP { get; set; }
	public string GPH_TEXT { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
	public bool GHOST_ROW { get; set; }
	[SugarColumn(IsIgnore = true)]
	public node node { get; set; }
}

/// <summary>
/// A connection between two nodes. Its ends are stored as separate source and target coordinates,
/// matching the edge shape's startPoint and endPoint.
/// </summary>
public class MES_ROUTE_EDGE : DbEntity {
	public string ROT_ID { get; set; }
	public string SRC_NODE { get; set; }
	public string TGT_NODE { get; set; }
	public string GPH_TYPE { get; set; }
	public double GPH_SRC_X { get; set; }
	public double GPH_SRC_Y { get; set; }
	public double GPH_TGT_X { get; set; }
	public double GPH_TGT_Y { get; set; }
	public string GPH_PROP { get; set; }
	public bool GHOST_ROW { get; set; }
	[SugarColumn(IsIgnore = true)]
	public edge edge { get; set; }
}

/// <summary>
/// Has no members of its own, so a row holds only the key and audit columns from DbEntity.
/// </summary>
public class MES_ROUTE_NODE_POST : DbEntity { }

/// <summary>A product's operation on one route node.</summary>
public class MES_PROD_OPER : DbEntity {
	/// <summary>
	/// With CUST_CODE, ROT_ID and NODE_ID, this names one product's settings on one node of one
	/// route.
	/// </summary>
	public string PROD_CODE { get; set; }
	public string CUST_CODE { get; set; }
	public string ROT_ID { get; set; }
	public string NODE_ID { get; set; }
	/// <summary>
	/// NODE_NAME and OPER_CODE repeat the node's columns of the same names.
	/// </summary>
	public string NODE_NAME { get; set; }
	public string OPER_CODE { get; set; }
	/// <summary>
	/// The settings are strings, not bool.
	/// </summary>
	public string IS_ACTIVE { get; set; }
	public string CAN_SKIP { get; set; }
	public string IS_CALC_FPY { get; set; }
	public string ALLOW_DFT_IN { get; set; }
	public string IS_INPUT { get; set; }
	public string IS_OUTPUT { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
}

/// <summary>A product's action on one route act.</summary>
public class MES_PROD_ACTION : DbEntity {
	public string PROD_CODE { get; set; }
	public string CUST_CODE { get; set; }
	public string ROT_ID { get; set; }
	public string NODE_ID { get; set; }
	public string ACT_ID { get; set; }
	public string ACT_TYPE { get; set; }
	public string ACT_CODE { get; set; }
	/// <summary>
	/// RULE_CODE and ITEM_CODE share names with BAS_CODE_RULE.RULE_CODE and BAS_ITEM.ITEM_CODE.
	/// </summary>
	public string RULE_CODE { get; set; }
	public string ITEM_CODE { get; set; }
	public string TEST_CODE { get; set; }
	public string SAPL_CODE { get; set; }
	public string LABEL_CODE { get; set; }
	public string PKG_CODE { get; set; }
	public string IS_ACTIVE { get; set; }
	public string SETUP_FINISH { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
}

/// <summary>
/// The order's copy of a route node. It adds WORK_ORDER, PROD_CODE and CUST_CODE and has no
/// GHOST_ROW.
/// </summary>
public class MES_WO_NODE : DbEntity {
	public string WORK_ORDER { get; set; }
	public string PROD_CODE { get; set; }
	public string CUST_CODE { get; set; }
	public string ROT_ID { get; set; }
	public string NODE_NAME { get; set; }
	public string OPER_CODE { get; set; }
	public string GPH_TYPE { get; set; }
	public double GPH_X { get; set; }
	public double GPH_Y { get; set; }
	public string GPH_PROP { get; set; }
	public string GPH_TEXT { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
	[SugarColumn(IsIgnore = true)]
	public node node { get; set; }
}

public class MES_WO_NODE_ACT : DbEntity {
	public string WORK_ORDER { get; set; }
	public string PROD_CODE { get; set; }
	public string CUST_CODE { get; set; }
	public string ROT_ID { get; set; }
	public string NODE_ID { get; set; }
	public string ACT_TYPE { get; set; }
	public string ACT_CODE { get; set; }
	public string GPH_TYPE { get; set; }
	public double GPH_X { get; set; }
	public double GPH_Y { get; set; }
	public string GPH_PROP { get; set; }
	public string GPH_TEXT { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
	[SugarColumn(IsIgnore = true)]
	public node node { get; set; }
}

/// <summary>
/// Unlike the order's nodes and acts, the order's edges carry only WORK_ORDER, not PROD_CODE or
/// CUST_CODE.
/// </summary>
public class MES_WO_EDGE : DbEntity {
	public string WORK_ORDER { get; set; }
	public string ROT_ID { get; set; }
	public string SRC_NODE { get; set; }
	public string TGT_NODE { get; set; }
	public string GPH_TYPE { get; set; }
	public double GPH_SRC_X { get; set; }
	public double GPH_SRC_Y { get; set; }
	public double GPH_TGT_X { get; set; }
	public double GPH_TGT_Y { get; set; }
	public string GPH_PROP { get; set; }
	[SugarColumn(IsIgnore = true)]
	public edge edge { get; set; }
}

public class MES_WO_NODE_POST : DbEntity { }

/// <summary>
/// The same columns as MES_PROD_OPER, with WORK_ORDER in front.
/// </summary>
public class MES_WO_OPER : DbEntity {
	public string WORK_ORDER { get; set; }
	public string PROD_CODE { get; set; }
	public string CUST_CODE { get; set; }
	public string ROT_ID { get; set; }
	public string NODE_ID { get; set; }
	public string NODE_NAME { get; set; }
	public string OPER_CODE { get; set; }
	public string IS_ACTIVE { get; set; }
	public string CAN_SKIP { get; set; }
	public string IS_CALC_FPY { get; set; }
	public string ALLOW_DFT_IN { get; set; }
	public string IS_INPUT { get; set; }
	public string IS_OUTPUT { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
}

/// <summary>
/// The same columns as MES_PROD_ACTION, with WORK_ORDER in front.
/// </summary>
public class MES_WO_ACTION : DbEntity {
	public string WORK_ORDER { get; set; }
	public string PROD_CODE { get; set; }
	public string CUST_CODE { get; set; }
	public string ROT_ID { get; set; }
	public string NODE_ID { get; set; }
	public string ACT_ID { get; set; }
	public string ACT_TYPE { get; set; }
	public string ACT_CODE { get; set; }
	public string RULE_CODE { get; set; }
	public string ITEM_CODE { get; set; }
	public string TEST_CODE { get; set; }
	public string SAPL_CODE { get; set; }
	public string LABEL_CODE { get; set; }
	public string PKG_CODE { get; set; }
	public string IS_ACTIVE { get; set; }
	public string SETUP_FINISH { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
}

/// <summary>A work order.</summary>
public class BIZ_MES_WO : DbEntity {
	/// <summary>Work-order status. 0 not released, 1 released; 2 to 4 are production states in
	/// which the route may not change (SetWoProcess, DeleteWoRoute); 5 closed.</summary>
	public enum STATUSs {
		[Description("未下达")] NotPublish = 0,
		/// <summary>
		/// WO_INIT has the same value, 1. For 1, Enum.ToString may return either name, and
		/// Enum.GetValues lists both.
		/// </summary>
		[Description("已下达")] Published = 1,
		/// <summary>The last status before production (the same value as Published).</summary>
		[Description("已下达")] WO_INIT = Published,
		/// <summary>
		/// Values 2 to 4 have no member, so casting STATUS 3 to STATUSs gives an unnamed value
		/// whose ToString is "3".
		/// </summary>
		[Description("已关闭")] WO_CLOSED = 5,
	}
	/// <summary>Route status: 0 no route, 1 follows the product route (ProdRouteToWo), 2 the
	/// product route was copied to the order's own route tables (SetWoProcess).</summary>
	public enum ROUTE_STATUSs {
		/// <summary>
		/// Of the three route states, only 2 is named; 0 and 1 have no member.
		/// </summary>
		WO_FORMED = 2,
	}
	public string ORDER_NO { get; set; }
	public string ITEM_CODE { get; set; }
	public string CUST_CODE { get; set; }
	public string ROUTE_CODE { get; set; }
	/// <summary>
	/// Holds the enum's number, for example (int)ROUTE_STATUSs.WO_FORMED is 2, so it must be cast
	/// to be compared with the enum.
	/// </summary>
	public int ROUTE_STATUS { get; set; }
	public int STATUS { get; set; }
}

/// <summary>Rows of SP_MES_GET_ROUTE_PTREE: a product's routes under its default-route group
/// node (code "DefaultRoute_{org}_{prod}").</summary>
public class V_MES_ROUTE_PTREE {
	/// <summary>
	/// Does not derive from DbEntity, so it has no ID or audit columns.
	/// </summary>
	public string tid { get; set; }
	public string pid { get; set; }
	public string code { get; set; }
	public bool isDefault { get; set; }
}
