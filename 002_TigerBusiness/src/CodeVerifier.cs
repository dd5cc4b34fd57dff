/*
 * Checks one code against the cached code rules. CodeVerifier.DoVerify creates a RuleVerifier for
 * each rule that passes the optional predicate, hands each Verify to Work.DoAsync and waits until
 * every verifier reports finished; IsMatch and Matches then read those flags. A RuleVerifier
 * matches the code against the rule's group regex, copies each captured group into the rule's
 * details, checks serial details for range, step and ignored endings, and only then queries the
 * database for DB-type details. An exception inside a verify is recorded on that verifier rather
 * than thrown to the caller.
 */
using Rhea.Common;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 编码规则验证工具
    /// </summary>
    public class RuleVerifier
    {
        public RuleVerifier(BAS_CODE_RULE rule)
        {
            Rule = rule;
        }
        /// <summary>
        /// 当前规则
        /// </summary>
        public BAS_CODE_RULE Rule { get; set; }
        /// <summary>
        /// 是否完成验证
        /// </summary>
        public bool isFinish { get; set; } = false;
        /// <summary>
        /// 是否匹配
        /// </summary>
        public bool IsMatch { get; set; } = false;
        /// <summary>
        /// 是否内部产生异常
        /// </summary>
        public bool IsException { get; set; } = false;
        /// <summary>
        /// 匹配检测时，产生内部异常
        /// </summary>
        public Exception MatchException { get; set; }
        /// <summary>
        /// 检测DB类型的编码即是否存在
        /// </summary>
        /// <param name="key"></param>
        /// <param name="ruleDtl"></param>
        /// <returns></returns>
        public static bool CheckDB(string key, BAS_CODE_DTL ruleDtl)
            => ruleDtl.DATA_TYPE != BAS_CODE_DTL.DATA_TYPEs.DB.GetValue() ||
                Biz.Db.Queryable(ruleDtl.CHECK_TABLE, "t").Where($"{ruleDtl.CHECK_FIELD} = @key", new { key }).Any();
        /// <summary>
        /// 执行编码验证
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public RuleVerifier Verify(string code)
        {
            // Flags are reset so a reused verifier drops its previous result; isFinish stays false
            // until the finally block.
            IsMatch = true;
            IsException = false;
            isFinish = false;
            // The cached rule's details are shared by every verify of it, so their CodeValue is
            // filled and checked by one verify at a time.
            lock (Rule)
            try
            {
                // If the regex fails, the details are not filled and every later check is skipped.
                var match = Rule.GroupRegex.Match(code);
                IsMatch = match.Success;
                if (IsMatch)
                {
                    foreach (var item in Rule.Details)
                    {
                        // The group name is the detail's RULE_SEQ, so RULE_SEQ 3 reads group "3";
                        // the loop never breaks, so every detail is filled even after an earlier
                        // one fails.
                        item.CodeValue = match.Groups[item.RULE_SEQ.ToString()].Value;
                        if (IsMatch && item.DATA_TYPE == BAS_CODE_DTL.DATA_TYPEs.SN.GetValue())
                        {
                            IsMatch = IsMatch && (item.SERIAL_MIN <= item.CodeValue.ToInt32() && item.CodeValue.ToInt32() <= item.SERIAL_MAX);//检测连续性编码是否满足范围
                            // The step counts from SERIAL_MIN: with SERIAL_MIN 10 and
                            // SERIAL_INTERVAL 5, a value of 25 gives 15 % 5 = 0 and passes, while
                            // 27 gives 17 % 5 = 2 and fails.
                            IsMatch &= (item.CodeValue.ToInt32() - item.SERIAL_MIN) % item.SERIAL_INTERVAL == 0;//检测连续性编码的间隔是否满足条件
                            if (!item.SERIAL_IGNORE.IsNullOrEmpty())
                            {
                                // SERIAL_IGNORE is a comma-separated list of endings, so "4,13"
                                // rejects 0114 and 0213.
                                var AllIgnore = item.SERIAL_IGNORE.Split(",");//检测连续性编码中是否包含有不匹配的
                                foreach (var subIgnore in AllIgnore)
                                {
                                    IsMatch &= !item.CodeValue.EndsWith(subIgnore);
                                }
                            }
                        }
                    }
                    //执行数据库编码检测
                    if (IsMatch)
                    {
                        // Queries run only after every pattern and serial check has passed.
                        // CheckDB returns true for non-DB details; for a DB detail it asks whether
                        // CHECK_TABLE has a row whose CHECK_FIELD equals the captured value, which
                        // is sent as a parameter.
                        foreach (var item in Rule.Details.Where(q => q.DATA_TYPE == BAS_CODE_DTL.DATA_TYPEs.DB.GetValue()))
                        {
                            IsMatch &= CheckDB(item.CodeValue, item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the regex or from the query, becomes a non-match, and the
                // exception is kept in MatchException.
                IsMatch = false;
                IsException = true;
                MatchException = ex;
            }
            finally
            {
                // This is set in finally so the wait loop in DoVerify ends even when a verify
                // threw.
                isFinish = true;
            }
            return this;
        }
    }
    /// <summary>
    /// 编码规则验证工具
    /// </summary>
    public class CodeVerifier
    {
        public CodeVerifier(string code, Func<BAS_CODE_RULE, bool> predicate = null)
        {
            Code = code;
            Predicate = predicate;
        }
        /// <summary>
        /// 验证过程中出现的异常
        /// </summary>
        public Exception VerifyException { get; set; }
        /// <summary>
        /// 编码规则验证工具
        /// </summary>
        private List<RuleVerifier> _Verifiers = new List<RuleVerifier>();
        /// <summary>
        /// 编码规则验证工具
        /// </summary>
        public List<RuleVerifier> Verifiers
        {
            // Until DoVerify fills _Verifiers, each read builds new, unrun verifiers from the
            // cache, so isFinish is false before DoVerify runs. If no rule qualifies, the list is
            // empty, so isFinish is true and IsMatch is false.
            get => _Verifiers.IsNullOrEmpty() ? Cache.CodeRule.Rules.WhereIF(!Predicate.IsNullOrEmpty(), Predicate).Select(q => new RuleVerifier(q)).ToList() : _Verifiers;
        }
        /// <summary>
        /// 获取或设置验证中的编码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 强制指定待验证的规则
        /// </summary>
        public Func<BAS_CODE_RULE, bool> Predicate { get; set; }
        /// <summary>
        /// 强制指定待验证的规则
        /// </summary>
        public Expression<Func<BAS_CODE_RULE, bool>> Expression { get; set; }
        /// <summary>
        /// 所有验证是否已经完成
        /// </summary>
        public bool isFinish { get => !Verifiers.Any(q => !q.isFinish); }
        /// <summary>
        /// 是否匹配设定的编码规则
        /// </summary>
        public bool IsMatch { get => Verifiers.Any(q => q.IsMatch); }
        /// <summary>
        /// 验证过程耗时
        /// </summary>
        public double ElapsedTime { get; set; }
        /// <summary>
        /// 返回匹配的规则列表
        /// </summary>
        public List<RuleVerifier> Matches { get => Verifiers.Where(q => q.IsMatch).OrderBy(q => q.Rule.PRIORITY).ToList(); }
        /// <summary>
        /// 执行验证
        /// </summary>
        public void DoVerify()
        {
            var dt = DateTime.Now;
            ElapsedTime = 0;
            _Verifiers = Cache.CodeRule.Rules.WhereIF(!Predicate.IsNullOrEmpty(), Predicate).Select(q => new RuleVerifier(q)).ToList();
            foreach (var item in Verifiers)
            {
                // Verifies of the same rule started by different callers take turns on the lock in
                // Verify.
                Work.DoAsync(() => { item.Verify(Code); });
            }
            while (!isFinish) ;
            // The calling thread spins on isFinish until every verifier has set its flag, then
            // records the wall time in seconds.
            ElapsedTime = (DateTime.Now - dt).TotalSeconds;
        }
    }
}
