/*
 * Manages user-group membership, the language dictionary and JSON text, and manufacturing route
 * graphs, all on the shared `Biz.Db` client (the language code reads a local `Language.db` SQLite
 * file). The language code keeps one static dictionary (page key → language code → text) in
 * `_dictionary`. `InitDictionary` and `GetJsonFromDB` both refill it from the `Dictionary` table,
 * and `GetJsonFromDB` also builds a nested JSON object for a single locale. `Route` reads a route
 * with its nodes, actions and edges for a graph view. It also upserts those parts and refuses to
 * save or delete a route that product operations reference. Save methods run their database work
 * inside one transaction and report failure through the returned `ApiAction`.
 */
using Autofac;
using Rhea.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Tiger.IBusiness;

namespace Tiger.Business
{
    /// <summary>
    /// 业务逻辑类
    /// </summary>
    public partial class Biz : IBiz
    {
        #region ILogin

        /// <summary>
        /// 给用户组分配用户
        /// </summary>
        /// <param name="userIdNotIn"></param>
        /// <param name="userIdIn"></param>
        /// <param name="userGroupId"></param>
        /// <returns>保存结果</returns>
        public async Task<Rhea.Common.ApiAction> SetSysUserToGroupAsync(string userIdNotIn, string userIdIn, string userGroupId)
        {
            // The action is filled on success or by the catch block, so every failure path,
            // including the rethrown transaction error, ends here as a logged result instead of an
            // exception.
            var action = new Rhea.Common.ApiAction();
            try
            {
                // The user list is a comma-separated string. A null `userIdIn` throws here and is
                // reported through the catch block, and an empty string still yields one empty id,
                // which then matches only users whose `USER_ID` is empty.
                var userIds = userIdIn.Split(',').ToList();
                // Users are matched by `USER_ID`, but the membership rows built below store each
                // user's `ID` column, so the two columns must not be confused when changing this.
                var userOfGroupUsers = await Db.Queryable<Model.SYS_USER>().Where(x => userIds.Contains(x.USER_ID)).ToListAsync();
                var sysUserInGroup = userOfGroupUsers;
                var db = Db;
                // The group's membership is replaced, not merged: all of its existing rows are
                // deleted and the found users are inserted inside one transaction, so a failed
                // insert also rolls back the delete. If no users are found, the group ends up
                // empty.
                var tran = db.UseTran(() =>
                {
                    var lst = new List<Model.SYS_USERINGROUP>();
                    db.Deleteable<Model.SYS_USERINGROUP>().Where(x => x.USERGROUP_CODE == userGroupId).ExecuteCommand();
                    if (sysUserInGroup != null && sysUserInGroup.Count > 0)
                    {
                        foreach (var user in sysUserInGroup)
                        {
                            var item = new Model.SYS_USERINGROUP();
                            item.USER_ID = user.ID;
                            item.USERGROUP_CODE = userGroupId;
                            lst.Add(item);
                        }

                        db.Insertable(lst, "admin").ExecuteCommand();
                    }
                });
                // `UseTran` reports failure through its result instead of throwing, so the
                // captured error is rethrown to reach the catch block and be logged.
                if (!tran.IsSuccess)
                {
                    throw tran.ErrorException;
                }

                action.IsSuccessed = true;
                action.Message = "保存用户组中的用户列表成功。";
            }
            catch (Exception ex)
            {
                action.CatchExceptionWithLog(ex, "保存用户组中的用户列表异常");
            }

            return action;
        }
        #endregion ILogin



        #region 多语言
        /// <summary>
        /// 多语言
        /// </summary>
        public class Language : ILanguage
        {
            /// <summary>
            /// 语言设置
            /// </summary>
            private static string curLocale
            {
                // Reads the configured default language on every access and caches nothing.
                get => BizConfig.DefaultLanguage;
            }

            /// <summary>
            /// 多语言数据字典信息
            /// </summary>
            private static Dictionary<string, Dictionary<string, string>> _dictionary = InitDictionary();
            /// <summary>
            /// 获取Language.db中数据
            /// key : 页面节点键
            /// Dictionary<string, string>： 多语言Key: 多语言值
            ///    zh-CN : 中文简体；en-US：英语 
            /// </summary>
            public static Dictionary<string, Dictionary<string, string>> Dictionary { get => _dictionary; }


            /// <summary>
            /// 语言包来自数据库表的缓存
            /// </summary>
            private static System.Data.DataTable langDT;

