/*
 * These methods maintain process routes for products and work orders. Each method that writes runs
 * its changes inside one `db.UseTran` transaction, then turns a failed transaction into
 * `IsSuccessed = false` with a localized message on the returned `ApiAction`. Exceptions thrown
 * outside the transaction are caught and logged through `CatchExceptionWithLog`. Where a route may
 * be given either by id or by code, the id wins; a code is looked up in `MES_ROUTE` and refused if
 * unknown. Filters are built incrementally with `Expressionable`, so a criterion left empty simply
 * adds no condition.
 */
using System.Linq.Expressions;
using Rhea.Common;
using SqlSugar;
using Tiger.Model;
using Tiger.IBusiness;

namespace Tiger.Business;
public partial class Biz
{
    public partial class Route : IRoute
    {
        /// <summary>
        /// 删除产品默认工艺路线
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ApiAction> DeleteProdRoute(DelProdRotInput input)
        {
            // Unless a check below returns early or a failure is recorded, the result keeps its
            // default state and is returned as is.
            var result = new ApiAction();
            try
            {
                // Two parallel filters are built so that the action rows and the operation rows of
                // the product route are always matched by the same criteria.
                var exp = Expressionable.Create<MES_PROD_ACTION>();
                var expOper = Expressionable.Create<MES_PROD_OPER>();
                // `rotId` takes precedence: when it is set, `rotCode` is ignored and no route
                // lookup happens.
                if (!input.rotId.IsNullOrEmpty())
                {
                    exp.And(x => x.ROT_ID == input.rotId);
                    expOper.And(x => x.ROT_ID == input.rotId);
                }
                else if (!input.rotCode.IsNullOrEmpty())
                {
                    var route = await Db.Queryable<MES_ROUTE>().Where(x => x.ROT_CODE == input.rotCode).FirstAsync();
                    // An unknown rotCode would add no route filter, so it is refused and nothing
                    // is deleted.
                    if (route != null)
                    {
                        exp.And(x => x.ROT_ID == route.ID);
                        expOper.And(x => x.ROT_ID == route.ID);
                    }
                    else
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Locale("工艺路线[" + input.rotCode + "]不存在！");
                        return result;
                    }
                }
                // Product and customer codes narrow both filters further when present. Either one
                // may be empty, in which case that column is not filtered.
                if (input.prodCode != null && !input.prodCode.IsNullOrEmpty())
                {
                    exp.And(x => x.PROD_CODE == input.prodCode);
                    expOper.And(x => x.PROD_CODE == input.prodCode);
                }
                if (input.custCode != null && !input.custCode.IsNullOrEmpty())
                {
                    exp.And(x => x.CUST_CODE == input.custCode);
                    expOper.And(x => x.CUST_CODE == input.custCode);
                }
                // The builders are turned into plain expressions here so the transaction lambda
                // below can reuse them.
                var exp1 = exp.ToExpression();
                var expOper1 = expOper.ToExpression();

                var db = Db;
                var dbTran = db.UseTran(() =>
                {
                    // Only two outcomes are possible. With a product code, the matching rows are
                    // deleted. Without one but with a customer code, rows are kept and only their
                    // `CUST_CODE` is blanked. For example, with `rotId` "R1", no product and
                    // customer "C1", rows with route R1 and customer C1 get an empty customer
                    // code. With neither code set, the transaction runs nothing.
                    if (!input.prodCode.IsNullOrEmpty())
                    {
                        db.Deleteable<MES_PROD_ACTION>()
                            .Where(exp1).ExecuteCommand();
                        db.Deleteable<MES_PROD_OPER>()
                            .Where(expOper1).ExecuteCommand();
                    }
                    if (input.prodCode.IsNullOrEmpty() && !input.custCode.IsNullOrEmpty())
                    {
                        db.Updateable<MES_PROD_ACTION>().SetColumns(x => x.CUST_CODE == "").Where(exp1).ExecuteCommand();
                        db.Updateable<MES_PROD_OPER>().SetColumns(x => x.CUST_CODE == "").Where(expOper1).ExecuteCommand();
                    }
                });
                // `UseTran` rolls back and reports `IsSuccess` false when the work inside throws,
                // so database errors surface here rather than in the catch block.
                if (!dbTran.IsSuccess)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("删除工艺路线异常");
                }
            }
            catch (Exception ex)
            {
                result.CatchExceptionWithLog(ex, "删除工艺路线异常");
            }
            return result;
        }

        /// <summary>
        /// 删除工单工艺路线
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ApiAction> DeleteWoRoute(DelWoRotInput input)
        {
            var result = new ApiAction();
            try
            {
                // The work order may not exist. In that case deletion still proceeds using only
                // the route and order filters below, and no order row is updated.
                var wo = await Db.Queryable<BIZ_MES_WO>().Where(x => x.ORDER_NO == input.wo).FirstAsync();
                // Orders with status 2, 3 or 4 are refused before anything is built or deleted.
                // Any other status, or a missing order, is allowed.
                if (wo != null && wo.STATUS > 1 && wo.STATUS < 5)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("工单状态为[" + EnumHelper.GetDesc(EnumHelper.GetEnum<BIZ_MES_WO.STATUSs>(wo.STATUS)) + "]，不能删除工艺路线");
                    return result;
                }

                // One filter per table of the order's route graph and settings: actions,
                // operations, nodes, edges and node actions. All five receive identical route and
                // order conditions.
                var expNode = Expressionable.Create<MES_WO_NODE>();
                var expEdge = Expressionable.Create<MES_WO_EDGE>();
                var expAct = Expressionable.Create<MES_WO_NODE_ACT>();
                var exp = Expressionable.Create<MES_WO_ACTION>();
                var expOper = Expressionable.Create<MES_WO_OPER>();
                // `_rotId` keeps the resolved route id, whether given directly or found from
                // `rotCode`, for the remaining-nodes check further down.
                var _rotId = input.rotId;
                if (!string.IsNullOrEmpty(input.rotId))
                {
                    exp.And(x => x.ROT_ID == input.rotId);
                    expOper.And(x => x.ROT_ID == input.rotId);
                    expNode.And(x => x.ROT_ID == input.rotId);
                    expEdge.And(x => x.ROT_ID == input.rotId);
                    expAct.And(x => x.ROT_ID == input.rotId);
                }
                else if (!string.IsNullOrEmpty(input.rotCode))
                {
                    var route = await Db.Queryable<MES_ROUTE>().Where(x => x.ROT_CODE == input.rotCode).FirstAsync();
                    if (route != null)
                    {
                        _rotId = route.ID;
                        exp.And(x => x.ROT_ID == route.ID);
                        expOper.And(x => x.ROT_ID == route.ID);
                        expNode.And(x => x.ROT_ID == route.ID);
                        expEdge.And(x => x.ROT_ID == route.ID);
                        expAct.And(x => x.ROT_ID == route.ID);
                    }
                    else
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Locale("工艺路线[" + input.rotCode + "]不存在！");
                        return result;
                    }
                }
                if (wo != null)
                {
                    //工单除被删除的工艺外没有其他工艺节点时：设置工单状态为未下达
                    if (!Db.Queryable<MES_WO_NODE>().Where(x => x.WORK_ORDER == input.wo && x.ROT_ID != _rotId).Any())
                    {
                        // These resets happen only in memory. They are written by the `Updateable`
                        // call inside the transaction, together with the deletes, so the order is
                        // reset only if all the deletes succeed.
                        wo.ROUTE_STATUS = 0;
                        wo.STATUS = 0;
                        wo.ROUTE_CODE = "";
                    }
                }
                // If wo, rotId and rotCode are all empty, the filters have no conditions and the
                // deletes are unfiltered.
                if (!string.IsNullOrEmpty(input.wo))
                {
                    exp.And(x => x.WORK_ORDER == input.wo);
                    expOper.And(x => x.WORK_ORDER == input.wo);
                    expNode.And(x => x.WORK_ORDER == input.wo);
                    expEdge.And(x => x.WORK_ORDER == input.wo);
                    expAct.And(x => x.WORK_ORDER == input.wo);
                }

                // Converted once so the same expressions serve every delete in the transaction.
                var exp1 = exp.ToExpression();
                var expOper1 = expOper.ToExpression();
                var expNode1 = expNode.ToExpression();
                var expEdge1 = expEdge.ToExpression();
                var expAct1 = expAct.ToExpression();

                var db = Db;
                var dbTran = db.UseTran(() =>
                {
                    // All five deletes and the optional order update share one transaction, so a
                    // failure in any of them rolls back the whole removal.
                    db.Deleteable<MES_WO_ACTION>()
                        .Where(exp1).ExecuteCommand();
                    db.Deleteable<MES_WO_OPER>()
                        .Where(expOper1).ExecuteCommand();
                    db.Deleteable<MES_WO_NODE>()
                        .Where(expNode1).ExecuteCommand();
                    db.Deleteable<MES_WO_EDGE>()
                        .Where(expEdge1).ExecuteCommand();
                    db.Deleteable<MES_WO_NODE_ACT>()
                        .Where(expAct1).ExecuteCommand();
                    if (wo != null)
                    {
                        // The whole order entity is written back, including the `STATUS`,
                        // `ROUTE_STATUS` and `ROUTE_CODE` values possibly reset above.
                        db.Updateable(wo).ExecuteCommand();
                    }
                });
                if (!dbTran.IsSuccess)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("删除工艺路线异常");
                }
            }
            catch (Exception ex)
            {
                result.CatchExceptionWithLog(ex, "删除工艺路线异常");
            }
            return result;
        }

        /// <summary>
        /// 设置产品默认工艺路线
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ApiAction> SetDefaultRoute(ProdRotInput input)
        {
            var result = new ApiAction();
            try
            {
                // `ByAuth(input.options)` restricts the product lookup. A product outside that
                // scope is reported as not existing.
                var prod = await Db.Queryable<BAS_ITEM>().ByAuth(input.options).Where(x => x.ITEM_CODE == input.prodCode).FirstAsync();
                if (prod == null)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("产品[" + input.prodCode + "]不存在！");
                    return result;
                }
                // Only `isDefault == true` stores the route code. `false` or null clears the
                // product's default route to an empty string.
                prod.DEFAULT_ROUTE = input.isDefault == true ? input.rotCode : "";
                var db = Db;
                var dbTran = db.UseTran(() =>
                {
                    // Only the `DEFAULT_ROUTE` column is written, so other product fields loaded
                    // above are not overwritten.
                    db.Updateable(prod).UpdateColumns(q => new { q.DEFAULT_ROUTE }).ExecuteCommand();
                });
                if (!dbTran.IsSuccess)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("保存默认工艺路线到产品异常");
                }
            }
            catch (Exception ex)
            {
                result.CatchExceptionWithLog(ex, "保存默认工艺路线到产品异常");
            }
            return result;
        }

        /// <summary>
        /// 获取工单的路线信息
        /// </summary>
        /// <param name="workorder"></param>
        /// <returns></returns>
        public async Task<ApiAction<WoRouteData>> GetWoRouteData(string workorder)
        {
            ApiAction<WoRouteData> result = new ApiAction<WoRouteData>();
            try
            {
                // GetWoRouteDataAsync reports an empty argument, a missing route and its own
                // exceptions in the result it returns.
                result = await GetWoRouteDataAsync(workorder);
            }
            catch (Exception ex)
            {
                // This catch only covers exceptions that escape the call itself; the result then
                // stays a fresh `ApiAction<WoRouteData>` marked by `CatchExceptionWithLog`.
                result.CatchExceptionWithLog(ex);
            }
            return result;
        }

        /// <summary>
        /// Replaces the stored graph of a work order's route (nodes, node actions, edges) with the
        /// submitted one. It also adds operation and action setting rows for nodes and actions that
        /// do not have them yet.
        /// </summary>
        public async Task<ApiAction> SaveWoRouteData(WoRouteData routeData)
        {
            ApiAction result = new();
            try
            {
                // The submitted node and action ids feed the delete filters in the transaction, so
                // rows with those ids are removed before being inserted again.
                List<string> nodeIds = routeData.nodes.Select(x => x.ID).ToList();
                List<string> actIds = routeData.acts.Select(x => x.ID).ToList();
                //工序插入到工单工序
                var operList = new List<MES_WO_OPER>();
                foreach (var node in routeData.nodes)
                {
                    // Each node is checked with a separate query by `NODE_ID`. Nodes that already
                    // have an operation row keep it unchanged, and new rows get the fixed defaults
                    // below: active, not skippable, with no first-pass-yield calculation and no
                    // input or output.
                    if (!Db.Queryable<MES_WO_OPER>().Any(q => q.NODE_ID == node.ID))
                    {
                        operList.Add(new MES_WO_OPER()
                        {
                            WORK_ORDER = node.WORK_ORDER,
                            PROD_CODE = node.PROD_CODE,
                            CUST_CODE = node.CUST_CODE,
                            NODE_ID = node.ID,
                            NODE_NAME = node.NODE_NAME,
                            ROT_ID = node.ROT_ID,
                            OPER_CODE = node.OPER_CODE,
                            IS_ACTIVE = "Y",
                            CAN_SKIP = "N",
                            IS_CALC_FPY = "N",
                            ALLOW_DFT_IN = "N",
                            IS_INPUT = "N",
                            IS_OUTPUT = "N",
                            AUTH_ORG = node.AUTH_ORG,
                            AUTH_PROD = node.AUTH_PROD,
                            AUTH_WH = node.AUTH_WH,
                        });
                    }
                }
                //操作插入到工单操作
                var actList = new List<MES_WO_ACTION>();
                foreach (var act in routeData.acts)
                {
                    // Likewise, each action is checked by `ACT_ID`. Existing action settings are
                    // preserved, and new ones start active, not set up, with every code field
                    // empty.
                    if (!Db.Queryable<MES_WO_ACTION>().Any(q => q.ACT_ID == act.ID))
                    {
                        actList.Add(new MES_WO_ACTION()
                        {
                            WORK_ORDER = act.WORK_ORDER,
                            PROD_CODE = act.PROD_CODE,
                            CUST_CODE = act.CUST_CODE,
                            NODE_ID = act.NODE_ID,
                            ACT_ID = act.ID,
                            ACT_TYPE = act.ACT_TYPE,
                            ROT_ID = act.ROT_ID,
                            ACT_CODE = act.ACT_CODE,
                            RULE_CODE = "",
                            ITEM_CODE = "",
                            TEST_CODE = "",
                            SAPL_CODE = "",
                            LABEL_CODE = "",
                            PKG_CODE = "",
                            IS_ACTIVE = "Y",
                            SETUP_FINISH = "N",
                            AUTH_ORG = act.AUTH_ORG,
                            AUTH_PROD = act.AUTH_PROD,
                            AUTH_WH = act.AUTH_WH,
                        });
                    }
                }
                // The existence checks above run before the transaction starts, so the lists
                // reflect the database state at that moment.
                var db = Db;
                var dbTran = db.UseTran(() =>
                {
                    // Nodes are removed when their id is among the submitted ones or they belong
                    // to this work order. This clears both the order's old graph and any rows that
                    // would collide with the reinserted ids.
                    var exp = Expressionable.Create<MES_WO_NODE>().And(x => nodeIds.Contains(x.ID)).Or(x => x.WORK_ORDER == routeData.workorder).ToExpression();
                    var expAct = Expressionable.Create<MES_WO_NODE_ACT>().And(x => actIds.Contains(x.ID)).Or(x => x.WORK_ORDER == routeData.workorder).ToExpression();
                    // Edges carry no id filter; every edge of the work order is removed and
                    // replaced by the submitted edges.
                    var expEdge = Expressionable.Create<MES_WO_EDGE>().And(x => x.WORK_ORDER == routeData.workorder).ToExpression();

                    db.Deleteable<MES_WO_NODE>().Where(exp).ExecuteCommand();
                    db.Deleteable<MES_WO_NODE_ACT>().Where(expAct).ExecuteCommand();
                    db.Deleteable<MES_WO_EDGE>().Where(expEdge).ExecuteCommand();

                    db.Insertable(routeData.nodes.ToList()).ExecuteCommand(); //节点插入到工单节点
                    db.Insertable(routeData.acts.ToList()).ExecuteCommand();  //操作插入到工单操作
                    db.Insertable(routeData.edges.ToList()).ExecuteCommand(); //转换线插入到工单转换线

                    // Operation and action settings are only ever added here, never deleted, which
                    // is why the existence checks above prevent duplicates.
                    db.Insertable(operList).ExecuteCommand();
                    db.Insertable(actList).ExecuteCommand();
                });
                if (!dbTran.IsSuccess)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("保存工单工艺路线图形数据异常");
                }
            }
            catch (Exception ex)
            {
                result.CatchExceptionWithLog(ex, "保存工单工艺路线图形数据异常");
            }
            return await Task.FromResult(result);
        }

        /// <summary>
        /// 保存工单工艺节点的岗位
        /// </summary>
        /// <param name="nodePost"></param>
        /// <returns></returns>
        public async Task<ApiAction> SaveWoRouteNodePost(List<MES_WO_NODE_POST> nodePost)
        {
            ApiAction result = new ApiAction();
            try
            {
                var db = Db;
                var dbTran = db.UseTran(() =>
                {
                    // `Storageable` splits the list into rows that already exist, keyed by primary
                    // key by default, and rows that do not. Existing rows are then updated and new
                    // rows inserted, in one transaction.
                    var x = db.Storageable(nodePost).ToStorage();
                    x.AsInsertable.ExecuteCommand();//插入
                    x.AsUpdateable.ExecuteCommand();//更新
                });
                if (!dbTran.IsSuccess)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("保存工单工艺节点岗位资源数据异常");
                }
            }
            catch (Exception ex)
            {
                result.CatchExceptionWithLog(ex, "保存工单工艺节点岗位资源数据异常");
            }
            return await Task.FromResult(result);
        }

        /// <summary>
        /// Returns the route tree for a product within an organization, as produced by the stored
        /// procedure `SP_MES_GET_ROUTE_PTREE`, with the product's default route flagged.
        /// </summary>
        public async Task<List<V_MES_ROUTE_PTREE>> GetRoutePTree(string prodCode,string orgCode)
        {
            var result = new List<V_MES_ROUTE_PTREE>();
            try
            {
                // The anonymous object's property names become the procedure parameter names
                // `xprodcode` and `xorgcode`.
                SugarParameter[] pars = Db.Ado.GetParameters(new { xprodcode = prodCode, xorgcode = orgCode });
                result = Db.Ado.UseStoredProcedure().SqlQuery<V_MES_ROUTE_PTREE>("SP_MES_GET_ROUTE_PTREE", pars);
                // Flags are only recomputed when the product exists and has a default route.
                // Otherwise `isDefault` is left as the procedure returned it.
                var item = await Db.Queryable<BAS_ITEM>().Where(q => q.ITEM_CODE == prodCode).FirstAsync();
                if(item != null && !item.DEFAULT_ROUTE.IsNullOrEmpty())
                {
                    // The default-route group node is found by its code. For example, org "A" and
                    // product "P1" give "DefaultRoute_A_P1", and that node's `tid` becomes the
                    // parent id to match.
                    var pid = result.Where(q => q.code == "DefaultRoute_" + orgCode+"_"+ prodCode).Select(q => q.tid).FirstOrDefault();
                    result.ForEach(d =>
                    {
                        // Only a child of that group whose code equals the product's
                        // `DEFAULT_ROUTE` is flagged; every other node is set to false.
                        if (d.pid == pid && d.code == item.DEFAULT_ROUTE)
                            d.isDefault = true;
                        else d.isDefault = false;
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged here. The caller receives whatever list `result` held at
                // that point, possibly the procedure's output without default flags, or an empty
                // list.
                Logger.Default.Error(ex, "保存默认工艺路线到产品异常");
            }
            return result;
        }

        /// <summary>
        /// 工单工艺路线获取产品工艺路线
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ApiAction> ProdRouteToWo(WoRotInput input)
        {
            var result = new ApiAction();
            try
            {
                // The order must exist and be either not yet published or published. Any other
                // status, or an unknown order number, ends the call without changes.
                var wo = await Db.Queryable<BIZ_MES_WO>().Where(q => q.ORDER_NO == input.wo).FirstAsync();
                if (wo != null)
                {
                    if ((wo.STATUS != (int)BIZ_MES_WO.STATUSs.NotPublish) && (wo.STATUS != (int)BIZ_MES_WO.STATUSs.Published))
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Locale("工单状态不是[" + EnumHelper.GetDesc(BIZ_MES_WO.STATUSs.NotPublish) + "]或[" + EnumHelper.GetDesc(BIZ_MES_WO.STATUSs.Published) + "]");
                        return result;
                    }
                }
                else
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("工单号错误");
                    return result;
                }

                // ROUTE_STATUS = 1 marks the order as following the product route ROUTE_CODE.
                wo.ROUTE_STATUS = 1;
                // The route graph itself is not copied here; only the order's link to the route
                // code is recorded.
                wo.ROUTE_CODE = input.rotCode;
                var db = Db;
                var dbTran = db.UseTran(() =>
                {
                    // Only these four columns are written. Other fields of the loaded order, such
                    // as `STATUS`, are left untouched in the database.
                    db.Updateable(wo, input.userId).UpdateColumns(x => new { x.ROUTE_STATUS, x.ROUTE_CODE, x.UPDATE_USER, x.UPDATE_TIME }).ExecuteCommand();
                });
                if (!dbTran.IsSuccess)
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("工单工艺路线获取产品工艺路线异常");
                }
            }
            catch (Exception ex)
            {
                result.CatchExceptionWithLog(ex, "工单工艺路线获取产品工艺路线异常");
            }
            return result;
        }
    }
}
