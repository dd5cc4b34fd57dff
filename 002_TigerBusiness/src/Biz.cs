/*
 * Provides the base service for the business layer: database access, localisation helpers, login
 * sessions for two client kinds (BS and CS), and the menu tree as JSON. Db and Base pick the
 * "Test" or "Main" data source entry from ApiConfig.IsTestServer. Login checks the user row,
 * resolves a factory and an organisation or product, and writes a log row and a session row in one
 * transaction. The session row carries a fresh token. GetBSLoginInfo and GetCSLoginInfo read
 * sessions back by token and drop any whose LAST_ACCESS is more than four hours old, and the
 * logout methods delete them. getMenuListAll turns the child rows of one root menu into route
 * items and serialises them.
 */
using Autofac;
using Newtonsoft.Json;
using Rhea.Common;
using SqlSugar;
using System.ComponentModel.Design;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// Biz 服务的基类
    /// </summary>
    public partial class Biz : IBiz, ILogin,ISystem
    {
        public static DataSource DataSource
        {
            // Every read goes through DataSource.CreateInstance with BizConfig.Configuration, and
            // Db, Base, DB and DbBase all read this property on each use.
            get { return DataSource.CreateInstance(BizConfig.Configuration); }
        }

        public static Rhea.Common.DbClient Db
        {
            get
            {
                // The test flag decides between the "Test" and "Main" entries, and the
                // null-conditional yields null instead of throwing when the indexer gives no
                // entry.
                return ApiConfig.IsTestServer ? DataSource["Test"]?.Client : DataSource["Main"]?.Client;
            }
        }

        public static DbBase Base
        {
            get
            {
                return ApiConfig.IsTestServer ? DataSource["Test"]?.Base : DataSource["Main"]?.Base;
            }
        }

        /// <summary>
        /// An empty name falls back to the Db property, so it follows the test or main switch; any
        /// other name reads that entry directly and ignores the switch.
        /// </summary>
        public DbClient DB(string name = "")
        {
            if (name.IsNullOrEmpty())
            {
                return Db;
            }
            else
            {
                return DataSource[name]?.Client;
            }
        }

        public IDbBase DbBase(string name = "")
        {
            if (name.IsNullOrEmpty())
            {
                return Base;
            }
            else
            {
                return DataSource[name]?.Base;
            }
        }

        /// <summary>
        /// 设置为IoC容器
        /// </summary>
        /// <param name="container"></param>
        public void SetContainer(IContainer container)
        {
            // The container goes into BizContext.Container rather than onto this instance; nothing
            // in this file reads it back.
            BizContext.Container = container;
        }

        /// <summary>
        /// 多语言的简写方法，语言种类根据Token来确定
        /// </summary>
        /// <param name="key"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string T(string key, params object[] args) => new Locale(key, args).Default();
        /// <summary>
        /// An empty language uses the locale's default text; otherwise the locale indexer picks the
        /// text for that language.
        /// </summary>
        public static string T(Locale locale, string language) => language.IsNullOrEmpty() ? locale.Default() : locale[language];
        /// <summary>
        /// 多语言的景观方法，语言由 Api 基类使用 T 方法时确定。
        /// </summary>
        /// <param name="key"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static Locale L(string key, params object[] args) => new Locale(key, args);

        /// <summary>
        /// The lookup runs synchronously and the result is wrapped with Task.FromResult. A session
        /// expires strictly after four hours since LAST_ACCESS. For example, LAST_ACCESS 08:00 read
        /// at 12:06 gives 4.1 hours, so the row is deleted and null returned; at exactly 12:00 the
        /// row is still returned. LAST_ACCESS is not refreshed here.
        /// </summary>
        public async Task<SYS_BS_LOGIN> GetBSLoginInfo(string token, bool Async = true)
        {
            SYS_BS_LOGIN query = null;
            try
            {
                query = Db.Queryable<SYS_BS_LOGIN>().Where(x => x.TOKEN == token).First();
                // An unknown token leaves query null, and null is returned without touching the
                // table.
                if (query != null)
                {
                    var dtNow = DateTime.Now;
                    var dt1 = query.LAST_ACCESS;
                    if ((dtNow - dt1).TotalHours > 4)
                    {
                        Db.Deleteable<SYS_BS_LOGIN>(query).ExecuteCommand();
                        return null;
                    }
                }
            }
            catch (Exception)
            {

            }

            // Any exception is swallowed, and the method returns whatever query holds at that
            // point, which is null if the lookup itself threw.
            return await Task.FromResult(query);
        }

        public async Task<ApiAction> AddLOG_BS_LOGINAsync(SYS_BS_LOGIN parm, bool Async = true)
        {
            ApiAction res = new ApiAction();
            try
            {
                // Async chooses between the awaited and the blocking insert; either way Data holds
                // the affected row count as text, such as "1".
                var dbres = Async ? await Db.Insertable(parm).ExecuteCommandAsync() : Db.Insertable(parm).ExecuteCommand();
                res.Data = dbres.ToString();
            }
            catch (Exception ex)
            {
                res.CatchExceptionWithLog(ex, "增加登录信息异常");
            }
            return res;
        }

        public async Task<ApiAction<SYS_BS_LOGIN>> BSLogin(ApiAction<UserInfo> action, bool Async = true)
        {
            ApiAction<SYS_BS_LOGIN> res = new ApiAction<SYS_BS_LOGIN>();
            try
            {
                var userInfo = action.Data;
                // The user is matched on USER_ID and USER_PWD equal to the supplied values; no
                // match ends in the errMsg401 branch below.
                var user = Db.Queryable<SYS_USER>().Where(x => x.USER_ID == userInfo.USER_CODE && x.USER_PWD == userInfo.PASSWORD).First();
                if (user != null)
                {
                    // Only a STATUS_CODE of exactly "ENABLE" continues; any other status fails
                    // with the dbTranError message.
                    if (user.STATUS_CODE == "ENABLE")
                    {
                        // WhereIF adds the filter only when FTY_CODE is given. With no code, First
                        // returns whichever factory row comes first; a code with no matching row
                        // gives null, and the session's factory fields stay null.
                        var _factory = Db.Queryable<MES_FACTORY>().WhereIF(!string.IsNullOrEmpty(userInfo.FTY_CODE), x => x.FTY_CODE == userInfo.FTY_CODE).First();
                        var logininfo = new SYS_BS_LOGIN { USER_ID = user.USER_ID, USER_NAME = user.USER_NAME, LAST_ACCESS = DateTime.Now };
                        logininfo.CREATE_TIME = DateTime.Now;
                        logininfo.STATUS_CODE = user.STATUS_CODE;
                        logininfo.CLIENT_IP = userInfo?.ip;
                        // TOKEN and ID are two separate GUIDs in "N" format: 32 hex digits without
                        // hyphens.
                        logininfo.TOKEN = Guid.NewGuid().ToString("N");
                        logininfo.ID = Guid.NewGuid().ToString("N");
                        logininfo.ACCOUNT_TYPE = 0;
                        logininfo.ORG_CODE = userInfo.ORG_CODE;
                        logininfo.FTY_CODE = _factory?.FTY_CODE;
                        logininfo.FTY_NAME = _factory?.FTY_NAME;
                        //判断ORG and FTY是否是用户下匹配的
                        var org_code = Db.Queryable<V_USER_ORG>().Where(q => q.USER_ID == userInfo.USER_CODE && q.ORG_CODE == userInfo.ORG_CODE).First();
                        // A V_USER_ORG row for this user and the requested org keeps that org on
                        // the session.
                        if (org_code != null)
                        {
                            logininfo.ORG_CODE = org_code.ORG_CODE;
                        }
                        else
                        {
                            // The product fallback clears ORG_CODE and puts the product code and
                            // name into the factory fields. If the user has neither the org nor
                            // the product, the method returns isNotOrgCode before anything is
                            // written.
                            var prod_code = Db.Queryable<V_USER_PROD>().Where(q => q.USER_ID == userInfo.USER_CODE && q.PROD_CODE == userInfo.PROD_CODE).First();
                            if (prod_code != null)
                            {
                                logininfo.ORG_CODE = null; // the organisation asked for is not the user's
                                logininfo.FTY_CODE = prod_code.PROD_CODE;
                                logininfo.FTY_NAME = prod_code.PROD_NAME;
                            }
                            else
                            {
                                res.IsSuccessed = false;
                                res.Data = null;
                                res.LocaleMsg = L("SYS.Login.isNotOrgCode");
                                return res;
                            }
                        }

                        var loginlog = new LOG_BS_LOGIN { USER_ID = user.USER_ID, LOGIN_FROM = $"{userInfo?.ad_info?.nation}->{userInfo?.ad_info?.province}->{userInfo?.ad_info?.city};IP:{userInfo?.ip}", LOGIN_TIME = DateTime.Now };
                        // Db is captured once so the transaction and both statements use one
                        // client object instead of reading the Db property again.
                        var db = Db;
                        // SqlSugar's UseTran commits when the lambda finishes. If either statement
                        // throws, it rolls back and reports IsSuccess false instead of throwing.
                        DbResult<bool> dbTran = db.UseTran(() =>
                        {
                            db.Insertable(loginlog).ExecuteCommand();
                            if (logininfo != null)
                            {
                                // Storageable writes the session row as an insert or an update,
                                // depending on whether a matching row already exists.
                                var d = db.Storageable(logininfo).ExecuteCommand();
                            }
                            res.Data = logininfo;
                        });

                        // Data was already set inside the lambda, so a failed transaction must
                        // clear it again here.
                        if (!dbTran.IsSuccess)
                        {
                            res.IsSuccessed = false;
                            res.Data = null;
                            res.LocaleMsg = L("SYS.Login.dbTranError");
                        }
                        else
                        {
                            res.Data = logininfo;
                        }
                    }
                    else
                    {
                        res.IsSuccessed = false;
                        res.Data = null;
                        res.LocaleMsg = L("SYS.Login.dbTranError");
                    }
                }
                else
                {
                    res.IsSuccessed = false;
                    res.Data = null;
                    res.LocaleMsg = L("SYS.Login.errMsg401");
                }
            }
            catch (Exception ex)
            {
                res.CatchExceptionWithLog(ex, "登录异常");
            }
            // Task.FromResult wraps a result that was computed synchronously; nothing above is
            // awaited.
            return await Task.FromResult(res);
        }

        public async Task<ApiAction> BSSwitchOrgCode(string token, string org, string fty)
        {
            ApiAction action = new ApiAction();
            try
            {
                // The session is found by token; the org is then checked against that session's
                // user. fty is stored as given without any check.
                var query = Db.Queryable<SYS_BS_LOGIN>().Where(x => x.TOKEN == token).First();
                //判断ORG是否是用户下匹配的
                if (!Db.Queryable<V_USER_ORG>().Any(q => q.USER_ID == query.USER_ID && q.ORG_CODE == org))
                {
                    action.IsSuccessed = false;
                    action.LocaleMsg = L("SYS.Login.isNotOrgCode");
                    return action;
                }
                query.ORG_CODE = org;
                query.FTY_CODE = fty;
                var db = Db;
                DbResult<bool> dbTran = db.UseTran(() =>
                {
                    // Updateable writes the whole session row, including the new ORG_CODE and
                    // FTY_CODE.
                    db.Updateable(query).ExecuteCommand();
                });

                // On success the action keeps its default state and carries no data.
                if (!dbTran.IsSuccess)
                {
                    action.IsSuccessed = false;
                    action.Data = null;
                    action.LocaleMsg = L("SYS.Login.dbTranError");
                }
            }
            catch (Exception ex)
            {
                action.CatchExceptionWithLog(ex, "切换异常");
            }

            return action;
        }
        /// <summary>
        /// 登出方法，把token失效
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<ApiAction> BSLogout(string token)
        {
            var res = new ApiAction();
            try
            {
                // Deleting the session row is what makes the token stop resolving in
                // GetBSLoginInfo. An unknown token also returns the default result, so both cases
                // look the same to the caller.
                var query = Db.Queryable<SYS_BS_LOGIN>().Where(x => x.TOKEN == token).First();
                if (query != null)
                {
                    Db.Deleteable<SYS_BS_LOGIN>(query).ExecuteCommand();
                    return res;
                }
            }
            catch (Exception ex)
            {
                res.CatchExceptionWithLog(ex, "注销登录异常");
            }
            return await Task.FromResult(res);
        }

        /// <summary>
        /// This applies the same four-hour expiry rule as GetBSLoginInfo, but to SYS_CS_LOGIN rows.
        /// </summary>
        public async Task<SYS_CS_LOGIN> GetCSLoginInfo(string token, bool Async = true)
        {
            SYS_CS_LOGIN query = null;
            try
            {
                query = Db.Queryable<SYS_CS_LOGIN>().Where(x => x.TOKEN == token).First();
                if (query != null)
                {
                    var dtNow = DateTime.Now;
                    var dt1 = query.LAST_ACCESS;
                    if ((dtNow - dt1).TotalHours > 4)
                    {
                        Db.Deleteable<SYS_CS_LOGIN>(query).ExecuteCommand();
                        return null;
                    }
                }
            }
            catch (Exception)
            {

            }

            return await Task.FromResult(query);
        }

        /// <summary>
        /// This follows the same steps as BSLogin. The differences: the factory code goes into
        /// PROD_CODE with no name, the product fallback sets PROD_CODE, and the log row also
        /// records the org and factory.
        /// </summary>
        public async Task<ApiAction<SYS_CS_LOGIN>> CSLogin(ApiAction<UserInfo> action, bool Async = true)
        {
            ApiAction<SYS_CS_LOGIN> res = new ApiAction<SYS_CS_LOGIN>();
            try
            {
                var userInfo = action.Data;
                var user = Db.Queryable<SYS_USER>().Where(x => x.USER_ID == userInfo.USER_CODE && x.USER_PWD == userInfo.PASSWORD).First();
                if (user != null)
                {
                    if (user.STATUS_CODE == "ENABLE")
                    {
                        var _factory = Db.Queryable<MES_FACTORY>().WhereIF(!string.IsNullOrEmpty(userInfo.FTY_CODE), x => x.FTY_CODE == userInfo.FTY_CODE).First();
                        var logininfo = new SYS_CS_LOGIN { USER_ID = user.USER_ID, USER_NAME = user.USER_NAME, LAST_ACCESS = DateTime.Now };
                        logininfo.CREATE_TIME = DateTime.Now;
                        logininfo.STATUS_CODE = user.STATUS_CODE;
                        logininfo.CLIENT_IP = userInfo?.ip;
                        logininfo.TOKEN = Guid.NewGuid().ToString("N");
                        logininfo.ID = Guid.NewGuid().ToString("N");
                        logininfo.ACCOUNT_TYPE = 0;
                        logininfo.ORG_CODE = userInfo.ORG_CODE;
                        // PROD_CODE holds the factory code here; the product fallback below may
                        // replace it.
                        logininfo.PROD_CODE = _factory?.FTY_CODE;
                        //判断ORG and FTY是否是用户下匹配的
                        var org_code = Db.Queryable<V_USER_ORG>().Where(q => q.USER_ID == userInfo.USER_CODE && q.ORG_CODE == userInfo.ORG_CODE).First();
                        if (org_code != null)
                        {
                            logininfo.ORG_CODE = org_code.ORG_CODE;
                        }
                        else
                        {
                            var prod_code = Db.Queryable<V_USER_PROD>().Where(q => q.USER_ID == userInfo.USER_CODE && q.PROD_CODE == userInfo.PROD_CODE).First();
                            if (prod_code != null)
                            {
                                logininfo.ORG_CODE = null; // the organisation asked for is not the user's
                                logininfo.PROD_CODE = prod_code.PROD_CODE;
                            }
                            else
                            {
                                res.IsSuccessed = false;
                                res.Data = null;
                                res.LocaleMsg = L("SYS.Login.isNotOrgCode");
                                return res;
                            }
                        }
                        var loginlog = new LOG_CS_LOGIN { USER_ID = user.USER_ID, LOGIN_FROM = $"{userInfo?.ad_info?.nation}->{userInfo?.ad_info?.province}->{userInfo?.ad_info?.city};IP:{userInfo?.ip}", LOGIN_TIME = DateTime.Now };
                        // The log takes ORG_CODE from the request, not from logininfo. A login
                        // that falls back to a product therefore still logs the requested org even
                        // though the session's ORG_CODE is null.
                        loginlog.ORG_CODE = userInfo.ORG_CODE;
                        loginlog.PROD_CODE = _factory?.FTY_CODE;
                        var db = Db;
                        DbResult<bool> dbTran = db.UseTran(() =>
                        {
                            db.Insertable(loginlog).ExecuteCommand();
                            if (logininfo != null)
                            {
                                var d = db.Storageable(logininfo).ExecuteCommand();
                            }
                            res.Data = logininfo;
                        });

                        if (!dbTran.IsSuccess)
                        {
                            res.IsSuccessed = false;
                            res.Data = null;
                            res.LocaleMsg = L("SYS.Login.dbTranError");
                        }
                        else
                        {
                            res.Data = logininfo;
                        }
                    }
                    else
                    {
                        res.IsSuccessed = false;
                        res.Data = null;
                        res.LocaleMsg = L("SYS.Login.dbTranError");
                    }
                }
                else
                {
                    res.IsSuccessed = false;
                    res.Data = null;
                    res.LocaleMsg = L("SYS.Login.errMsg401");
                }
            }
            catch (Exception ex)
            {
                res.CatchExceptionWithLog(ex, "登录异常");
            }
            return await Task.FromResult(res);
        }

        public async Task<ApiAction> CSLogout(string token)
        {
            var res = new ApiAction();
            try
            {
                // Deleting the row ends the CS session; a token with no row returns the same
                // default result as a successful logout.
                var query = Db.Queryable<SYS_CS_LOGIN>().Where(x => x.TOKEN == token).First();
                if (query != null)
                {
                    Db.Deleteable<SYS_CS_LOGIN>(query).ExecuteCommand();
                    return res;
                }
            }
            catch (Exception ex)
            {
                res.CatchExceptionWithLog(ex, "注销登录异常");
            }
            return await Task.FromResult(res);
        }

        public async Task<string> getMenuListAll(string menuName, string status)
        {
            var data = new List<MenuItem>();

            SYS_MENU func = null;
            if (!string.IsNullOrEmpty(menuName))
            {
                // Any name starting with "BS" looks up the root row named "BS". For example,
                // "BSAdmin" becomes "BS". Other names are used as given; a null or empty name
                // leaves func null, and the method returns "[]".
                var name = menuName.StartsWith("BS") ? "BS" : menuName;
                func = Db.Queryable<SYS_MENU>().Where(x => x.FUNC_NAME == name).First();
            }
            if (func != null)
            {
                // All menu rows are loaded once, filtered by IS_USE only when status is given, and
                // the same list is later passed to GetMenuItem.
                var items = await Db.Queryable<SYS_MENU>().WhereIF(!string.IsNullOrEmpty(status), q => q.IS_USE == status).OrderBy(x => x.SEQ_NO).Distinct().ToListAsync();
                // Only direct children of the root become top-level items, sorted again by SEQ_NO
                // in memory.
                var entities = items.OrderBy(x => x.SEQ_NO).ToList().FindAll(t => t.PFUNC_CODE == func.FUNC_CODE);
                foreach (var item in entities)
                {
                    MenuItem res = new MenuItem();
                    res.id = item.ID;
                    res.func_code = item.FUNC_CODE;
                    // Any path under "/dashboard" collapses to "/dashboard"; for example,
                    // "/dashboard/analysis" becomes "/dashboard". A null PATH becomes "".
                    res.path = !(item.PATH ?? "").StartsWith("/dashboard") ? item.PATH ?? "" : "/dashboard";
                    res.name = item.FUNC_NAME;

                    // A null or "#" path marks a container entry, so the component becomes
                    // "LAYOUT" instead of the row's COMPONENT.
                    res.component = item.PATH == null || item.PATH == "#" ? "LAYOUT" : item.COMPONENT;

                    // PDA entries also copy the component into pages and the icon URL into url.
                    if (item.FUNC_CLASS == "PDA")
                    {
                        res.pages = res.component;
                        res.url = item.ICON_URL;
                    }
                    res.meta = new RouteMeta();
                    res.meta.icon = item.ICON_URL;
                    res.meta.orderNo = item.SEQ_NO;
                    res.meta.title = item.FUNC_NAME;
                    res.meta.menuId = item.ID;
                    res.meta.menuCode = item.FUNC_CODE;
                    res.meta.btnType = item.BUTTON_TYPE;
                    res.meta.doMethod = item.DO_METHOD;

                    if (!string.IsNullOrEmpty(item.IGNOREKEEPALIVE))
                    {
                        // IGNOREKEEPALIVE "0" maps to true and any other non-empty value to false;
                        // an empty value leaves the default.
                        res.meta.ignoreKeepAlive = (item.IGNOREKEEPALIVE == "0" ? true : false);
                    }
                    if (!string.IsNullOrEmpty(item.CURRENTACTIVEMENU))
                    {
                        res.meta.currentActiveMenu = item.CURRENTACTIVEMENU;
                    }
                    if (!string.IsNullOrEmpty(item.SHOW))
                    {
                        // SHOW "1" hides and "0" shows; any other non-empty value sets both flags
                        // false.
                        res.meta.hideMenu = item.SHOW == "1" ? true : false;
                        res.meta.showMenu = item.SHOW == "0" ? true : false;
                    }
                    if (!string.IsNullOrEmpty(item.IGNOREAUTH))
                    {
                        // Only "Y" sets ignoreAuth; other non-empty values set it false.
                        res.meta.ignoreAuth = item.IGNOREAUTH == "Y" ? true : false;
                    }

                    res.keepalive = item.IGNOREKEEPALIVE;
                    res.show = item.SHOW;
                    res.menuName = item.FUNC_NAME;
                    res.createTime = item.CREATE_TIME;
                    res.status = item.IS_USE;
                    res.icon = res.meta.icon;
                    res.func_type = item.FUNC_TYPE;
                    res.func_group = item.FUNC_GROUP;
                    res.btnType = item.BUTTON_TYPE;

                    res.parentMenu = item.PFUNC_CODE;
                    res.orderNo = item.SEQ_NO;
                    res.children = null;
                    // GetMenuItem gets the whole filtered list and this item's FUNC_CODE, and it
                    // can change res through ref before the item is added.
                    GetMenuItem(items, item.FUNC_CODE, ref res);
                    data.Add(res);
                }
            }

            JsonSerializerSettings jsonSetting = new JsonSerializerSettings();
            // Together with the null setting, this drops false, 0 and null members from the JSON.
            // For example, hideMenu false, orderNo 0 and children null are all left out.
            jsonSetting.DefaultValueHandling = DefaultValueHandling.Ignore;
            jsonSetting.NullValueHandling = NullValueHandling.Ignore;
            var json = JsonConvert.SerializeObject(data, Formatting.Indented, jsonSetting);
            return json;
        }
    }
}