            /// <summary>
            /// 获取多语言数据字典
            /// </summary>
            /// <returns></returns>
            public Dictionary<string, Dictionary<string, string>> GetDictionary() => InitDictionary();


            /// <summary>
            /// 获取语言包中的数据
            /// </summary>
            /// <returns></returns>
            public static Dictionary<string, Dictionary<string, string>> InitDictionary()
            {
                // The field is replaced before the read, so any failure below leaves the shared
                // dictionary empty or partly filled rather than keeping the previous contents.
                _dictionary = new Dictionary<string, Dictionary<string, string>>();
                try
                {
                    //加载SqlSugar数据库配置文件
                    FileInfo fi2 = new FileInfo($"{AppDomain.CurrentDomain.BaseDirectory }Language.db");
                    // A fresh `Database` is built on each call and is not registered in
                    // `DataSource`, unlike in `GetJsonFromDB`.
                    Database dbLang = new Database()
                    {
                        Name = fi2.Name,
                        Type = SqlSugar.DbType.Sqlite,
                        ConnectionString = $"DataSource={fi2.FullName}"
                    };

                    Rhea.Common.DbClient dbClient = dbLang.Client;
                    langDT = dbClient.Queryable<object>().AS("Dictionary").ToDataTable();
                    // Each row becomes one entry keyed by its `Key` column. Every column whose
                    // name starts with `L@` adds one language, with the prefix removed: columns
                    // `Key`, `L@zh-CN` and `L@en-US` give `{"zh-CN": ..., "en-US": ...}`. A later
                    // row with the same key replaces the earlier one.
                    foreach (System.Data.DataRow row in langDT.Rows)
                    {
                        string key = row["Key"].ToString();
                        var items = new Dictionary<string, string>();
                        foreach (System.Data.DataColumn col in langDT.Columns)
                        {

                            if (col.ColumnName.StartsWith("L@"))
                            {
                                items.Add(col.ColumnName.Replace("L@", ""), row[col].ToString());
                            }

                        }
                        if (_dictionary.ContainsKey(key))
                        {
                            _dictionary[key] = items;
                        }
                        else
                        {
                            _dictionary.Add(key, items);
                        }

                    }

                    return _dictionary;
                }
                catch (Exception exp)
                {
                    // Errors are logged and swallowed, so callers get an empty dictionary instead
                    // of an exception.
                    Logger.Default.Fatal(exp, $"获取语言包字典异常");
                    return new Dictionary<string, Dictionary<string, string>>();
                }
            }
            /// <summary>
            /// 获取语言包中json数据
            /// </summary>
            /// <param name="locale"></param>
            /// <returns></returns>
            public string GetJson(string locale)
            {
                // Serves JSON built from the database; the embedded-resource variant is not used
                // by this method.
                return GetJsonFromDB(locale);
            }

            /// <summary>
            /// 获取嵌入的资源文件定义的Json，只包含本程序集，当前类相关的资源文件
            /// </summary>
            /// <returns></returns>
            public string GetJsonFromResource(string locale)
            {
                try
                {
                    // Builds one JSON tree from every embedded resource whose name starts with
                    // this class's namespace and name. The dotted remainder of each resource name
                    // gives the path of nested objects, and the file's contents, reduced to one
                    // locale, are merged into the object at that path.
                    var result = new Newtonsoft.Json.Linq.JObject();
                    var thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    var thisClass = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;
                    var names = thisAssembly.GetManifestResourceNames().ToList();
                    // Sorting makes the order in which the resources are merged into the tree the
                    // same on every call.
                    var items = names.Where(q => q.StartsWith($"{thisClass.Namespace}.{thisClass.Name}")).OrderBy(q => q).ToList();
                    foreach (var item in items)
                    {
                        // For a resource named `<namespace>.<class>.A.B.json` the keys are `A` and
                        // `B`, so its entries land in `result["A"]["B"]`.
                        var keys = item.Replace($"{ thisClass.Namespace}.{thisClass.Name}.", "").Replace(".json", "").Split(".", StringSplitOptions.RemoveEmptyEntries);
                        var node = result;
                        foreach (var key in keys)
                        {
                            if (node.ContainsKey(key))
                            {
                                node = node[key] as Newtonsoft.Json.Linq.JObject;
                            }
                            else
                            {
                                //非语句块文件节点
                                var newNode = new Newtonsoft.Json.Linq.JObject();
                                node.Add(key, newNode);
                                node = newNode;

                            }
                        }
                        //语句块
                        using (var fs = new System.IO.StreamReader(thisAssembly.GetManifestResourceStream(item), Encoding.UTF8))
                        {
                            var contents = fs.ReadToEnd();
                            if (!contents.IsNullOrEmpty())
                            {
                                // A null locale is replaced with an empty string before selection.
                                // `SelectLocale` falls back to the first language wherever the
                                // requested one is missing.
                                var blockJson = SelectLocale(Newtonsoft.Json.Linq.JObject.Parse(contents), locale ?? "");
                                foreach (var kv in blockJson)
                                {
                                    // `JObject.Add` throws when the key already exists, so two
                                    // resources that define the same entry at the same path make
                                    // the whole call fail.
                                    node.Add(kv.Key, kv.Value);
                                }
                            }

                        }

                    }

                    return result.ToString();

                }
                catch (Exception exp)
                {

                    // On failure the caller receives the exception text in place of JSON, so the
                    // return value is not always parseable.
                    return exp.StackTraceMessage();
                }

            }

