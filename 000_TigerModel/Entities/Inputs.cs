/*
 * Request and response shapes exchanged with the web client: login details, the menu tree with its
 * route metadata, parameters for saving menus and roles, route graphs for the graph editor,
 * route-assignment inputs and import inputs. None of these classes has behaviour; each is only
 * settable properties. RouteData and WoRouteData pair a route header with lists of node, act and
 * edge entities. Each of those entities can carry a node or edge object in the editor's shape,
 * built from point and nodeText.
 */
#pragma warning disable CS8981 // node, edge and point are the names the code uses
using Rhea.Common;

namespace Tiger.Model;

/// <summary>A login request.</summary>
public class UserInfo {
	public string USER_CODE { get; set; }
	public string PASSWORD { get; set; }
	public string ORG_CODE { get; set; }
	public string PROD_CODE { get; set; }
	public string FTY_CODE { get; set; }
	public string ip { get; set; }
	/// <summary>
	/// Optional nested object; it holds nation, province and city as plain strings.
	/// </summary>
	public AdInfo ad_info { get; set; }
}

/// <summary>Where a login comes from.</summary>
public class AdInfo {
	public string nation { get; set; }
	public string province { get; set; }
	public string city { get; set; }
}

/// <summary>A node of the menu tree sent to the web client.</summary>
public class MenuItem {
	public string id { get; set; }
	public string func_code { get; set; }
	public string path { get; set; }
	public string name { get; set; }
	public string component { get; set; }
	public string pages { get; set; }
	public string url { get; set; }
	/// <summary>
	/// RouteMeta repeats icon, orderNo, btnType and doMethod from the item itself. Its
	/// currentActiveMenu, ignoreKeepAlive and ignoreAuth share names with SYS_MENU columns, but
	/// they are bool here and strings there.
	/// </summary>
	public RouteMeta meta { get; set; }
	public string keepalive { get; set; }
	public string show { get; set; }
	public string menuName { get; set; }
	public DateTime createTime { get; set; }
	public string status { get; set; }
	public string icon { get; set; }
	public string func_type { get; set; }
	public string func_group { get; set; }
	public string btnType { get; set; }
	public string doMethod { get; set; }
	public string parentMenu { get; set; }
	public int orderNo { get; set; }
	/// <summary>
	/// Nests MenuItem inside MenuItem, so the tree can go to any depth.
	/// </summary>
	public List<MenuItem> children { get; set; }
	/// <summary>
	/// These upper-case members share names with SYS_MENU columns (FUNC_CODE, FUNC_NAME, FUNC_ICON,
	/// FUNC_URL, SEQ_NO, GRAN_FLAG), beside the lower-case members that describe the same menu.
	/// </summary>
	public string FUNC_CODE { get; set; }
	public string FUNC_NAME { get; set; }
	public string FUNC_ICON { get; set; }
	public string FUNC_URL { get; set; }
	public int SEQ_NO { get; set; }
	public string GRAN_FLAG { get; set; }
}

public class RouteMeta {
	public string menuId { get; set; }
	public string menuCode { get; set; }
	public string title { get; set; }
	public string icon { get; set; }
	public int orderNo { get; set; }
	public string btnType { get; set; }
	public string doMethod { get; set; }
	public string currentActiveMenu { get; set; }
	public bool hideMenu { get; set; }
	public bool showMenu { get; set; }
	public bool ignoreKeepAlive { get; set; }
	public bool ignoreAuth { get; set; }
}

public class SaveMenuParams {
	public bool isUpdate { get; set; }
	public string id { get; set; }
	public string menuName { get; set; }
	public string parentMenu { get; set; }
	public string path { get; set; }
	public string component { get; set; }
	public string icon { get; set; }
	/// <summary>
	/// Nullable, unlike MenuItem.orderNo, so a save request can leave the order unset.
	/// </summary>
	public int? orderNo { get; set; }
	public string status { get; set; }
	public string show { get; set; }
	public string keepalive { get; set; }
	public string func_type { get; set; }
	public string func_group { get; set; }
	public string func_class { get; set; }
	public string btnType { get; set; }
	public string doMethod { get; set; }
}

