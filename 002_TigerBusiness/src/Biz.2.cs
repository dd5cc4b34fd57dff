/*
 * Saves menus, roles and the role-to-group links, and builds menu and organisation trees plus flat
 * lists of factories and system parameters for the client. Multi-row writes run inside a SqlSugar
 * transaction, and a failed transaction is reported back through an ApiAction. The two tree
 * builders recurse from a parent code: menus by PFUNC_CODE against FUNC_CODE, organisations by
 * PARENT against ORG_CODE. SaveMenu walks up the tree with GetRootMenu to collect a new menu's
 * ancestors. Organisations and factories are returned as indented JSON in which null properties
 * are left out.
 */
using SqlSugar;
using Tiger.Model;
using Rhea.Common;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Tiger.IBusiness;

namespace Tiger.Business
{

    public partial class Biz : IBiz, ILogin, ISystem
    {
       
        /// <summary>
        /// Writes one SYS_MENU row from the request. The row is looked up by id, and its fields are
        /// overwritten when found or a new row is built when not. Whether it is then updated or
        /// inserted depends only on data.isUpdate, not on whether a row was found.
        /// </summary>
        public async Task<ApiAction> SaveMenu(ApiAction<SaveMenuParams> action, bool Async = true)
        {
            ApiAction result = new ApiAction();
            Tiger.Model.SYS_MENU func = null;
            try
            {
                var data = action.Data;
                var db = Db;
                // The lookup, the write and the role-menu update all run in one transaction, so an
                // error in any of them undoes the others and shows up in dbTran.
                var dbTran = db.UseTran(() =>
                {
                    // An existing row keeps its FUNC_CODE and FUNC_CLASS; only the fields assigned
                    // below change.
                    func = Db.Queryable<Tiger.Model.SYS_MENU>().Where(x => x.ID == data.id).First();
                    if (func != null)
                    {
                        func.FUNC_NAME = data.menuName;
                        func.IS_USE = data.status;
                        func.PFUNC_CODE = data.parentMenu;
                        func.PATH = data.path;
                        func.ICON_URL = data.icon;
                        func.SEQ_NO = data.orderNo.Value;
                        func.FUNC_TYPE = data.func_type;
                        func.BUTTON_TYPE = data.btnType;
                        func.DO_METHOD = data.doMethod;
                        // A menu of func_type "0" sent with no component gets "LAYOUT"; any other
                        // type keeps the component as sent, even when it is empty.
                        func.COMPONENT = string.IsNullOrEmpty(data.component) && data.func_type == "0" ? "LAYOUT" : data.component;
                        func.IGNOREKEEPALIVE = data.keepalive;
                        func.SHOW = data.show;
                        func.FUNC_GROUP = data.func_group;
                    }
                    else
                    {
                        // ID reuses the caller's id when one is given, else a new GUID in "N" form
                        // (32 hex digits, no hyphens). FUNC_CODE is always a new GUID, so children
                        // can only point to this menu after it is saved. FUNC_CLASS defaults to
                        // "BS".
                        func = new Tiger.Model.SYS_MENU()
                        {
                            ID = data.id ?? Guid.NewGuid().ToString("N"),
                            FUNC_CODE = Guid.NewGuid().ToString("N"),
                            FUNC_NAME = data.menuName,
                            FUNC_DESC = data.menuName,
                            FUNC_GROUP = data.func_group,
                            FUNC_TYPE = data.func_type,
                            BUTTON_TYPE = data.btnType,
                            DO_METHOD = data.doMethod,
                            PFUNC_CODE = data.parentMenu,
                            FUNC_CLASS = data.func_class ?? "BS",
                            PATH = data.path,
                            ICON_URL = data.icon,
                            SEQ_NO = data.orderNo.Value,
                            IS_USE = data.status,
                            COMPONENT = string.IsNullOrEmpty(data.component) && data.func_type == "0" ? "LAYOUT" : data.component,
                            IGNOREKEEPALIVE = data.keepalive,
                            SHOW = data.show
                        };
                    }
                    if (data != null && data.isUpdate)
                    {
                        db.Updateable(func, "system").ExecuteCommand();
                    }
                    else
                    {
                        // After the insert, every ancestor of the new menu is gathered so that
                        // role grants on them can be changed.
                        db.Insertable(func, "system").ExecuteCommand();
                        var items = new List<Tiger.Model.SYS_MENU>();
                        GetRootMenu(func, ref items);
                        var roles = items.Select(x => x.ID).ToList();
                        // For every role at once, role-menu rows whose FUNC_CODE equals an
                        // ancestor's ID, or equals "system", are set to HALF_CHECK "Y". Example: a
                        // new menu under B, where B sits under A, marks the rows for B's and A's
                        // IDs in all roles.
                        db.Updateable<SYS_ROLE_MENU>()
                        .SetColumns(t => t.HALF_CHECK == "Y")
                        .Where(x => roles.Contains(x.FUNC_CODE) || x.FUNC_CODE == "system")
                        .ExecuteCommand();
                    }
                });
                // On failure the transaction's error text is appended to Message. On success the
                // untouched default ApiAction is returned.
                if (!dbTran.IsSuccess)
                {
                    result.Data = null;
                    result.IsSuccessed = false;
                    result.Message += "保存数据失败：" + dbTran.ErrorMessage;
                    return result;
                }
            }
            catch (Exception ex) { }
            return result;
        }
        /// <summary>
        /// Builds the subtree under parent recursively. Rows whose PFUNC_CODE equals parent become
        /// children in SEQ_NO order, and each child then collects its own children by its
        /// FUNC_CODE. A node with no children keeps children as null rather than an empty list.
        /// </summary>
        private static void GetMenuItem(List<Tiger.Model.SYS_MENU> data, string parent, ref MenuItem pMenuItem)
        {
            var dataTmp = data.OrderBy(x => x.SEQ_NO).ToList().FindAll(t => t.PFUNC_CODE == parent).ToList().Distinct().ToList();
            if (dataTmp.Count > 0)
            {
                foreach (var item in dataTmp)
                {
                    MenuItem childMenu = new MenuItem();
                    childMenu.id = item.ID;
                    childMenu.func_code = item.FUNC_CODE;
                    // Any path that begins with "/dashboard", such as "/dashboard/analysis", is
                    // shortened to "/dashboard". A null path becomes "".
                    childMenu.path = (item.PATH ?? "").StartsWith("/dashboard") ? "/dashboard" : (item.PATH ?? "");
                    childMenu.name = item.FUNC_NAME;
                    // A missing path or "#" makes the node a layout container, whatever COMPONENT
                    // holds.
                    childMenu.component = item.PATH == null || item.PATH == "#" ? "LAYOUT" : item.COMPONENT;
                    // For PDA menus the component is also copied into pages, and ICON_URL is used
                    // as the url.
                    if (item.FUNC_CLASS == "PDA")
                    {
                        childMenu.pages = childMenu.component;
                        childMenu.url = item.ICON_URL;
                    }
                    childMenu.meta = new Model.RouteMeta();
                    childMenu.meta.icon = item.ICON_URL;
                    childMenu.meta.orderNo = item.SEQ_NO;
                    childMenu.meta.title = item.FUNC_NAME;
                    childMenu.meta.menuId = item.ID;
                    childMenu.meta.menuCode = item.FUNC_CODE;
                    childMenu.meta.btnType = item.BUTTON_TYPE;
                    childMenu.meta.doMethod = item.DO_METHOD;
                    if (!string.IsNullOrEmpty(item.IGNOREKEEPALIVE))
                    {
                        // ignoreKeepAlive is true only when IGNOREKEEPALIVE is "0". An empty value
                        // leaves the meta default in place.
                        childMenu.meta.ignoreKeepAlive = item.IGNOREKEEPALIVE == ('0'.ToString()) ? true : false;
                    }
                    if (!string.IsNullOrEmpty(item.CURRENTACTIVEMENU))
                    {
                        childMenu.meta.currentActiveMenu = item.CURRENTACTIVEMENU;
                    }
                    if (!string.IsNullOrEmpty(item.SHOW))
                    {
                        // SHOW "1" hides the menu and "0" shows it; any other non-empty value sets
                        // both flags to false.
                        childMenu.meta.hideMenu = item.SHOW == ('1'.ToString()) ? true : false;
                        childMenu.meta.showMenu = item.SHOW == ('0'.ToString()) ? true : false;
                    }
                    if (!string.IsNullOrEmpty(item.IGNOREAUTH))
                    {
                        childMenu.meta.ignoreAuth = item.IGNOREAUTH == "Y";
                    }
                    childMenu.keepalive = item.IGNOREKEEPALIVE;
                    childMenu.show = item.SHOW;
                    childMenu.menuName = item.FUNC_NAME;
                    childMenu.createTime = item.CREATE_TIME;
                    childMenu.icon = childMenu.meta.icon;
                    childMenu.func_type = item.FUNC_TYPE;
                    childMenu.btnType = item.BUTTON_TYPE;
                    childMenu.doMethod = item.DO_METHOD;
                    childMenu.parentMenu = item.PFUNC_CODE;
                    childMenu.func_group = item.FUNC_GROUP;
                    childMenu.orderNo = item.SEQ_NO;
                    childMenu.status = item.IS_USE;
                    childMenu.children = null;
                    // The recursion ends at menus that no row names as its parent.
                    GetMenuItem(data, item.FUNC_CODE, ref childMenu);
                    // The children list is created only when the first child is added, which is
                    // why leaf nodes keep null.
                    if (pMenuItem.children == null)
                    {
                        pMenuItem.children = new List<MenuItem>();
                    }
                    pMenuItem.children.Add(childMenu);
                }
            }
        }

