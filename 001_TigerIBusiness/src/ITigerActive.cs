/*
 * Declares the activation contract: an activation code is applied through Active, Verify reports
 * the current state as a Result, and the active License can be read back.
 */
using Rhea.Common;
using Rhea.Common.Authorization;

namespace Tiger.IBusiness
{
    public interface ITigerActive
    {
        /// <summary>
        /// 激活
        /// </summary>
        /// <returns></returns>
        Result Active(string activationCode);

        /// <summary>
        /// 验证
        /// </summary>
        /// <returns></returns>
        Result Verify();

        string GetCertification();

        void SetCertification(string key);

        string GetActivationCode();

        void SetActivationCode(string code);

        License GetCurLicense();
    }
}
