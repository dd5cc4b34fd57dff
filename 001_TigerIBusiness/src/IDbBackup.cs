using System.Threading.Tasks;
using Rhea.Common;
using Tiger.Model;

namespace Tiger.IBusiness
{
    /// <summary>
    /// Database backup trigger.
    /// </summary>
    public interface IDbBackup
    {
        /// <summary>
        /// 一键备份数据库
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        Task<ApiAction> ExcuteBackupBat(string path);
    }
}
