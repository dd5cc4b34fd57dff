/*
 * Loads a work order's process route with its node, node-action and edge records, and turns each
 * record's stored graph columns into node or edge objects for drawing the route as a graph.
 * GetWoRouteDataAsync first joins the work order to its route, then runs three more queries
 * filtered by the order number that join returns. Failures come back in the ApiAction with
 * IsSuccessed false and a locale message. Exceptions are logged through CatchExceptionWithLog
 * instead of thrown, and whatever data was gathered before the exception is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tiger.Model;
using Tiger.IBusiness;
using Rhea.Common;
using SqlSugar;


namespace Tiger.Business
{
    public partial class Biz: IBiz, ILogin, ISystem
    {
        /// <summary>
        /// 工艺路线相关业务方法
        /// </summary>
        public partial class Route : IRoute
        {
            /// <summary>
            /// 根据工单获取工艺流程
            /// </summary>
            /// <param name="workorder">工单</param>
            /// <returns>工艺路线相关数据</returns>
            public async Task<ApiAction<WoRouteData>> GetWoRouteDataAsync(string workorder)
            {
                var result = new ApiAction<WoRouteData>();
                MES_ROUTE route;
                var resultData = new WoRouteData();

                // A null or empty argument returns before any query runs, and result.Data is left
                // unset.
                if (string.IsNullOrEmpty(workorder))
                {
                    result.IsSuccessed = false;
                    result.LocaleMsg = new Locale("传入的工艺路线ID为空，不能查找工艺路线！");
                    return result;
                }
                try
                {
                    // The inner join on route code means a work order whose ROUTE_CODE matches no
                    // route gives no row. The argument is matched against either the work order's
                    // ID or its ORDER_NO, and FirstAsync keeps one row if several match. The order
                    // number, item code and customer code are copied from the work order onto the
                    // returned route so the later queries can filter by WORK_ORDER.
                    route = await Biz.Db.Queryable<BIZ_MES_WO, MES_ROUTE>((q, s) =>
                         new JoinQueryInfos(JoinType.Inner, q.ROUTE_CODE == s.ROT_CODE))
                        .Where((q, s) => q.ID.Equals(workorder) || q.ORDER_NO == workorder)
                        .Select((q, s) => new MES_ROUTE
                        {
                            ID = s.ID,
                            ROT_CODE = s.ROT_CODE,
                            ROT_NAME = s.ROT_NAME,
                            ROT_TYPE = s.ROT_TYPE,
                            ROT_VER = s.ROT_VER,
                            IS_ACTIVE = s.IS_ACTIVE,
                            REMARK = s.REMARK,
                            WORK_ORDER = q.ORDER_NO,
                            PROD_CODE = q.ITEM_CODE,
                            CUST_CODE = q.CUST_CODE,
                        }).FirstAsync();

                    resultData.route = route;

                    // Returning here skips the assignment of result.Data, so the caller gets no
                    // partial data for a work order without a route.
                    if (resultData.route == null)
                    {
                        result.IsSuccessed = false;
                        result.LocaleMsg = new Locale("不能查找到工单工艺路线！");
                        return result;
                    }

                    //查询工艺路线工序节点
                    List<MES_WO_NODE> nodes = await Biz.Db.Queryable<MES_WO_NODE>().WhereIF(!string.IsNullOrEmpty(route.ID), x => x.WORK_ORDER.Equals(route.WORK_ORDER)).ToListAsync();
                    // Each node's label is placed at the node's own GPH_X and GPH_Y, and GPH_PROP
                    // is passed through unchanged as the graph properties.
                    foreach (var item in nodes)
                    {
                        item.node = new node()
                        {
                            id = item.ID,
                            type = item.GPH_TYPE,
                            x = item.GPH_X,
                            y = item.GPH_Y,
                            properties = item.GPH_PROP,
                            text = new nodeText()
                            {
                                x = item.GPH_X,
                                y = item.GPH_Y,
                                value = item.GPH_TEXT
                            }
                        };
                    }
                    resultData.nodes = nodes;

                    //查询工艺路线工序节点 行为参数
                    List<MES_WO_NODE_ACT> acts = await Biz.Db.Queryable<MES_WO_NODE_ACT>().WhereIF(!string.IsNullOrEmpty(route.ID), x => x.WORK_ORDER.Equals(route.WORK_ORDER)).ToListAsync();
                    // Action records are wrapped the same way as nodes, so they carry their own
                    // graph position and text.
                    foreach (var item in acts)
                    {
                        item.node = new node()
                        {
                            id = item.ID,
                            type = item.GPH_TYPE,
                            x = item.GPH_X,
                            y = item.GPH_Y,
                            properties = item.GPH_PROP,
                            text = new nodeText()
                            {
                                x = item.GPH_X,
                                y = item.GPH_Y,
                                value = item.GPH_TEXT
                            }
                        };
                    }
                    resultData.acts = acts;

                    //查询工艺路线连线
                    List<MES_WO_EDGE> edges = await Biz.Db.Queryable<MES_WO_EDGE>().WhereIF(!string.IsNullOrEmpty(route.ID), x => x.WORK_ORDER.Equals(route.WORK_ORDER)).ToListAsync();
                    // Each edge's pointsList holds only its start and end point, so the edge is
                    // described as a single straight segment from source to target.
                    foreach (var item in edges)
                    {
                        item.edge = new edge()
                        {
                            id = item.ID,
                            type = item.GPH_TYPE,
                            sourceNodeId = item.SRC_NODE,
                            targetNodeId = item.TGT_NODE,
                            properties = item.GPH_PROP,
                            startPoint = new point() { x = item.GPH_SRC_X, y = item.GPH_SRC_Y },
                            endPoint = new point() { x = item.GPH_TGT_X, y = item.GPH_TGT_Y },
                            pointsList = new List<point>(){
                            new point(){ x =item.GPH_SRC_X,y= item.GPH_SRC_Y },
                            new point(){ x =item.GPH_TGT_X,y= item.GPH_TGT_Y }
                        }
                        };
                    }
                    resultData.edges = edges;
                }
                catch (Exception ex)
                {
                    // After logging, execution continues, so result.Data below receives whatever
                    // fields were filled before the exception.
                    result.CatchExceptionWithLog(ex, "查询异常");
                }
                // This is reached both on success and after a caught exception.
                result.Data = resultData;
                return result;
            }
        }
    }
}