        /// <summary>
        /// Collects the ancestors of menu into items, nearest first, by looking up the row whose
        /// FUNC_CODE equals the current PFUNC_CODE and repeating from there. Example: C under B
        /// under A gives [B, A]. The walk stops when no parent row is found.
        /// </summary>
        private static void GetRootMenu(Tiger.Model.SYS_MENU menu, ref List<Tiger.Model.SYS_MENU> items)
        {
            Tiger.Model.SYS_MENU menuRet = null;
            try
            {
                // A parent whose FUNC_CODE is "system01" is never matched, so the walk stops below
                // it. Single throws when more than one row matches.
                menuRet = Db.Queryable<Tiger.Model.SYS_MENU>().Where(q => q.FUNC_CODE == menu.PFUNC_CODE && q.FUNC_CODE != "system01").Single();
                if (menuRet != null)
                {
                    // An ancestor already in items is not added twice, but the walk still goes on
                    // from it.
                    if (!items.Where(x => x.FUNC_CODE == menuRet.FUNC_CODE).Any())
                    {
                        items.Add(menuRet);
                    }
                    GetRootMenu(menuRet, ref items);
                }
            }
            catch (Exception ex) {

                // Any lookup error is only logged; the ancestors found so far stay in items, and
                // the caller carries on with them.
                Logger.Default.Fatal($"获取菜单[{menu.FUNC_CODE}]的root菜单异常: "+ex.Message);
            }
           
        }


