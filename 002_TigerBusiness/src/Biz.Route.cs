/*
 * Keeps a product's routing data in the database in step with work orders and with a route graph.
 * SetWoProcess first checks the order's status, then runs the stored procedure SP_MES_PROD2WO and
 * reads its result code and message from output parameters. Only on success does it save the
 * order's new route status. SaveRouteData builds default operation and action rows for graph nodes
 * and acts that have no row yet for the route, and inserts them in one transaction. Both methods
 * work through the shared Db client and report their outcome through an ApiAction, turning
 * exceptions into a failed action with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Tiger.IBusiness;
using Rhea.Common;
using Tiger.Model;
using SqlSugar;

namespace Tiger.Business
{
    public partial class Biz
    {
        public partial class Route : IRoute
        {
            /// <summary>
            /// Lets a work order take the route rotId. It is refused while the order's status lies
            /// strictly between WO_INIT and WO_CLOSED. Otherwise SP_MES_PROD2WO runs and, when it
            /// succeeds, the order's route status is set to WO_FORMED.
            /// </summary>
            public async Task<ApiAction> SetWoProcess(WoRotInput input)
            {
                ApiAction action = new ApiAction();
                try
                {
                    //验证工单状态
                    if (Db.Queryable<BIZ_MES_WO>().Any(x => x.ORDER_NO == input.wo && x.STATUS > BIZ_MES_WO.STATUSs.WO_INIT.GetValue() && x.STATUS < BIZ_MES_WO.STATUSs.WO_CLOSED.GetValue()))
                    {
                        action.IsSuccessed = false;
                        action.LocaleMsg = new Locale($"工单[{input.wo}]状态不是初始化或者完成，不可以修改工艺路线！");
                        return action;
                    }

                    // 修改工单状态
                    var wo = await Db.Queryable<BIZ_MES_WO>().Where(x => x.ORDER_NO == input.wo).FirstAsync();
                    // This changes only the in-memory row. It reaches the database at the
                    // Updateable call further down, and only if the procedure reports success.
                    wo.ROUTE_STATUS = BIZ_MES_WO.ROUTE_STATUSs.WO_FORMED.GetValue();

                    // The anonymous object gives the order rotId, wo, errCode, errMsg, so the
                    // indexes 2 and 3 below stand for errCode and errMsg.
                    var parameters = Db.Ado.GetParameters(new { rotId = input.rotId, wo = input.wo, errCode = 0, errMsg = "" });
                    // Making errCode and errMsg output parameters lets the procedure hand back its
                    // result code and message through them.
                    parameters[2].Direction = System.Data.ParameterDirection.Output;
                    parameters[3].Direction = System.Data.ParameterDirection.Output;

                    //存储过程
                    Db.Ado.UseStoredProcedure().ExecuteCommand("SP_MES_PROD2WO", parameters);

                    // The raw result code is returned as Data. Zero means success and any other
                    // value means failure, so 0 gives IsSuccessed true and 3 gives false, each
                    // carrying the procedure's message.
                    action.Data = parameters[2].Value;
                    action.IsSuccessed = parameters[2].Value.ToInt32() != 0 ? false : true;
                    action.LocaleMsg = new Locale((string)parameters[3].Value.ToString());
                    // On failure the route status stays unsaved, and the caller receives the
                    // procedure's own code and message.
                    if (!action.IsSuccessed)
                    {
                        return action;
                    }

                    //事务
                    var db = Db;
                    // The route status is saved, only when the procedure succeeded, in its own
                    // transaction after it. If this transaction fails, the procedure's outcome is
                    // replaced with a failure message.
                    var res = db.UseTran(() =>
                        {
                            db.Updateable(wo).ExecuteCommand();
                        });

                    if (!res.IsSuccess)
                    {
                        action.IsSuccessed = false;
                        action.LocaleMsg = new Locale("添加工单工艺路线异常");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the status query, the procedure or the update ends here,
                    // and the method still returns the action rather than throwing.
                    action.CatchExceptionWithLog(ex, "添加工单工艺路线异常");
                }
                return action;
            }

            /// <summary>
            /// Only adds rows. Nodes and acts that already have a row for this route keep it
            /// unchanged, and no existing row is deleted.
            /// </summary>
            public async Task<ApiAction> SaveRouteData(RouteData routeData)
            {
                ApiAction action = new ApiAction();
                try
                {
                    //ID列表
                    var nodeIds = routeData.nodes.Select(x => x.ID).ToList();
                    var actIds = routeData.acts.Select(x => x.ID).ToList();

                    //获取原来的PROD_OPER
                    var operList = new List<MES_PROD_OPER>();
                    foreach (var node in routeData.nodes)
                    {
                        // This runs one existence query per node. The lookup uses the node ID
                        // together with routeData.route.ID, so a node already recorded for this
                        // route is skipped.
                        if(!Db.Queryable<MES_PROD_OPER>().Any(q=>q.NODE_ID == node.ID && q.ROT_ID == routeData.route.ID))
                        {
                            // A new operation starts active, not skippable, outside the first-pass
                            // yield count, and neither an input nor an output step. Its product
                            // and customer codes come from the route, and its name, operation code
                            // and auth fields come from the node.
                            operList.Add(new MES_PROD_OPER()
                            {
                                PROD_CODE = routeData.route.PROD_CODE,
                                CUST_CODE = routeData.route.CUST_CODE,
                                NODE_ID = node.ID,
                                NODE_NAME = node.NODE_NAME,
                                ROT_ID = node.ROT_ID,
                                OPER_CODE = node.OPER_CODE,
                                IS_ACTIVE = "Y",
                                CAN_SKIP="N",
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

                    //获取原来的PROD_ACTION
                    var actList = new List<MES_PROD_ACTION>();
                    foreach (var act in routeData.acts)
                    {
                        // Acts are checked the same way, by act ID and the route's ID, one query
                        // per act.
                        if (!Db.Queryable<MES_PROD_ACTION>().Any(q => q.ACT_ID == act.ID && q.ROT_ID == routeData.route.ID))
                        {
                            // A new action has empty rule, item, test, sample, label and package
                            // codes, and SETUP_FINISH "N", so it still awaits setup.
                            actList.Add(new MES_PROD_ACTION()
                            {
                                PROD_CODE = routeData.route.PROD_CODE,
                                CUST_CODE = routeData.route.CUST_CODE,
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


                    //事务
                    var db = Db;
                    // Both inserts share one transaction, so either both lists are saved or
                    // neither is. An empty list is skipped.
                    var res = db.UseTran(() =>
                    {
                        //新增工序
                        if (operList.Count > 0) db.Insertable(operList).ExecuteCommand();

                        //新增动作
                        if (actList.Count > 0) db.Insertable(actList).ExecuteCommand();
                    });

                    // A failed transaction replaces the default action with a failure message.
                    if (!res.IsSuccess)
                    {
                        action.IsSuccessed = false;
                        action.LocaleMsg = new Locale("保存工艺路线图形数据异常");
                    }
                }
                catch (Exception ex)
                {
                    action.CatchExceptionWithLog(ex, "保存工艺路线图形数据异常");
                }
                // The body does no awaiting, so the finished action is wrapped with
                // Task.FromResult.
                return await Task.FromResult(action);
            }
        }
    }
}
