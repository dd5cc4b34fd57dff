/*
 * Declares login handling for two client kinds, BS and CS. Each side reads its login record by
 * token, logs in from an ApiAction carrying UserInfo, and logs out by token; only the BS side also
 * records login logs and switches org and fty codes.
 */
using Rhea.Common;
using System.Threading.Tasks;
using Tiger.Model;

namespace Tiger.IBusiness
{
    public interface ILogin
    {
        Task<SYS_BS_LOGIN> GetBSLoginInfo(string token, bool Async = true);
        Task<ApiAction> AddLOG_BS_LOGINAsync(SYS_BS_LOGIN parm, bool Async = true);
        Task<ApiAction<SYS_BS_LOGIN>> BSLogin(ApiAction<UserInfo> action, bool Async = true);

        Task<ApiAction> BSSwitchOrgCode(string token, string org, string fty);

        Task<ApiAction> BSLogout(string token);

        Task<SYS_CS_LOGIN> GetCSLoginInfo(string token, bool Async = true);

        Task<ApiAction<SYS_CS_LOGIN>> CSLogin(ApiAction<UserInfo> action, bool Async   = true);

        Task<ApiAction> CSLogout(string token);
    }
}