        /// <summary>
        /// Returns the organisation tree as JSON. orgName must equal ORG_NAME exactly to pick a
        /// single root, and a name that matches nothing falls back to all parentless roots. status,
        /// when given, must parse as an integer, since Convert.ToInt32 throws otherwise.
        /// </summary>
        public async Task<string> getOrgTreeList(string orgName, string status)
        {
            var data = new List<OrgItem>();
            Tiger.Model.SYS_ORGANIZATION func = null;
            if (!string.IsNullOrEmpty(orgName))
                func = Db.Queryable<Tiger.Model.SYS_ORGANIZATION>().Where(x => x.ORG_NAME == orgName).First();
            // The status filter is applied before the tree is built, so children with another
            // status are left out, along with their whole subtrees.
            var items = await Db.Queryable<Tiger.Model.SYS_ORGANIZATION>()
                .WhereIF(!string.IsNullOrEmpty(status), q => q.STATUS == Convert.ToInt32(status))
                .OrderBy(x => x.SEQ_NO).Distinct().ToListAsync();
            // A found organisation is the tree's only root; otherwise the roots are the rows without a parent.
            var entities = items.OrderBy(x => x.SEQ_NO).ToList().FindAll(t => func == null ? string.IsNullOrEmpty(t.PARENT) : t.ID == func.ID).ToList();
            foreach (var item in entities)
            {
                OrgItem deptItem = new OrgItem();
                deptItem.id = item.ID;
                deptItem.deptCode = item.ORG_CODE;
                deptItem.deptName = item.ORG_NAME;
                deptItem.PARENT = item.PARENT;
                deptItem.createTime = item.CREATE_TIME.ToString("yyyy-MM-dd HH:mm:ss");
                deptItem.status = item.STATUS;
                deptItem.remark = item.REMARK;
                deptItem.orderNo = item.SEQ_NO;
                // children is always set to a list, so leaves serialise as an empty array and not
                // as a missing property.
                deptItem.children = new List<OrgItem>();
                deptItem.DefaultApi = item.DEFAULTAPI;
                GetOrgItem(items, item.ORG_CODE, ref deptItem);
                data.Add(deptItem);
            }

            // Null fields such as an empty remark are left out of the JSON entirely.
            var jsonSetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            var json = JsonConvert.SerializeObject(data, Formatting.Indented, jsonSetting);
            return json;
        }

