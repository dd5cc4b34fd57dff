using Rhea.Common;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 编码规则表
    /// </summary>
    public static class BAS_CODE_RULEExtension
    {
        /// <summary>
        /// 用当前编码规则验证编码
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="sn"></param>
        /// <returns></returns>
        public static Result Verify(this BAS_CODE_RULE rule, string sn) => Cache.CodeRule.Verify(sn, rule);
        /// <summary>
        /// 根据编码规则生成编码
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static Result Generate(this BAS_CODE_RULE rule, params object[] args) => Cache.CodeRule.Generate(rule.RULE_CODE, args);
        /// <summary>
        /// 根据编码规则尝试生成编码，生成成功返回SUCCESS,生成失败返回ERROR
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static Result TryGenerate(this BAS_CODE_RULE rule, params object[] args) => Cache.CodeRule.TryGenerate(rule.RULE_CODE, args);
    }
}
