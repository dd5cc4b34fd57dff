/*
 * Activates and verifies the software licence. Both Active and Verify decrypt a License from an
 * activation code, using the certification value read from the registry under HKEY_LOCAL_MACHINE.
 * Each then compares the licence's project name and machine code with BizContext and checks its
 * expiry date. Active checks a code supplied by the caller, stores it unless the result is failed,
 * and then calls Verify, which reads the stored code back through GetCurLicense. Verify also
 * accepts a licence that fails its checks while the trial period has not ended.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhea.Common;
using Rhea.Common.Authorization;
using Rhea.Common.Authorization.Base;
using System;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    public class TigerActive : Activation, ITigerActive
    {
        /// <summary>
        /// 激活
        /// </summary>
        public override Result Active(string activationCode)
        {
            var ret = new Result(Result.Flags.SUCCESS, "软件激活成功！");
            try
            {
                // The certification stored through SetCertification is passed as the second
                // argument to DecryptLicense.
                var license = DecryptLicense(activationCode, GetCertification());
                if (license.IsNullOrEmpty())
                {
                    ret.Flag = Result.Flags.FAIL;
                    ret.Message = "激活失败，验证码解析出错。";
                }
                else
                {
                    // The checks below run one after another, and each failing check overwrites
                    // Flag and Message, so the result shows the last check that failed.
                    if (license.ProjectName != BizContext.CurrentProject)
                    {
                        ret.Flag = Result.Flags.FAIL;
                        ret.Message = "激活失败，验证码不适用于本项目。";
                    }
                    if (license.MachineCode != BizContext.MachineCode)
                    {
                        ret.Flag = Result.Flags.FAIL;
                        ret.Message = "激活失败，验证码不适用于本软件。";
                    }
                    // Compares calendar dates only. With expiry on day N, a call on day N gives 0
                    // and passes, while a call on day N+1 gives minus one day and is treated as
                    // expired.
                    if (((license.ExpiryDate.Date - DateTime.Now.Date).TotalMilliseconds) < 0)
                    {
                        ret.Flag = Result.Flags.WARN;
                        ret.Message = "激活失败，验证码已过期。";
                    }
                }

                // Storing and verifying use different tests: the code is written when IsFailed is
                // false, while Verify runs only when IsSuccessed is true.
                if (!ret.IsFailed)
                {
                    this.SetActivationCode(activationCode);
                }
                if (ret.IsSuccessed)
                {
                    this.Verify();
                }
            }
            catch (UnauthorizedAccessException accessEx)
            {
                // Writing under HKEY_LOCAL_MACHINE normally needs administrator rights, and this
                // handler reports exactly that case.
                ret.CatchExceptionWithLog(accessEx, "权限不足，请使用管理员运行后再激活");
            }
            catch (Exception ex)
            {
                ret.CatchExceptionWithLog(ex, "软件激活异常");
            }
            return ret;
        }

        /// <summary>
        /// 授权认证
        /// </summary>
        /// <returns></returns>
        public override Result Verify()
        {
            var ret = new Result(Result.Flags.SUCCESS, "授权验证通过！");
            try
            {
                var license = this.GetCurLicense();
                if (license.IsNullOrEmpty())
                {
                    ret.Flag = Result.Flags.FAIL;
                    ret.Message = "授权验证失败，未找到许可信息。";
                }
                else
                {
                    // An empty project name or machine code in the licence skips that check, so
                    // such a licence is not tied to a project or a computer.
                    if (!license.ProjectName.IsNullOrEmpty() && license.ProjectName != BizContext.CurrentProject)
                    {
                        ret.Flag = Result.Flags.FAIL;
                        ret.Message = "授权验证失败，项目未授权";
                    }
                    if (!license.MachineCode.IsNullOrEmpty() && license.MachineCode != BizContext.MachineCode)
                    {
                        ret.Flag = Result.Flags.FAIL;
                        ret.Message = "授权验证失败，电脑未授权。";
                    }
                    // DateTime.MaxValue marks a licence with no expiry. Any other value gets the
                    // same date-only comparison as in Active.
                    if (license.ExpiryDate != DateTime.MaxValue &&
                        ((license.ExpiryDate.Date - DateTime.Now.Date).TotalMilliseconds) < 0)
                    {
                        ret.Flag = Result.Flags.FAIL;
                        ret.Message = "授权验证失败，授权已过期。";
                    }
                    // Runs last so it can override any earlier failure. A trial end later than
                    // now, compared to the millisecond rather than the day, turns the result back
                    // into success.
                    if (!ret.IsSuccessed && ((license.TrialExpiryDate - DateTime.Now).TotalMilliseconds) > 0)
                    {
                        ret.Flag = Result.Flags.SUCCESS;
                        ret.Message = "授权验证通过，在试用期内。";
                    }
                }
            }
            catch (Exception ex)
            {
                ret.CatchExceptionWithLog(ex, "授权验证异常");
            }
            return ret;
        }

        #region 注册表相关

        /// <summary>
        /// Each registry helper opens the same key under HKEY_LOCAL_MACHINE on every call and reads
        /// or writes one named value.
        /// </summary>
        public string GetCertification()
        {
            Regedit regedit = new Regedit(Regedit.BaseKeys.HKEY_LOCAL_MACHINE, @"SOFTWARE\BravoDor");
            return regedit.Read("Certification");
        }

        public void SetCertification(string key)
        {
            Regedit regedit = new Regedit(Regedit.BaseKeys.HKEY_LOCAL_MACHINE, @"SOFTWARE\BravoDor");
            regedit.Write("Certification", key);
        }

        public string GetActivationCode()
        {
            Regedit regedit = new Regedit(Regedit.BaseKeys.HKEY_LOCAL_MACHINE, @"SOFTWARE\BravoDor");
            return regedit.Read("ActivationCode");
        }

        public void SetActivationCode(string code)
        {
            Regedit regedit = new Regedit(Regedit.BaseKeys.HKEY_LOCAL_MACHINE, @"SOFTWARE\BravoDor");
            regedit.Write("ActivationCode", code);
        }

        #endregion

        /// <summary>
        /// Rebuilds the licence from the stored activation code and certification on every call;
        /// nothing is cached.
        /// </summary>
        public License GetCurLicense()
        {
            return DecryptLicense(this.GetActivationCode(), this.GetCertification());
        }
    }
}
