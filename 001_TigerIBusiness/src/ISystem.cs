/*
 * Declares system administration operations: assigning users and roles to user groups, saving
 * roles and menus, reading organization, product and menu lists as strings, and querying system
 * parameters by group and code. SetSysUserToGroupAsync takes the user IDs in two separate strings,
 * one for userIdNotIn and one for userIdIn, together with the group ID.
 */
using Rhea.Common;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tiger.Model;

namespace Tiger.IBusiness
{
    public interface ISystem
    {
        Task<ApiAction> SetSysUserToGroupAsync(string userIdNotIn, string userIdIn, string userGroupId);


        Task<ApiAction> SaveRole(ApiAction<SaveRoleStrictlyParams> action);

        Task<ApiAction> SetRoleToGroupAsync(string roleIdIn, string userGroupId);

        Task<string> getOrgTreeList(string orgName, string status);

        Task<string> getProdTreeList(string orgName);




        #region 菜单相关
        Task<string> getMenuList(string userid, string rootCode);

        Task<string> getMenuListAll(string menuName, string status);

        Task<ApiAction> SaveMenu(ApiAction<SaveMenuParams> action, bool Async = true);
        #endregion




        Task<ApiAction<List<SYS_PARAM>>> getSysParam(string group, string code);
    }
}