            /// <summary>
            /// 从数据库中读取出来动态生成Json
            /// </summary>
            /// <param name="locale"></param>
            /// <returns></returns>
            public static string GetJsonFromDB(string locale)
            {
                try
                {
                    var result = new Newtonsoft.Json.Linq.JObject();

                    // The language database is registered in the shared `DataSource` under the
                    // file name only once, and later calls reuse that registered client.
                    FileInfo fi2 = new FileInfo($"{AppDomain.CurrentDomain.BaseDirectory}Language.db");
                    //加载SqlSugar数据库配置文件
                    if (!DataSource.Exists(fi2.Name))
                    {
                        DataSource.Add(new Database()
                        {
                            Name = fi2.Name,
                            Type = SqlSugar.DbType.Sqlite,
                            ConnectionString = $"DataSource={fi2.FullName}"
                        });
                    }
                    Rhea.Common.DbClient dbClient = DataSource[fi2.Name].Client;

                    // Like InitDictionary, this also refreshes the static _dictionary with each
                    // row read, under a lock, since requests run it at the same time; the table
                    // read is this call's own.
                    var langDT = dbClient.Queryable<object>().AS("Dictionary").ToDataTable();
                    foreach (System.Data.DataRow row in langDT.Rows)
                    {
                        // A dotted key such as `Login.Title` becomes the path of nested JSON
                        // objects, with the last segment holding the text.
                        string key = row["Key"].ToString();
                        var keys = key.Split(".", StringSplitOptions.RemoveEmptyEntries);
                        var node = result;
                        var items = new Dictionary<string, string>();
                        foreach (System.Data.DataColumn col in langDT.Columns)
                        {

                            if (col.ColumnName.StartsWith("L@"))
                            {
                                items.Add(col.ColumnName.Replace("L@", ""), row[col].ToString());
                            }

                        }
                        // The static dictionary is updated row by row under a lock on the
                        // dictionary object itself, so rows with the same key end up with the
                        // later row's languages.
                        lock (_dictionary)
                        {
                            if (_dictionary.ContainsKey(key))
                            {
                                _dictionary[key] = items;
                            }
                            else
                            {
                                _dictionary.Add(key, items);
                            }
                        }

                        //增加生成的语言Json
                        for (var i = 0; i < keys.Length; i++)
                        {

                            // Where a segment already exists the walk descends into it. A full key
                            // that already exists in the tree adds nothing, so the first row with
                            // a given path keeps its value in the JSON.
                            if (node.ContainsKey(keys[i]))
                            {
                                node = node[keys[i]] as Newtonsoft.Json.Linq.JObject;
                            }
                            else
                            {
                                if (i + 1 == keys.Length)
                                {
                                    // Uses the requested locale's text if the row has it,
                                    // otherwise the first `L@` column's text. A table without any
                                    // `L@` column makes `First()` throw, and the call then returns
                                    // the exception text. Example: key `Login.Title`, locale
                                    // `en-US` gives `{"Login":{"Title":"<en-US text>"}}`.
                                    var itemValue = items.ContainsKey(locale) ? items[locale] : items.First().Value;
                                    node.Add(keys[i], itemValue.ToString());
                                }
                                else
                                {
                                    var newNode = new Newtonsoft.Json.Linq.JObject();
                                    node.Add(keys[i], newNode);
                                    node = newNode;
                                }

                            }
                        }


                    }



                    return result.ToString();

                }
                catch (Exception exp)
                {

                    return exp.StackTraceMessage();
                }

            }


