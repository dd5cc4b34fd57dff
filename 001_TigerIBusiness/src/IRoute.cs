using System.Collections.Generic;
using System.Threading.Tasks;
using Tiger.Model;
using Rhea.Common;

namespace Tiger.IBusiness
{
    /// <summary>
    /// Process routes for products and work orders: nodes, edges, actions and the posts assigned to
    /// nodes.
    /// </summary>
    public interface IRoute
    {
        /// <summary>
        /// 保存工艺路线，返回路线ID，若没有，则新增后返回路线ID
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        Task<ApiAction> SaveRoute(MES_ROUTE route);
        /// <summary>
        /// Saves the route nodes in one batch.
        /// </summary>
        Task<ApiAction> SaveNodes(List<MES_ROUTE_NODE> routeNode);

        /// <summary>
        /// Saves the edges that link the nodes.
        /// </summary>
        Task<ApiAction> SaveEdges(List<MES_ROUTE_EDGE> routeEdge);

        /// <summary>
        /// Saves the actions attached to each node.
        /// </summary>
        Task<ApiAction> SaveActs(List<MES_ROUTE_NODE_ACT> routeAct);

        /// <summary>
        /// 保存工艺路线及路线节点
        /// </summary>
        /// <param name="routeData"></param>
        /// <returns></returns>
        Task<ApiAction> SaveRouteData(RouteData routeData);

        /// <summary>
        /// 查询工艺路线
        /// </summary>
        /// <param name="routeCode"></param>
        /// <returns></returns>
        Task<ApiAction<List<MES_ROUTE>>> GetRoute(string routeCode);

        /// <summary>
        /// 查询工艺入路线数据
        /// </summary>
        /// <param name="routeCode"></param>
        /// <returns></returns>
        Task<ApiAction<RouteData>> GetRouteData(string routeCode);

        /// <summary>
        /// Deletes a route by its id.
        /// </summary>
        Task<ApiAction> DeleteRoute(string routeId);

        /// <summary>
        /// 保存工艺路线节点岗位
        /// </summary>
        /// <param name="nodePost"></param>
        /// <returns></returns>
        Task<ApiAction> SaveRouteNodePost(List<MES_ROUTE_NODE_POST> nodePost);

        /// <summary>
        /// 删除产品工艺路线，调用前端须判断，删除不会处理任何验证
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        Task<ApiAction> DeleteProdRoute(DelProdRotInput input);


        /// <summary>
        /// 删除工单工艺路线
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        Task<ApiAction> DeleteWoRoute(DelWoRotInput input);


        /// <summary>
        /// 获取工单工艺路径
        /// </summary>
        /// <param name="workorder"></param>
        /// <returns></returns>
        Task<ApiAction<WoRouteData>> GetWoRouteData(string workorder);


        /// <summary>
        /// 保存工单工艺路线岗位
        /// </summary>
        /// <param name="nodePost"></param>
        /// <returns></returns>
        Task<ApiAction> SaveWoRouteNodePost(List<MES_WO_NODE_POST> nodePost);

        /// <summary>
        /// 保存工艺路线及路线节点
        /// </summary>
        /// <param name="routeData"></param>
        /// <returns></returns>
        Task<ApiAction> SaveWoRouteData(WoRouteData routeData);



        /// <summary>
        /// 设置该工艺路线为默认路线
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        Task<ApiAction> SetDefaultRoute(ProdRotInput input);

        /// <summary>
        /// 查询产品工艺路线树状图
        /// </summary>
        /// <param name="prodCode"></param>
        /// <param name="orgCode"></param>
        /// <returns></returns>
        Task<List<V_MES_ROUTE_PTREE>> GetRoutePTree(string prodCode, string orgCode);

        /// <summary>
        /// 新产品工艺路线导入到工单工艺路线
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        Task<ApiAction> ProdRouteToWo(WoRotInput input);
    }
}
