using System;
using System.Collections.Generic;
using Tiger.Model;
using Rhea.Common;

namespace Tiger.IBusiness
{
    /// <summary>
    /// Cached barcode rules with lookup by rule code.
    /// </summary>
    public interface ICodeRuleCache : ITigerCache
    {
        List<BAS_CODE_RULE> Rules { get; set; }
        /// <summary>
        /// Looks up a cached rule by its code.
        /// </summary>
        BAS_CODE_RULE this[string ruleCode] { get; }

        /// <summary>
        /// ValidateCode /规则检验
        /// 返回的Result.Flags：
        /// 1、Success : 校验通过
        /// 2、Failed : 未知错误
        /// 3、Exception : 不通过
        /// </summary>
        /// <param name="code">需要验证的条码</param>
        /// <param name="rule">所使用的条码规则</param>
        /// <returns></returns>
        Result Verify(string code, Tiger.Model.BAS_CODE_RULE rule);

        /// <summary>
        /// ValidateCode /规则检验
        /// 返回的Result.Flags：
        /// 1、Success : 校验通过
        /// 2、Failed : 未知错误
        /// 3、Exception : 不通过
        /// </summary>
        /// <param name="code">需要验证的条码</param>
        /// <param name="predicate">条码规则</param>
        /// <returns></returns>
        Result Verify(string code, Func<BAS_CODE_RULE, bool> predicate= default);


        /// <summary>
        /// CreatCode /规则生成
        /// 返回的Result.Flags：
        /// 1、Success : 中止
        /// 2、Failed : 未知错误
        /// 3、Exception : 不通过
        /// </summary>
        /// <param name="ruleCode">条码规则</param>
        /// <returns></returns>
        Result Generate(string ruleCode, params object[] args);

        /// <summary>
        /// 尝试按顺序读出条码并更新数据库
        /// </summary>
        /// <param name="ruleCode">条码编码</param>
        /// <param name="args">传递条码的数据</param>
        /// <returns></returns>
        Result TryGenerate(string ruleCode, params object[] args);
    }
}