            /// <summary>
            /// 递归对某项Json进行遍历
            /// </summary>
            /// <param name="root"></param>
            private static void GetDicItem(Newtonsoft.Json.Linq.JToken root, string prefix)
            {
                //处理多语言情况json中项目是数组
                if (root.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                {
                    // Objects and arrays are walked recursively with the same prefix; only leaf
                    // values are written to the dictionary.
                    foreach (Newtonsoft.Json.Linq.JProperty item in root.Children<Newtonsoft.Json.Linq.JProperty>())
                    {
                        GetDicItem(item.Value, prefix);
                    }
                }
                else if (root.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    foreach (var item in root.Children<Newtonsoft.Json.Linq.JToken>())
                    {
                        GetDicItem(item, prefix);
                    }
                }
                else
                {
                    //多语言资源库需要使用的Key
                    string[] keys = (prefix + "." + root.Path).Split('.');
                    // The leaf's full dotted path minus its last segment becomes the dictionary
                    // key, and the last segment becomes the language code. With prefix `Mes` and
                    // path `Route.Title.en-US`, the key is `Mes.Route.Title` and the language is
                    // `en-US`.
                    string key = string.Join(".", keys.SkipLast(1));
                    // Unlike `GetJsonFromDB`, this writes to the shared dictionary without taking
                    // the lock.
                    if (!_dictionary.ContainsKey(key))
                    {
                        _dictionary.Add(key, new Dictionary<string, string>());
                    }
                    var items = _dictionary[key];
                    // A language key that items already holds is updated.
                    if (items.ContainsKey(keys.Last()))
                    {
                        items[keys.Last()] = root.ToString();
                    }
                    else
                    {
                        items.Add(keys.Last(), root.ToString());
                    }

                }

            }

            /// <summary>
            /// 从Json文件中获取内容，并按照传递进来的locale值，重新组合生成一份Json结构
            /// </summary>
            /// <param name="json"></param>
            /// <param name="locale"></param>
            private static Newtonsoft.Json.Linq.JObject SelectLocale(Newtonsoft.Json.Linq.JObject json, string locale)
            {
                // Returns a copy of the JSON in which every language block is replaced by the text
                // for one locale, while the rest of the structure is kept.
                var result = new Newtonsoft.Json.Linq.JObject();
                // A property counts as a language block when its value has children, its first
                // child has children, and that grandchild is a plain value.
                // `{"Title":{"zh-CN":"x","en-US":"y"}}` qualifies: the first child is the `zh-CN`
                // property, and its value `"x"` has no children.
                foreach (var item in json)
                {
                    //要求多语言资源文件至少有3层结构
                    if (item.Value.HasValues && item.Value.First().HasValues && !item.Value.First().First().HasValues)
                    {
                        if ((item.Value as Newtonsoft.Json.Linq.JObject).ContainsKey(locale))
                        {
                            result.Add(item.Key, item.Value[locale].ToString());
                        }
                        else
                        {
                            // When the locale is missing, the first language listed in the block
                            // is used, so the order of entries in the resource file decides the
                            // fallback.
                            result.Add(item.Key, item.Value.First().First().ToString());
                        }
                    }
                    else
                    {
                        //采用递归，解析嵌入结构
                        if (item.Value.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                        {
                            // Nested objects that are not language blocks are reduced recursively
                            // with the same locale, and any other value is copied as a string.
                            result.Add(item.Key, SelectLocale(item.Value as Newtonsoft.Json.Linq.JObject, locale));
                        }
                        else
                        {
                            result.Add(item.Key, item.Value?.ToString());
                        }
                    }


                }
                return result;
            }


        }

        #endregion 多语言

        #region 工艺工序
        /// <summary>
        /// 工艺路线
        /// </summary>
        public partial class Route : IRoute
        {
            /// <summary>
            /// 获取工艺路线
            /// </summary>
            /// <param name="routerCode"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction<List<Model.MES_ROUTE>>> GetRoute(string routerCode)
            {
                // A null or empty code returns every route, oldest first.
                var res = new Rhea.Common.ApiAction<List<Model.MES_ROUTE>>();
                List<Model.MES_ROUTE> list = new List<Model.MES_ROUTE>();
                try
                {
                    list = await Db.Queryable<Model.MES_ROUTE>().WhereIF(!string.IsNullOrEmpty(routerCode), x => x.ROT_CODE.Equals(routerCode)).OrderBy(x => x.CREATE_TIME, SqlSugar.OrderByType.Asc).ToListAsync();
                }
                catch (Exception ex)
                {
                    res.CatchExceptionWithLog(ex, "查询异常");
                }

                // `Data` is set even when the query failed, in which case it is the empty list
                // created above rather than null.
                res.Data = list;
                return res;
            }
            /// <summary>
            /// 获取工艺信息
            /// </summary>
            /// <param name="routerId"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction<Model.RouteData>> GetRouteData(string routerId)
            {
                var res = new Rhea.Common.ApiAction<Model.RouteData>();
                Model.RouteData rotData = new Model.RouteData();
                try
                {
                    // An empty id fails before any query, and `Data` is left unset on this path
                    // and on the not-found path below.
                    if (string.IsNullOrEmpty(routerId))
                    {
                        res.IsSuccessed = false;
                        res.LocaleMsg = new Rhea.Common.Locale("传入的工艺路线ID为空，不能查找工艺路线！");
                        return res;
                    }
                    // The argument is matched against either the route's `ID` or its `ROT_CODE`.
                    // If several rows match, the earliest created one is used.
                    var route = await Db.Queryable<Model.MES_ROUTE>().WhereIF(!string.IsNullOrEmpty(routerId), x => x.ID.Equals(routerId) || x.ROT_CODE == routerId).OrderBy(x => x.CREATE_TIME, SqlSugar.OrderByType.Asc).FirstAsync();
                    rotData.route = route;
                    if (route == null)
                    {
                        res.IsSuccessed = false;
                        res.LocaleMsg = new Rhea.Common.Locale("不能查找到工艺路线！");
                        return res;
                    }
                    // Nodes, actions and edges are all loaded by the found route's `ID`, not by
                    // the argument, so lookups by code also return the parts.
                    var nodes = await Db.Queryable<Model.MES_ROUTE_NODE>().WhereIF(!string.IsNullOrEmpty(route.ID), x => x.ROT_ID.Equals(route.ID)).ToListAsync();
                    foreach (var node in nodes)
                    {
                        // Each node gets a graph-view object built from its `GPH_` columns. The
                        // label text is placed at the node's own coordinates.
                        node.node = new Model.node()
                        {
                            id = node.ID,
                            type = node.GPH_TYPE,
                            x = node.GPH_X,
                            y = node.GPH_Y,
                            properties = node.GPH_PROP,
                            text = new Model.nodeText()
                            {
                                x = node.GPH_X,
                                y = node.GPH_Y,
                                value = node.GPH_TEXT
                            }
                        };
                    }
                    rotData.nodes = nodes;
                    var acts = await Db.Queryable<Model.MES_ROUTE_NODE_ACT>().WhereIF(!string.IsNullOrEmpty(route.ID), x => x.ROT_ID.Equals(route.ID)).ToListAsync();
                    foreach (var act in acts)
                    {
                        act.node = new Model.node()
                        {
                            id = act.ID,
                            type = act.GPH_TYPE,
                            x = act.GPH_X,
                            y = act.GPH_Y,
                            properties = act.GPH_PROP,
                            text = new Model.nodeText()
                            {
                                x = act.GPH_X,
                                y = act.GPH_Y,
                                value = act.GPH_TEXT
                            }
                        };
                    }
                    rotData.acts = acts;
                    var edges = await Db.Queryable<Model.MES_ROUTE_EDGE>().WhereIF(!string.IsNullOrEmpty(route.ID), x => x.ROT_ID.Equals(route.ID)).ToListAsync();
                    foreach (var edge in edges)
                    {
                        // Each edge's point list holds just its source and target points, so the
                        // graph view draws it as one straight segment.
                        edge.edge = new Model.edge()
                        {
                            id = edge.ID,
                            type = edge.GPH_TYPE,
                            sourceNodeId = edge.SRC_NODE,
                            targetNodeId = edge.TGT_NODE,
                            properties = edge.GPH_PROP,
                            startPoint = new Model.point()
                            {
                                x = edge.GPH_SRC_X,
                                y = edge.GPH_SRC_Y
                            },
                            endPoint = new Model.point()
                            {
                                x = edge.GPH_TGT_X,
                                y = edge.GPH_TGT_Y
                            },
                            pointsList = new List<Model.point>()
                            {
                                new Model.point()
                                {
                                    x = edge.GPH_SRC_X,
                                    y = edge.GPH_SRC_Y
                                },
                                new Model.point()
                                {
                                    x = edge.GPH_TGT_X,
                                    y = edge.GPH_TGT_Y
                                }
                            }
                        };
                    }
                    rotData.edges = edges;

                }
                catch (Exception ex)
                {
                    res.CatchExceptionWithLog(ex, "查询异常");
                }

                // After an exception `Data` still carries whatever the route data had gathered
                // before the failure.
                res.Data = rotData;
                return res;
            }
            /// <summary>
            /// 保存边数据
            /// </summary>
            /// <param name="routeEdge"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction> SaveEdges(List<Model.MES_ROUTE_EDGE> routeEdge)
            {
                var result = new Rhea.Common.ApiAction();
                try
                {
                    var db = Biz.Db;
                    // Rows are matched to existing records on the `ID` and `GHOST_ROW` pair.
                    // Unmatched rows are inserted and matched rows updated in the same
                    // transaction, so a failed update also undoes the inserts.
                    var tran = db.UseTran(() =>
                    {
                        var sugarRes = db.Storageable(routeEdge).WhereColumns(t => new { t.ID, t.GHOST_ROW }).ToStorage();
                        sugarRes.AsInsertable.ExecuteCommand();
                        sugarRes.AsUpdateable.ExecuteCommand();
                    });
                    // A failed transaction is reported only through the result flag and message.
                    // The transaction's exception is not rethrown or logged here.
                    if (!tran.IsSuccess)
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Rhea.Common.Locale("保存边数据异常");
                    }
                }
                catch (Exception ex)
                {
                    result.CatchExceptionWithLog(ex, "保存边数据异常");
                }

                // All the work above is synchronous; the awaited completed task only wraps the
                // result for the async signature.
                return await Task.FromResult<Rhea.Common.ApiAction>(result);
            }
            /// <summary>
            /// 保存节点数据
            /// </summary>
            /// <param name="routeNode"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction> SaveNodes(List<Model.MES_ROUTE_NODE> routeNode)
            {
                var result = new Rhea.Common.ApiAction();
                try
                {
                    var db = Biz.Db;
                    var tran = db.UseTran(() =>
                    {
                        // Same upsert as for edges: matched on `ID` plus `GHOST_ROW`, with inserts
                        // and updates in one transaction.
                        var sugarRes = db.Storageable(routeNode).WhereColumns(t => new { t.ID, t.GHOST_ROW }).ToStorage();
                        sugarRes.AsInsertable.ExecuteCommand();
                        sugarRes.AsUpdateable.ExecuteCommand();
                    });
                    if (!tran.IsSuccess)
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Rhea.Common.Locale("保存节点数据异常");
                    }
                }
                catch (Exception ex)
                {
                    result.CatchExceptionWithLog(ex, "保存节点数据异常");
                }

                // The database calls ran synchronously; this only returns the finished result.
                return await Task.FromResult<Rhea.Common.ApiAction>(result);
            }
            /// <summary>
            /// 保存行为数据
            /// </summary>
            /// <param name="routeAct"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction> SaveActs(List<Model.MES_ROUTE_NODE_ACT> routeAct)
            {
                var result = new Rhea.Common.ApiAction();
                try
                {
                    var db = Biz.Db;
                    var tran = db.UseTran(() =>
                    {
                        // Actions follow the same `ID` plus `GHOST_ROW` upsert inside one
                        // transaction.
                        var sugarRes = db.Storageable(routeAct).WhereColumns(t => new { t.ID, t.GHOST_ROW }).ToStorage();
                        sugarRes.AsInsertable.ExecuteCommand();
                        sugarRes.AsUpdateable.ExecuteCommand();
                    });
                    if (!tran.IsSuccess)
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Rhea.Common.Locale("保存行为数据异常");
                    }
                }
                catch (Exception ex)
                {
                    result.CatchExceptionWithLog(ex, "保存行为数据异常");
                }

