/*
 * Entities for users, groups, roles, menus, organisations, parameters, sessions and login logs,
 * plus two views. Access runs from SYS_USER through SYS_USERINGROUP, whose USER_ID holds
 * SYS_USER.ID, to a group code. From there it goes through SYS_USERGROUP_ROLE to a role's ID, and
 * on to that role's menu, organisation, factory and warehouse rows. The views V_USER_ORG and
 * V_USER_PROD flatten that chain, but they are keyed by the login name SYS_USER.USER_ID, not by
 * ID. Web (BS) and desktop (CS) logins each have a session table and a log table.
 */
using SqlSugar;

namespace Tiger.Model;

public class SYS_USER : DbEntity {
	/// <summary>The login name.</summary>
	public string USER_ID { get; set; }
	public string USER_NAME { get; set; }
	public string USER_PWD { get; set; }
	public string STATUS_CODE { get; set; }
}

/// <summary>A user in a group: USER_ID holds SYS_USER.ID.</summary>
public class SYS_USERINGROUP : DbEntity {
	/// <summary>
	/// The row ID, not the login name, even though the column shares its name with
	/// SYS_USER.USER_ID.
	/// </summary>
	public string USER_ID { get; set; }
	public string USERGROUP_CODE { get; set; }
}

/// <summary>A role of a group: ROLE_CODE holds SYS_ROLE.ID.</summary>
public class SYS_USERGROUP_ROLE : DbEntity {
	public string USERGROUP_CODE { get; set; }
	public string ROLE_CODE { get; set; }
}

public class SYS_ROLE : DbEntity {
	public string ROLE_CODE { get; set; }
	public string ROLE_DESC { get; set; }
	public string IS_ACTIVE { get; set; }
}

/// <summary>A menu of a role: ROLE_CODE holds SYS_ROLE.ID, FUNC_CODE the menu's ID.</summary>
public class SYS_ROLE_MENU : DbEntity {
	public string ROLE_CODE { get; set; }
	public string FUNC_CODE { get; set; }
	/// <summary>
	/// The menu, organisation, factory and warehouse grant tables each carry this flag beside the
	/// granted key.
	/// </summary>
	public string HALF_CHECK { get; set; }
}

public class SYS_ROLE_ORG : DbEntity {
	public string ROLE_CODE { get; set; }
	public string ORG_CODE { get; set; }
	public string HALF_CHECK { get; set; }
}

/// <summary>A factory of a role (PROD_CODE holds MES_FACTORY.FTY_CODE).</summary>
public class SYS_ROLE_PROD : DbEntity {
	public string ROLE_CODE { get; set; }
	public string PROD_CODE { get; set; }
	public string HALF_CHECK { get; set; }
}

public class SYS_ROLE_WH : DbEntity {
	public string ROLE_CODE { get; set; }
	public string WH_CODE { get; set; }
	public string HALF_CHECK { get; set; }
}

public class SYS_MENU : DbEntity {
	public string FUNC_CODE { get; set; }
	public string PFUNC_CODE { get; set; }
	public string FUNC_NAME { get; set; }
	public string FUNC_DESC { get; set; }
	public string FUNC_GROUP { get; set; }
	public string FUNC_TYPE { get; set; }
	public string FUNC_CLASS { get; set; }
	public string FUNC_ICON { get; set; }
	public string FUNC_URL { get; set; }
	public string GRAN_FLAG { get; set; }
	public string ALLOW_FLAG { get; set; }
	public string BUTTON_TYPE { get; set; }
	public string DO_METHOD { get; set; }
	public string PATH { get; set; }
	public string COMPONENT { get; set; }
	public string ICON_URL { get; set; }
	public int SEQ_NO { get; set; }
	public string IS_USE { get; set; }
	public string SHOW { get; set; }
	public string IGNOREKEEPALIVE { get; set; }
	public string IGNOREAUTH { get; set; }
	public string CURRENTACTIVEMENU { get; set; }
}

/// <summary>
/// Nodes link to their parent by ORG_CODE, not by ID.
/// </summary>
public class SYS_ORGANIZATION : DbEntity {
	public string ORG_CODE { get; set; }
	public string ORG_NAME { get; set; }
	/// <summary>The parent's ORG_CODE; empty at the root.</summary>
	public string PARENT { get; set; }
	public int SEQ_NO { get; set; }
	public int STATUS { get; set; }
	public string REMARK { get; set; }
	public string DEFAULTAPI { get; set; }
}

public class SYS_PARAM : DbEntity {
	public string PRMG_CODE { get; set; }
	public string PARAM_CODE { get; set; }
}

/// <summary>
/// Does not derive from DbEntity: its key is PRMG_CODE itself, and it has no ID or audit columns.
/// </summary>
public class SYS_PARAMGROUP {
	[SugarColumn(IsPrimaryKey = true)]
	public string PRMG_CODE { get; set; }
	/// <summary>
	/// SqlSugar matches SYS_PARAM.PRMG_CODE against this class's primary key. The list is filled
	/// only when a query includes the navigation.
	/// </summary>
	[Navigate(NavigateType.OneToMany, nameof(SYS_PARAM.PRMG_CODE))]
	public List<SYS_PARAM> Params { get; set; }
}

/// <summary>A web session.</summary>
public class SYS_BS_LOGIN : DbEntity {
	public string TOKEN { get; set; }
	public string USER_ID { get; set; }
	public string USER_NAME { get; set; }
	public string STATUS_CODE { get; set; }
	public int ACCOUNT_TYPE { get; set; }
	public string CLIENT_IP { get; set; }
	public string ORG_CODE { get; set; }
	/// <summary>
	/// A web session records the factory (FTY_CODE and FTY_NAME), where a desktop session records
	/// PROD_CODE.
	/// </summary>
	public string FTY_CODE { get; set; }
	public string FTY_NAME { get; set; }
	public DateTime LAST_ACCESS { get; set; }
}

/// <summary>A desktop session.</summary>
public class SYS_CS_LOGIN : DbEntity {
	public string TOKEN { get; set; }
	public string USER_ID { get; set; }
	public string USER_NAME { get; set; }
	public string STATUS_CODE { get; set; }
	public int ACCOUNT_TYPE { get; set; }
	public string CLIENT_IP { get; set; }
	public string ORG_CODE { get; set; }
	public string PROD_CODE { get; set; }
	public DateTime LAST_ACCESS { get; set; }
}

public class LOG_BS_LOGIN : DbEntity {
	public string USER_ID { get; set; }
	public string LOGIN_FROM { get; set; }
	public DateTime LOGIN_TIME { get; set; }
}

public class LOG_CS_LOGIN : DbEntity {
	public string USER_ID { get; set; }
	public string LOGIN_FROM { get; set; }
	public DateTime LOGIN_TIME { get; set; }
	/// <summary>
	/// Only the desktop log records ORG_CODE and PROD_CODE.
	/// </summary>
	public string ORG_CODE { get; set; }
	public string PROD_CODE { get; set; }
}

/// <summary>View: the organisations a user (by login name) reaches through groups and roles.</summary>
public class V_USER_ORG {
	/// <summary>
	/// A view, not a DbEntity: no key or audit columns.
	/// </summary>
	public string USER_ID { get; set; }
	public string ORG_CODE { get; set; }
}

/// <summary>View: the factories a user (by login name) reaches through groups and roles.</summary>
public class V_USER_PROD {
	public string USER_ID { get; set; }
	public string PROD_CODE { get; set; }
	public string PROD_NAME { get; set; }
}