        /// <summary>
        /// Recursive counterpart of the menu builder for organisations. It matches PARENT against
        /// ORG_CODE and appends children in SEQ_NO order to the list the caller has already
        /// created.
        /// </summary>
        private static void GetOrgItem(List<Tiger.Model.SYS_ORGANIZATION> data, string parent, ref OrgItem pOrgItem)
        {
            var dataTmp = data.OrderBy(x => x.SEQ_NO).ToList().FindAll(t => t.PARENT == parent).ToList().Distinct().ToList();
            if (dataTmp.Count > 0)
            {
                foreach (var item in dataTmp)
                {
                    OrgItem childOrg = new OrgItem();
                    childOrg.id = item.ID;
                    childOrg.deptCode = item.ORG_CODE;
                    childOrg.deptName = item.ORG_NAME;
                    childOrg.PARENT = item.PARENT;
                    childOrg.createTime = item.CREATE_TIME.ToString("yyyy-MM-dd HH:mm:ss");
                    childOrg.status = item.STATUS;
                    childOrg.remark = item.REMARK;
                    childOrg.orderNo = item.SEQ_NO;
                    childOrg.children = new List<OrgItem>();
                    childOrg.DefaultApi = item.DEFAULTAPI;
                    GetOrgItem(data, item.ORG_CODE, ref childOrg);
                    pOrgItem.children.Add(childOrg);
                }
            }
        }