                return await Task.FromResult<Rhea.Common.ApiAction>(result);
            }

            /// <summary>
            /// 保存工艺路线
            /// </summary>
            /// <param name="route"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction> SaveRoute(Model.MES_ROUTE route)
            {
                var result = new Rhea.Common.ApiAction();
                try
                {
                    // The bound-route check looks the route up by `ROT_CODE`, while the upsert
                    // below matches by the entity's default key, so a route that changed its code
                    // is checked under the new code.
                    var _route = Biz.Db.Queryable<Model.MES_ROUTE>().Where(x => x.ROT_CODE == route.ROT_CODE).First();
                    // A route that any product operation refers to is treated as locked and cannot
                    // be saved.
                    if (_route != null && Biz.Db.Queryable<Model.MES_PROD_OPER>().Where(x => x.ROT_ID == _route.ID).Any())
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Rhea.Common.Locale("工艺路线已经有绑定记录，不能保存！");
                        return result;
                    }
                    var db = Biz.Db;
                    var tran = db.UseTran(() =>
                    {
                        // With no `WhereColumns`, the storage split uses the entity's default
                        // matching to decide between insert and update.
                        var sugarRes = db.Storageable(route).ToStorage();
                        sugarRes.AsInsertable.ExecuteCommand();
                        sugarRes.AsUpdateable.ExecuteCommand();
                    });

                    if (!tran.IsSuccess)
                    {
                        result.IsSuccessed = false;
                        // This failure path sets `Message` instead of `LocaleMsg` as the other
                        // save methods do.
                        result.Message = "保存工艺路线异常";
                    }
                }
                catch (Exception ex)
                {
                    result.CatchExceptionWithLog(ex, "保存工艺路线异常");
                }