public class SaveRoleStrictlyParams {
	public bool isUpdate { get; set; }
	public string ID { get; set; }
	public string ROLE_CODE { get; set; }
	public string ROLE_DESC { get; set; }
	public string IS_ACTIVE { get; set; }
	/// <summary>
	/// The four trees each split their keys into Checked and halfChecked. The role tables for
	/// menus, organisations, factories and warehouses each keep a HALF_CHECK column beside the key.
	/// </summary>
	public CheckedItems menu { get; set; }
	public CheckedItems org { get; set; }
	public CheckedItems wh { get; set; }
	public CheckedItems fty { get; set; }
}

/// <summary>The checked and half-checked keys of a tree control.</summary>
public class CheckedItems {
	public List<string> Checked { get; set; }
	public List<string> halfChecked { get; set; }
}

/// <summary>A route as the graph editor draws it.</summary>
public class RouteData {
	public MES_ROUTE route { get; set; }
	public List<MES_ROUTE_NODE> nodes { get; set; }
	/// <summary>
	/// Acts point at their node through NODE_ID, so an act belongs with a node in the nodes list.
	/// </summary>
	public List<MES_ROUTE_NODE_ACT> acts { get; set; }
	public List<MES_ROUTE_EDGE> edges { get; set; }
}

/// <summary>A work order's route as the graph editor draws it.</summary>
public class WoRouteData {
	/// <summary>
	/// The order number also appears as WORK_ORDER on each MES_WO_ node, act and edge row.
	/// </summary>
	public string workorder { get; set; }
	public MES_ROUTE route { get; set; }
	public List<MES_WO_NODE> nodes { get; set; }
	public List<MES_WO_NODE_ACT> acts { get; set; }
	public List<MES_WO_EDGE> edges { get; set; }
}

public class node {
	public string id { get; set; }
	public string type { get; set; }
	public double x { get; set; }
	public double y { get; set; }
	/// <summary>
	/// Kept as a string, like the GPH_PROP column of the node entities.
	/// </summary>
	public string properties { get; set; }
	public nodeText text { get; set; }
}

public class nodeText {
	public double x { get; set; }
	public double y { get; set; }
	public string value { get; set; }
}

public class edge {
	public string id { get; set; }
	public string type { get; set; }
	public string sourceNodeId { get; set; }
	public string targetNodeId { get; set; }
	public string properties { get; set; }
	public point startPoint { get; set; }
	public point endPoint { get; set; }
	/// <summary>
	/// The bends between startPoint and endPoint. The edge entities have columns only for the
	/// source and target coordinates.
	/// </summary>
	public List<point> pointsList { get; set; }
}

public class point {
	public double x { get; set; }
	public double y { get; set; }
}

public class WoRotInput {
	public string wo { get; set; }
	public string rotId { get; set; }
	public string rotCode { get; set; }
	/// <summary>
	/// Only the assigning input carries userId; DelWoRotInput has the same fields without it.
	/// </summary>
	public string userId { get; set; }
}

public class DelWoRotInput {
	public string wo { get; set; }
	public string rotId { get; set; }
	public string rotCode { get; set; }
}

public class DelProdRotInput {
	public string rotId { get; set; }
	public string rotCode { get; set; }
	public string prodCode { get; set; }
	/// <summary>
	/// Carries custCode, which ProdRotInput does not.
	/// </summary>
	public string custCode { get; set; }
}

public class ProdRotInput {
	public string prodCode { get; set; }
	public string rotCode { get; set; }
	/// <summary>Only true sets the product's default route; false or null clears it.</summary>
	public bool? isDefault { get; set; }
	public AuthOption options { get; set; }
}

public class ImportInput {
	/// <summary>
	/// The rows to import, as JSON text.
	/// </summary>
	public string EntityJson { get; set; }
}

public class ImportValidateInput {
	public string EntityJson { get; set; }
	/// <summary>JSON list of the property names to check.</summary>
	public string CheckJson { get; set; }
	/// <summary>JSON list of the property names that find the stored row.</summary>
	public string where { get; set; }
}

public class GetWoInput { }
public class MailBodyEntity { }
public class MailServerInformation { }
public class SendResultEntity { }
public class SendServerConfigurationEntity { }