        /// <summary>
        /// Returns factories as a flat JSON list shaped like the organisation tree. prodName is
        /// compared with FTY_CODE, and a code that matches nothing lists every factory.
        /// </summary>
        public async Task<string> getProdTreeList(string prodName)
        {
            var data = new List<OrgItem>();
            Tiger.Model.MES_FACTORY func = null;
            if (!string.IsNullOrEmpty(prodName))
                func = Db.Queryable<Tiger.Model.MES_FACTORY>().Where(x => x.FTY_CODE == prodName).First();
            // Factories have no parent link, so no recursion follows: PARENT is "", children stays
            // empty and status is fixed at 0.
            var items = await Db.Queryable<Tiger.Model.MES_FACTORY>().Distinct().ToListAsync();
            // A found factory is listed alone.
            int i = 0;
            foreach (var item in items.FindAll(t => func == null || t.ID == func.ID))
            {
                OrgItem deptItem = new OrgItem();
                deptItem.id = item.ID;
                deptItem.deptCode = item.FTY_CODE;
                deptItem.deptName = item.FTY_NAME;
                deptItem.PARENT = "";
                deptItem.createTime = item.CREATE_TIME.ToString("yyyy-MM-dd HH:mm:ss");
                deptItem.status = 0;
                deptItem.remark = item.REMARK;
                // orderNo is the position in the returned list, counted from 0 in query order, not
                // a stored sequence.
                deptItem.orderNo = i++;
                deptItem.children = new List<OrgItem>();
                deptItem.DefaultApi = "";
                data.Add(deptItem);
            }

            var jsonSetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            var json = JsonConvert.SerializeObject(data, Formatting.Indented, jsonSetting);
            return json;
        }