                return await Task.FromResult<Rhea.Common.ApiAction>(result);
            }


            /// <summary>
            /// 删除工艺路线
            /// </summary>
            /// <param name="routeId"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction> DeleteRoute(string routeId)
            {
                var result = new Rhea.Common.ApiAction();
                try
                {
                    // A route referenced by any product operation cannot be deleted. The check
                    // runs before and outside the transaction.
                    if (Db.Queryable<Model.MES_PROD_OPER>().Any(q => q.ROT_ID == routeId))
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Rhea.Common.Locale("工艺路线已经绑定了产品，不能删除工艺路线");
                        return result;
                    }
                    var db = Biz.Db;
                    // Nodes, edges and actions are removed before the route row in the same
                    // transaction, so either the whole route with its parts disappears or nothing
                    // does.
                    var tran = db.UseTran(() =>
                    {
                        //将相关工艺路线的表关系删除
                        db.Deleteable<Model.MES_ROUTE_NODE>(false).Where(x => x.ROT_ID == routeId).ExecuteCommand();
                        db.Deleteable<Model.MES_ROUTE_EDGE>(false).Where(x => x.ROT_ID == routeId).ExecuteCommand();
                        db.Deleteable<Model.MES_ROUTE_NODE_ACT>(false).Where(x => x.ROT_ID == routeId).ExecuteCommand();
                        db.Deleteable<Model.MES_ROUTE>().Where(x => x.ID == routeId).ExecuteCommand();
                    });
                    if (!tran.IsSuccess)
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Rhea.Common.Locale("删除工艺路线异常");
                    }
                }
                catch (Exception ex)
                {
                    result.CatchExceptionWithLog(ex, "删除工艺路线异常");
                }
                return await Task.FromResult<Rhea.Common.ApiAction>(result);
            }
            /// <summary>
            /// 保存节点岗位数据
            /// </summary>
            /// <param name="nodePost"></param>
            /// <returns></returns>
            public async Task<Rhea.Common.ApiAction> SaveRouteNodePost(List<Model.MES_ROUTE_NODE_POST> nodePost)
            {
                var result = new Rhea.Common.ApiAction();
                try
                {
                    var db = Biz.Db;
                    var tran = db.UseTran(() =>
                    {
                        // Node-post rows are upserted by the entity's default key, with inserts
                        // and updates in one transaction.
                        var sugarRes = db.Storageable(nodePost).ToStorage();
                        sugarRes.AsInsertable.ExecuteCommand();
                        sugarRes.AsUpdateable.ExecuteCommand();
                    });
                    if (!tran.IsSuccess)
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Rhea.Common.Locale("保存节点岗位资源数据异常");
                    }
                }
                catch (Exception ex)
                {
                    result.CatchExceptionWithLog(ex, "保存节点岗位资源数据异常");
                }

                // The method finishes its database work synchronously; the returned task is
                // already complete.
                return await Task.FromResult<Rhea.Common.ApiAction>(result);
            }



        }

        #endregion 工艺工序
    }
}