        /// <summary>
        /// Reads system parameters from the in-memory cache, not the database. An empty code
        /// returns every parameter in the group; otherwise a one-item list holds the parameter
        /// found by code and group. Errors are logged and put into the returned action.
        /// </summary>
        public async Task<ApiAction<List<Tiger.Model.SYS_PARAM>>> getSysParam(string group, string code)
        {
            ApiAction<List<Tiger.Model.SYS_PARAM>> action = new ApiAction<List<SYS_PARAM>>();
            try
            {
                action.Data = code.IsNullOrEmpty() ? Cache.SysParam.Params.Where(x => x.PRMG_CODE == group).ToList() :
                   new List<SYS_PARAM> { Cache.SysParam[code, group] };
                action.Message = "获取参数成功。";
            }
            catch (Exception ex)
            {

                action.CatchExceptionWithLog(ex, "获取参数异常");
            }
            return action;
        }

      
        /// <summary>
        /// Saves a role and replaces its menu, organisation, warehouse and factory grants. Each
        /// grant list is built from the Checked ids (HALF_CHECK "N") followed by the halfChecked
        /// ids (HALF_CHECK "Y").
        /// </summary>
        public async Task<ApiAction> SaveRole(ApiAction<SaveRoleStrictlyParams> action)
        {
            ApiAction result = new ApiAction();
            Tiger.Model.SYS_ROLE func = null;
            try
            {
                var data = action.Data;
                // data must be non-null, as must its menu, org, wh and fty sets, since they are
                // read without checks; a missing one fails the save.
                func = Db.Queryable<Tiger.Model.SYS_ROLE>().Where(x => x.ID == data.ID).First();
                if (func != null)
                {
                    func.ROLE_CODE = data.ROLE_CODE;
                    func.ROLE_DESC = data.ROLE_DESC;
                    func.IS_ACTIVE = data.IS_ACTIVE;
                }
                else
                {
                    func = new Tiger.Model.SYS_ROLE()
                    {
                        ID = Guid.NewGuid().ToString("N"),
                        ROLE_CODE = data.ROLE_CODE,
                        ROLE_DESC = data.ROLE_DESC,
                        IS_ACTIVE = data.IS_ACTIVE
                    };
                }
                // Link rows use the role's ID as their ROLE_CODE, not the role's ROLE_CODE text.
                var roleMenuList = new List<Tiger.Model.SYS_ROLE_MENU>();
                if (data.menu.Checked != null)
                {
                    foreach (var item in data.menu.Checked)
                    {
                        var roleMenu = new Tiger.Model.SYS_ROLE_MENU()
                        {
                            ROLE_CODE = func.ID,
                            FUNC_CODE = item,
                            HALF_CHECK = "N"
                        };
                        roleMenuList.Add(roleMenu);
                    }
                }
                if (data.menu.halfChecked != null)
                {
                    foreach (var item in data.menu.halfChecked)
                    {
                        var roleMenu = new Tiger.Model.SYS_ROLE_MENU()
                        {
                            ROLE_CODE = func.ID,
                            FUNC_CODE = item,
                            HALF_CHECK = "Y"
                        };
                        roleMenuList.Add(roleMenu);
                    }
                }

                // Organisation grants store each sent id in ORG_CODE, with the same checked and
                // half-checked split as the menus.
                var roleOrgList = new List<Tiger.Model.SYS_ROLE_ORG>();
                if (data.org.Checked != null)
                {
                    foreach (var item in data.org.Checked)
                    {
                        var roleOrg = new Tiger.Model.SYS_ROLE_ORG()
                        {
                            ROLE_CODE = func.ID,
                            ORG_CODE = item,
                            HALF_CHECK = "N"
                        };
                        roleOrgList.Add(roleOrg);
                    }
                }
                if (data.org.halfChecked != null)
                {
                    foreach (var item in data.org.halfChecked)
                    {
                        var roleOrg = new Tiger.Model.SYS_ROLE_ORG()
                        {
                            ROLE_CODE = func.ID,
                            ORG_CODE = item,
                            HALF_CHECK = "Y"
                        };
                        roleOrgList.Add(roleOrg);
                    }
                }
                // Warehouse grants follow the same pattern, with ids stored in WH_CODE.
                var roleWhList = new List<Tiger.Model.SYS_ROLE_WH>();
                if (data.wh.Checked != null)
                {
                    foreach (var item in data.wh.Checked)
                    {
                        var roleWh = new Tiger.Model.SYS_ROLE_WH()
                        {
                            ROLE_CODE = func.ID,
                            WH_CODE = item,
                            HALF_CHECK = "N"
                        };
                        roleWhList.Add(roleWh);
                    }
                }
                if (data.wh.halfChecked != null)
                {
                    foreach (var item in data.wh.halfChecked)
                    {
                        var roleWh = new Tiger.Model.SYS_ROLE_WH()
                        {
                            ROLE_CODE = func.ID,
                            WH_CODE = item,
                            HALF_CHECK = "Y"
                        };
                        roleWhList.Add(roleWh);
                    }
                }
                // Factory grants are stored as SYS_ROLE_PROD rows with the id in PROD_CODE.
                var rolePrdList = new List<Tiger.Model.SYS_ROLE_PROD>();
                if (data.fty.Checked != null)
                {
                    foreach (var item in data.fty.Checked)
                    {
                        var roleFty = new Tiger.Model.SYS_ROLE_PROD()
                        {
                            ROLE_CODE = func.ID,
                            PROD_CODE = item,
                            HALF_CHECK = "N"
                        };
                        rolePrdList.Add(roleFty);
                    }
                }
                if (data.fty.halfChecked != null)
                {
                    foreach (var item in data.fty.halfChecked)
                    {
                        var roleFty = new Tiger.Model.SYS_ROLE_PROD()
                        {
                            ROLE_CODE = func.ID,
                            PROD_CODE = item,
                            HALF_CHECK = "Y"
                        };
                        rolePrdList.Add(roleFty);
                    }
                }

                var db = Db;
                // The role row and all four grant sets are written in one transaction, so a
                // failure in any of them leaves the role and its grants as they were.
                var dbTran = db.UseTran(() =>
                {
                    if (data != null && data.isUpdate)
                    {
                        db.Updateable(func, "system").ExecuteCommand();
                    }
                    else
                    {
                        db.Insertable(func, "system").ExecuteCommand();
                    }
                    // A grant set is replaced only when the request holds at least one id for it.
                    // An empty set leaves the stored grants of that kind untouched rather than
                    // clearing them.
                    if (roleMenuList.Count > 0)
                    {
                        // Old grants are deleted by the request's ID, so a role that has no ID yet
                        // goes straight to storing its new rows.
                        if (!string.IsNullOrEmpty(data.ID))
                        {
                            db.Deleteable<Tiger.Model.SYS_ROLE_MENU>().Where(x => x.ROLE_CODE == data.ID).ExecuteCommand();
                        }
                        db.Storageable<Tiger.Model.SYS_ROLE_MENU>(roleMenuList, "system").ExecuteCommand();
                    }
                    if (roleOrgList.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(data.ID))
                        {
                            db.Deleteable<Tiger.Model.SYS_ROLE_ORG>().Where(x => x.ROLE_CODE == data.ID).ExecuteCommand();
                        }
                        db.Storageable<Tiger.Model.SYS_ROLE_ORG>(roleOrgList, "system").ExecuteCommand();
                    }
                    if (rolePrdList.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(data.ID))
                        {
                            db.Deleteable<Tiger.Model.SYS_ROLE_PROD>().Where(x => x.ROLE_CODE == data.ID).ExecuteCommand();
                        }
                        db.Storageable<Tiger.Model.SYS_ROLE_PROD>(rolePrdList, "system").ExecuteCommand();
                    }
                    if (roleWhList.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(data.ID))
                        {
                            db.Deleteable<Tiger.Model.SYS_ROLE_WH>().Where(x => x.ROLE_CODE == data.ID).ExecuteCommand();
                        }
                        db.Storageable<Tiger.Model.SYS_ROLE_WH>(roleWhList, "system").ExecuteCommand();
                    }
                });
                // A failed transaction appends its error text to Message and returns right away.
                // Exceptions outside the transaction are logged into the result instead.
                if (!dbTran.IsSuccess)
                {
                    result.Data = null;
                    result.IsSuccessed = false;
                    result.Message += "保存数据失败：" + dbTran.ErrorMessage;
                    return result;
                }
            }
            catch (Exception ex) { result.CatchExceptionWithLog(ex, "保存角色异常"); }
            return result;
        }

        /// <summary>
        /// Replaces every role link of a user group. roleIdIn is a comma-separated list of
        /// ROLE_CODE values. Codes that match no role are dropped without notice.
        /// </summary>
        public async Task<ApiAction> SetRoleToGroupAsync(string roleIdIn, string userGroupId)
        {
            ApiAction action = new ApiAction();
            try
            {
                var userIds = roleIdIn.Split(',').ToList();
                // Roles are matched by ROLE_CODE, but the links below store each role's ID.
                var list = await Db.Queryable<SYS_ROLE>().Where(x => userIds.Contains(x.ROLE_CODE)).ToListAsync();
                var db = Db;
                var dbTran = db.UseTran(() =>
                {
                    var insertarr = new List<SYS_USERGROUP_ROLE>();
                    // The group's old links are always deleted first, so a list in which no code
                    // matches leaves the group with no roles at all.
                    db.Deleteable<SYS_USERGROUP_ROLE>().Where(x => x.USERGROUP_CODE == userGroupId).ExecuteCommand();
                    if (list != null && list.Count > 0)
                    {
                        foreach (var item in list)
                        {
                            var roleGroup = new SYS_USERGROUP_ROLE();
                            roleGroup.ROLE_CODE = item.ID;
                            roleGroup.USERGROUP_CODE = userGroupId;
                            insertarr.Add(roleGroup);
                        }
                        db.Insertable(insertarr, "admin").ExecuteCommand();
                    }
                });
                // The transaction's exception is rethrown so that the catch below logs it and
                // fills in the failed action, while the success flag and message are set only when
                // the transaction succeeded.
                if (!dbTran.IsSuccess)
                {
                    throw dbTran.ErrorException;
                }
                action.IsSuccessed = true;
                action.Message = "保存用户组中的角色列表成功。";
            }
            catch (Exception ex)
            {
                action.CatchExceptionWithLog(ex, "保存用户组中的角色列表异常");
            }
            return action;
        }
    }
}
