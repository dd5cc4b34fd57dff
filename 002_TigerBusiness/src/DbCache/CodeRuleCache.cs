/*
 * Keeps an in-memory list of code rules, reloads it from the database when the newest detail
 * update time is later than the last one seen, checks codes against rules, and builds new codes
 * from a rule's ordered parts. Reading Rules or the indexer refreshes the list first, and Start
 * hands AutoUpdate to a WhileThread that refreshes it in the background. Generate and TryGenerate
 * load the rule straight from the database, fill the argument and date parts in RULE_SEQ order,
 * then draw serial numbers through FetchSerialNo, which locks one counter row per detail and key
 * inside a retried transaction. Generate saves the advanced counter and a history row, while
 * TryGenerate saves neither.
 */
namespace Tiger.Business.DbCache;

using System.Data;
using Rhea.Common;
using SqlSugar;
using Tiger.IBusiness;
using Tiger.Model;

public class CodeRuleCache : ICodeRuleCache
{
    /// <summary>
    /// Set once per instance to a fresh GUID in "N" form, which is 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Tag { get; set; } = "CodeRuleCache";

    public string Name { get; set; } = "CodeRuleCache";

    private WhileThread? AutoUpdateThread;

    public bool IsRunning { get; set; }

    /// <summary>
    /// Starts at DateTime.MinValue, so the first Update reloads the list whenever the database
    /// holds any later detail timestamp. AutoUpdate resets it to MinValue after a failure, which
    /// forces a full reload on the next call.
    /// </summary>
    private DateTime LastUpdateTime = DateTime.MinValue;

    /// <summary>
    /// Update replaces the whole list rather than changing it in place, so a caller still holding
    /// an earlier reference keeps reading the old list.
    /// </summary>
    private List<BAS_CODE_RULE> _Rules = new();

    public List<BAS_CODE_RULE> Rules
    {
        get
        {
            // Each read costs at least one database query for the newest detail timestamp, even
            // when nothing has changed.
            Update();
            return _Rules;
        }
        // Assigning the list does not touch LastUpdateTime, so the next Update replaces it only if
        // the database holds a newer detail timestamp.
        set => _Rules = value;
    }

    /// <summary>
    /// Looks up a rule by exact RULE_CODE after refreshing. It returns null when no rule matches,
    /// and the first one in list order when several share the code.
    /// </summary>
    public BAS_CODE_RULE? this[string ruleCode]
    {
        get
        {
            Update();
            return _Rules.FirstOrDefault(q => q.RULE_CODE == ruleCode);
        }
    }

    /// <summary>
    /// A failure here is logged as fatal and not rethrown, so callers get no sign that background
    /// refreshing never started.
    /// </summary>
    public void Start()
    {
        try
        {
            AutoUpdateThread = new WhileThread(AutoUpdate);
            AutoUpdateThread.Start();
            Logger.Default!.Info("Start CodeRule Cache Auto Update Thread");
        }
        catch (Exception exp)
        {
            Logger.Default!.Fatal(exp, "Start CodeRule Cache Auto Update Thread Exception");
        }
    }

    /// <summary>
    /// Stop logs through Logger.Console while Start logs through Logger.Default. Any exception is
    /// logged and swallowed.
    /// </summary>
    public void Stop()
    {
        try
        {
            AutoUpdateThread?.Stop();
            Logger.Console!.Info("Stop CodeRule Cache Auto Update Thread");
        }
        catch (Exception exp)
        {
            Logger.Console!.Fatal(exp, "Stop CodeRule Cache Auto Update Thread Exception");
        }
    }

    /// <summary>
    /// Change detection rests only on the largest UPDATE_TIME in BAS_CODE_DTL. An edit that changes
    /// only BAS_CODE_RULE, or that leaves that timestamp unchanged, does not trigger a reload.
    /// </summary>
    public void Update()
    {
        var lastUpdateTimeInDb = Biz.Db.Queryable<BAS_CODE_DTL>().Max(q => q.UPDATE_TIME);

        if (LastUpdateTime < lastUpdateTimeInDb)
        {
            // Loads every rule together with its first layer of navigation properties, such as
            // Details, replacing the previous list.
            _Rules = Biz.Db.Queryable<BAS_CODE_RULE>()
                .IncludesAllFirstLayer()
                .ToList();
            LastUpdateTime = lastUpdateTimeInDb;
            // Reading Rules here calls Update again. That second call finds the stored time equal
            // to the database value, so it skips the reload and costs only one extra timestamp
            // query.
            Logger.Console!.Info($"Get CodeRule successful, total {Rules.Count}, last update time is {LastUpdateTime:yyyy-MM-dd HH:mm:ss}");
        }
    }

    /// <summary>
    /// Runs one refresh and then blocks for 1,800,000 ms, which is 30 minutes, before returning.
    /// Errors are not rethrown, so one failed refresh does not end the thread's work.
    /// </summary>
    private void AutoUpdate()
    {
        try
        {
            Update();
        }
        catch (Exception ex)
        {
            Logger.Console!.Fatal(ex, "CodeRule Cache Auto Update Exception");
            LastUpdateTime = DateTime.MinValue;
        }

        Thread.Sleep(1800000);
    }

    /// <summary>
    /// Checks a code against one given rule. Flag is Success only when RuleVerifier reports a
    /// match, and Data carries the verifier itself so callers can inspect its details. An exception
    /// becomes a logged failure carrying the localized VerifyException message.
    /// </summary>
    public Result Verify(string code, BAS_CODE_RULE rule)
    {
        var ret = new Result(Result.Flags.Success);

        try
        {
            var i = new RuleVerifier(rule);
            i.Verify(code);
            ret.Flag = i.IsMatch ? Result.Flags.Success : Result.Flags.Failed;
            ret.Data = i;
        }
        catch (Exception exp)
        {
            ret.CatchExceptionWithLog(exp, Biz.L("BAS.CodeRule.VerifyException", code));
        }

        return ret;
    }

    /// <summary>
    /// Checks a code against the rules chosen by CodeVerifier, optionally narrowed by predicate.
    /// Flag shows whether any rule matched, and Data holds the verifier's Matches collection.
    /// </summary>
    public Result Verify(string code, Func<BAS_CODE_RULE, bool>? predicate = null)
    {
        var ret = new Result(Result.Flags.Success);

        try
        {
            var i = new CodeVerifier(code, predicate);
            i.DoVerify();
            ret.Flag = i.IsMatch ? Result.Flags.Success : Result.Flags.Failed;
            ret.Data = i.Matches;
        }
        catch (Exception exp)
        {
            ret.CatchExceptionWithLog(exp, Biz.L("BAS.CodeRule.VerifyException", code));
        }

        return ret;
    }

    /// <summary>
    /// Returns the next serial value for one serial detail and key, inside a transaction with a
    /// waiting lock on the counter row, so concurrent callers receive distinct values. With isTry
    /// set it computes the same value but writes nothing. Any failure rolls back, waits 500 ms and
    /// tries again; the tenth failure is rethrown.
    /// </summary>
    int FetchSerialNo(string key, BAS_CODE_DTL rule, string hisID, bool isTry = false)
    {
        var db = Biz.Db;

        var retry = 0;

        int ret;

        while (true)
        {
            try
            {
                // Cleared on every attempt so that a retry never carries over a value computed
                // before a rollback.
                ret = 0;

                db.BeginTran();

                // TranLock(DbLockType.Wait) makes a second caller wait for this transaction to
                // finish instead of reading the same counter value. Counters are kept separately
                // for each pair of detail ID and key.
                var sn = db.Queryable<BAS_CODE_GEN>()
                           .TranLock(DbLockType.Wait)
                           .Where(q => q.RULE_DTL_ID == rule.ID && q.SERIAL_KEY == key)
                           .First();

                // On first use the counter starts at SERIAL_MIN and that value is returned as is,
                // without the interval step, the ignore checks or the reset checks.
                if (sn.IsNullOrEmpty())
                {
                    sn = new()
                    {
                        RULE_ID = rule.RULE_ID,
                        RULE_DTL_ID = rule.ID,
                        SERIAL_KEY = key,
                        SERIAL_DATE = DateTime.Now,
                        SERIAL_VALUE = rule.SERIAL_MIN,
                        LAST_GEN_DATE = DateTime.Now,
                        LAST_HIS_ID = hisID
                    };
                    if (!isTry)
                    {
                        db.Insertable(sn).ExecuteCommand();
                    }

                    ret = sn.SERIAL_VALUE;
                }
                else
                {
                    ret = sn.SERIAL_VALUE;

                    // SERIAL_IGNORE is a comma-separated list of endings to skip, with empty
                    // entries dropped. A null or empty value gives no endings, so the loop below
                    // adds the interval exactly once.
                    var ignoreTag = (rule.SERIAL_IGNORE ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                    var flag = false;
                    // Steps by SERIAL_INTERVAL until the decimal text ends in none of the listed
                    // endings. For example, with endings "4,13", interval 1 and a stored value of
                    // 12, the value goes 13 (skipped), 14 (skipped), 15 (kept).
                    do
                    {
                        flag = false;
                        ret += rule.SERIAL_INTERVAL;

                        foreach (var tag in ignoreTag)
                        {
                            flag |= ret.ToString().EndsWith(tag);
                        }
                    }
                    while (flag && !ignoreTag.IsNullOrEmpty());

                    // Resets are applied after the increment and set the value to SERIAL_MIN
                    // without checking the ignore endings again. Each reset also moves SERIAL_DATE
                    // to now, and the time-based modes compare against that date.
                    var sn_reset = rule.SERIAL_RESET.GetEnum<BAS_CODE_DTL.SERIAL_RESETs>();
                    switch (sn_reset)
                    {
                        case BAS_CODE_DTL.SERIAL_RESETs.ByMax:
                            // ByMax wraps around. With SERIAL_MIN 1, SERIAL_MAX 999 and a stored
                            // 999, the step gives 1000, which is reset to 1.
                            if (ret > rule.SERIAL_MAX)
                            {
                                ret = rule.SERIAL_MIN;
                                sn.SERIAL_DATE = DateTime.Now;
                            }
                            break;
                        case BAS_CODE_DTL.SERIAL_RESETs.ByYear:
                            // Resets at the first value drawn in a new calendar year, measured
                            // against the stored SERIAL_DATE.
                            if (sn.SERIAL_DATE.Year != DateTime.Now.Year)
                            {
                                ret = rule.SERIAL_MIN;
                                sn.SERIAL_DATE = DateTime.Now;
                            }
                            break;
                        case BAS_CODE_DTL.SERIAL_RESETs.ByMonth:
                            // Both the year and the month are compared, so the same month in a
                            // different year also resets.
                            if (sn.SERIAL_DATE.Year != DateTime.Now.Year || sn.SERIAL_DATE.Month != DateTime.Now.Month)
                            {
                                ret = rule.SERIAL_MIN;
                                sn.SERIAL_DATE = DateTime.Now;
                            }
                            break;
                        case BAS_CODE_DTL.SERIAL_RESETs.ByWeek:
                            // Resets when today's weekday value is below the stored date's (a new
                            // week, from Sunday, has begun), or when seven or more calendar days
                            // have passed since the stored date.
                            if ((sn.SERIAL_DATE.Date.DayOfWeek.GetValue()
                                        > DateTime.Now.Date.DayOfWeek.GetValue())
                                || (DateTime.Now.Date - sn.SERIAL_DATE.Date).TotalDays >= 7)
                            {
                                ret = rule.SERIAL_MIN;
                                sn.SERIAL_DATE = DateTime.Now;
                            }
                            break;
                        case BAS_CODE_DTL.SERIAL_RESETs.ByDay:
                            // Only calendar dates are compared, so the time of day plays no part.
                            if (sn.SERIAL_DATE.Date != DateTime.Now.Date)
                            {
                                ret = rule.SERIAL_MIN;
                                sn.SERIAL_DATE = DateTime.Now;
                            }
                            break;
                        case BAS_CODE_DTL.SERIAL_RESETs.ByNone:
                            break;
                    }

                    // Modes other than ByMax can run past SERIAL_MAX. Reaching the limit then
                    // throws, and that exception goes through the same retry loop, which gives ten
                    // attempts about 4.5 seconds in total before the error reaches the caller.
                    if (ret <= rule.SERIAL_MAX)
                    {
                        sn.SERIAL_VALUE = ret;
                        sn.LAST_GEN_DATE = DateTime.Now;
                        sn.LAST_HIS_ID = hisID;
                    }
                    else
                    {
                        throw new Exception($"The serial number has reached its max value[{rule.SERIAL_MAX}], waiting for reset");
                    }

                    if (!isTry)
                    {
                        // Only the four counter columns are written back. The row keeps its
                        // RULE_ID, RULE_DTL_ID and SERIAL_KEY.
                        db.Updateable(sn, "system")
                          .UpdateColumns(q => new
                          {
                              q.SERIAL_VALUE,
                              q.SERIAL_DATE,
                              q.LAST_GEN_DATE,
                              q.LAST_HIS_ID,
                          })
                          .ExecuteCommand();
                    }
                }

                // The commit still runs when isTry is set, which releases the lock even though
                // nothing was written.
                db.CommitTran();

                return ret;
            }
            catch (Exception)
            {
                // A failed insert or update is undone here, so the counter row never keeps a
                // half-written value.
                db.RollbackTran();

                if (++retry >= 10)
                {
                    throw;
                }

                Thread.Sleep(500);
                continue;
            }
        }
    }

    /// <summary>
    /// 根据规则代码和参数序列，生成符合规则的编码
    /// </summary>
    /// <param name="ruleCode">规则代码</param>
    /// <param name="args">同一个编码规则重复使用参数，必须 先后顺序一致，类型一致</param>
    /// <returns>Flag: 结果标志, Message: 错误消息, Data: 生成的编码</returns>
    public Result Generate(string ruleCode, params object[] args)
    {
        // The English meaning of the doc comment above: builds a code matching the rule from a
        // rule code and an argument sequence; when one rule is reused, its arguments must keep the
        // same order and types; Data returns the generated code.
        var ret = new Result(Result.Flags.Success);

        try
        {
            // Reads the rule straight from the database instead of from the cached Rules, so each
            // call works on newly loaded detail objects whose CodeValue is built up below.
            var rule = Biz.Db.Queryable<BAS_CODE_RULE>().Where(q => q.RULE_CODE == ruleCode)
                .IncludesAllFirstLayer()
                .First();

            if (rule.IsNullOrEmpty())
            {
                ret.Flag = Result.Flags.Failed;
                ret.LocaleMsg = new("BAS.CodeRule.GenerateFailed.NotFound", ruleCode, string.Join(", ", args));
                return ret;
            }

            var p_arg_index = 0;
            var dtl_his = new BAS_CODE_HIS();
            // First pass, in RULE_SEQ order. Argument-type parts take the next value from args,
            // and time and date parts take the current clock. Serial-number parts, like any type
            // not handled here, are skipped and filled in later.
            foreach (var dtl in rule.Details.OrderBy(q => q.RULE_SEQ))
            {
                switch (dtl.DATA_TYPE.GetEnum<BAS_CODE_DTL.DATA_TYPEs>())
                {
                    case BAS_CODE_DTL.DATA_TYPEs.String:
                    case BAS_CODE_DTL.DATA_TYPEs.Enum:
                    case BAS_CODE_DTL.DATA_TYPEs.Number:
                    case BAS_CODE_DTL.DATA_TYPEs.ColumnTables:
                    case BAS_CODE_DTL.DATA_TYPEs.EditComboBox:
                        {
                            // Every argument-type part needs its own argument, in sequence order.
                            // Surplus arguments are ignored without any check.
                            if (p_arg_index >= args.Length)
                            {
                                ret.Flag = Result.Flags.Failed;
                                ret.LocaleMsg = new("BAS.CodeRule.GenerateFailed.NotEnoughArgs", ruleCode, string.Join(", ", args), dtl.RULE_SEQ);
                                return ret;
                            }

                            // A null argument throws here, and the outer handler turns it into a
                            // GenerateException failure.
                            var p_arg = args[p_arg_index++].ToString();

                            // Both checks must pass: the part's regex format, and
                            // RuleVerifier.CheckDB, which applies any further check tied to this
                            // detail. Otherwise the call fails and names the rejected value and
                            // its RULE_SEQ.
                            if (dtl.Regex.IsMatch(p_arg) // 内嵌数据的匹配格式
                                && RuleVerifier.CheckDB(p_arg, dtl)) // 如果有特殊参数，还需要受参数影响
                            {
                                // The value is appended REPEAT_TIMES times. For example, "A" with
                                // REPEAT_TIMES 2 gives "AA", and a count of 0 adds nothing.
                                for (var i = 0; i < dtl.REPEAT_TIMES; i++)
                                {
                                    dtl.CodeValue += p_arg;
                                }
                            }
                            else
                            {
                                ret.Flag = Result.Flags.Failed;
                                ret.LocaleMsg = new("BAS.CodeRule.GenerateFailed.NotPassValidation", ruleCode, string.Join(", ", args), p_arg, dtl.RULE_SEQ);
                                return ret;
                            }
                        }
                        break;
                    case BAS_CODE_DTL.DATA_TYPEs.Time:
                    case BAS_CODE_DTL.DATA_TYPEs.Date:
                        {
                            var sys_value = "";
                            // A DATA_CASE not listed below leaves sys_value empty, so the part
                            // contributes nothing.
                            switch (dtl.DATA_CASE)
                            {
                                case "yyyy":
                                case "yy":
                                case "dd":
                                case "ss":
                                case "fff":
                                    sys_value = DateTime.Now.ToString(dtl.DATA_CASE);
                                    break;
                                case "q":
                                    // Quarter of the year. For August, 8 / 3 is about 2.67, which
                                    // rounds up to "3".
                                    sys_value = Math.Ceiling(DateTime.Now.Month * 1.0 / 3).ToString();
                                    break;
                                case "hh":
                                case "mm":
                                    // These are uppercased before formatting, so "hh" gives the
                                    // 24-hour hour as "HH" and "mm" gives the two-digit month as
                                    // "MM". Minutes come from "mi".
                                    sys_value = DateTime.Now.ToString(dtl.DATA_CASE.ToUpper());
                                    break;
                                case "m":
                                    var m = DateTime.Now.Month;
                                    // One character per month. Months 1 to 9 give their digit, and
                                    // October, November and December give "A", "B" and "C".
                                    sys_value =
                                        m == 10
                                        ? "A"
                                        : m == 11
                                            ? "B"
                                            : m == 12 ? "C" : DateTime.Now.Month.ToString();
                                    break;
                                // Week number counted from the week that holds 1 January, taking
                                // that day's weekday number (Sunday as 0) as an offset. For
                                // example, if 1 January falls on a Wednesday (3) and today is day
                                // 10 of the year, then ceil(13 / 7) gives 2, written "02".
                                case "ww":
                                    var doy = DateTime.Now.DayOfYear;
                                    var dt = DateTime.Now;
                                    dt = new(dt.Year, 1, 1);
                                    int days = dt.DayOfWeek.ToInt32();
                                    sys_value = Math.Ceiling((doy + days) * 1.0 / 7).ToString("00");
                                    break;
                                case "dy":
                                    // The weekday as a single digit.
                                    sys_value = DateTime.Now.DayOfWeek.ToInt32().ToString();
                                    break;
                                case "mi":
                                    sys_value = DateTime.Now.ToString("mm");
                                    break;
                            }

                            for (var i = 0; i < dtl.REPEAT_TIMES; i++)
                            {
                                dtl.CodeValue += sys_value;
                            }
                        }
                        break;
                }
            }

            // Serial parts are handled after all other parts so that their key can use the
            // ColumnTables values already filled in.
            var sn_dtls = rule.Details
                .Where(q => q.DATA_TYPE == BAS_CODE_DTL.DATA_TYPEs.SerialNumber.GetValue())
                .OrderBy(q => q.RULE_SEQ);

            // The key joins the ColumnTables part values with "|". For example, parts "A1" and
            // "L2" give "A1|L2", so each distinct combination keeps its own counter.
            var sn_key = string.Join("|",
                rule.Details
                    .Where(q => q.DATA_TYPE == BAS_CODE_DTL.DATA_TYPEs.ColumnTables.GetValue())
                    .Select(q => q.CodeValue)
            );

            foreach (var dtl in sn_dtls)
            {
                // Each serial part runs and commits its own transaction. Counters already advanced
                // stay advanced if a later step in this method fails.
                var sn = FetchSerialNo(sn_key, dtl, dtl_his.ID);
                // Zero-padded on the left to CHECK_LENGTH. For example, 7 with length 4 gives
                // "0007". A longer number is kept whole and not cut.
                var sn_str = sn.ToString().PadLeft(dtl.CHECK_LENGTH, '0');

                for (var i = 0; i < dtl.REPEAT_TIMES; i++)
                {
                    dtl.CodeValue += sn_str;
                }
            }

            dtl_his.RULE_ID = rule.ID;
            // The final code joins every part's CodeValue in RULE_SEQ order, including parts that
            // were left empty.
            dtl_his.GEN_CODE = string.Join("", rule.Details.OrderBy(q => q.RULE_SEQ).Select(q => q.CodeValue));
            dtl_his.GEN_DATE = DateTime.Now;
            try
            {
                // The history row is inserted only after the serial counters have been committed,
                // so a failed insert leaves those numbers used.
                Biz.Db.Insertable(dtl_his).ExecuteCommand();
            }
            catch (Exception exp)
            {
                // Carries the generated code as the exception message so that the handler below
                // can report which code failed to save.
                throw new DataException(dtl_his.GEN_CODE, exp);
            }

            ret.Data = dtl_his.GEN_CODE;
        }
        catch (DataException dexp)
        {
            ret.CatchExceptionWithLog(dexp.InnerException!, Biz.L("BAS.CodeRule.GenerateSnHisException", ruleCode, dexp.Message));
        }
        catch (Exception exp)
        {
            ret.CatchExceptionWithLog(exp, Biz.L("BAS.CodeRule.GenerateException", ruleCode, string.Join(", ", args)));
        }

        return ret;
    }

    /// <summary>
    /// 试试能否根据规则代码和参数序列，生成符合规则的编码
    /// 将会返回可能的编码，不做任何保存操作
    /// </summary>
    /// <param name="ruleCode">规则代码</param>
    /// <param name="args">同一个编码规则重复使用参数，必须 先后顺序一致，类型一致</param>
    /// <returns>Flag: 结果标志, Message: 错误消息, Data: 生成的编码</returns>
    public Result TryGenerate(string ruleCode, params object[] args)
    {
        // The English meaning of the doc comment above: tries whether a code can be built from the
        // rule code and arguments, returning the likely code without saving anything; argument
        // order and types must stay the same when one rule is reused.
        var ret = new Result(Result.Flags.Success);

        try
        {
            var rule = Biz.Db.Queryable<BAS_CODE_RULE>().Where(q => q.RULE_CODE == ruleCode)
                .IncludesAllFirstLayer()
                .First();

            if (rule.IsNullOrEmpty())
            {
                ret.Flag = Result.Flags.Failed;
                ret.LocaleMsg = new("BAS.CodeRule.GenerateFailed.NotFound", ruleCode, string.Join(", ", args));
                return ret;
            }

            var p_arg_index = 0;
            var dtl_his = new BAS_CODE_HIS();
            // The same part-filling pass as in Generate. Any change to part handling has to be
            // made in both methods to keep the preview in step with the real result.
            foreach (var dtl in rule.Details.OrderBy(q => q.RULE_SEQ))
            {
                switch (dtl.DATA_TYPE.GetEnum<BAS_CODE_DTL.DATA_TYPEs>())
                {
                    case BAS_CODE_DTL.DATA_TYPEs.String:
                    case BAS_CODE_DTL.DATA_TYPEs.Enum:
                    case BAS_CODE_DTL.DATA_TYPEs.Number:
                    case BAS_CODE_DTL.DATA_TYPEs.ColumnTables:
                    case BAS_CODE_DTL.DATA_TYPEs.EditComboBox:
                        {
                            if (p_arg_index >= args.Length)
                            {
                                ret.Flag = Result.Flags.Failed;
                                ret.LocaleMsg = new("BAS.CodeRule.GenerateFailed.NotEnoughArgs", ruleCode, string.Join(", ", args), dtl.RULE_SEQ);
                                return ret;
                            }

                            var p_arg = args[p_arg_index++].ToString();

                            if (dtl.Regex.IsMatch(p_arg) // 内嵌数据的匹配格式
                                && RuleVerifier.CheckDB(p_arg, dtl)) // 如果有特殊参数，还需要受参数影响
                            {
                                for (var i = 0; i < dtl.REPEAT_TIMES; i++)
                                {
                                    dtl.CodeValue += p_arg;
                                }
                            }
                            else
                            {
                                ret.Flag = Result.Flags.Failed;
                                ret.LocaleMsg = new("BAS.CodeRule.GenerateFailed.NotPassValidation", ruleCode, string.Join(", ", args), p_arg, dtl.RULE_SEQ);
                                return ret;
                            }
                        }
                        break;
                    case BAS_CODE_DTL.DATA_TYPEs.Time:
                    case BAS_CODE_DTL.DATA_TYPEs.Date:
                        {
                            var sys_value = "";
                            switch (dtl.DATA_CASE)
                            {
                                case "yyyy":
                                case "yy":
                                case "dd":
                                case "ss":
                                case "fff":
                                    sys_value = DateTime.Now.ToString(dtl.DATA_CASE);
                                    break;
                                case "q":
                                    sys_value = Math.Ceiling(DateTime.Now.Month * 1.0 / 3).ToString();
                                    break;
                                case "hh":
                                case "mm":
                                    sys_value = DateTime.Now.ToString(dtl.DATA_CASE.ToUpper());
                                    break;
                                case "m":
                                    var m = DateTime.Now.Month;
                                    sys_value =
                                        m == 10
                                        ? "A"
                                        : m == 11
                                            ? "B"
                                            : m == 12 ? "C" : DateTime.Now.Month.ToString();
                                    break;
                                case "ww":
                                    var doy = DateTime.Now.DayOfYear;
                                    var dt = DateTime.Now;
                                    dt = new(dt.Year, 1, 1);
                                    int days = dt.DayOfWeek.ToInt32();
                                    sys_value = Math.Ceiling((doy + days) * 1.0 / 7).ToString("00");
                                    break;
                                case "dy":
                                    sys_value = DateTime.Now.DayOfWeek.ToInt32().ToString();
                                    break;
                                case "mi":
                                    sys_value = DateTime.Now.ToString("mm");
                                    break;
                            }

                            for (var i = 0; i < dtl.REPEAT_TIMES; i++)
                            {
                                dtl.CodeValue += sys_value;
                            }
                        }
                        break;
                }
            }

            var sn_dtls = rule.Details
                .Where(q => q.DATA_TYPE == BAS_CODE_DTL.DATA_TYPEs.SerialNumber.GetValue())
                .OrderBy(q => q.RULE_SEQ);

            var sn_key = string.Join("|",
                rule.Details
                    .Where(q => q.DATA_TYPE == BAS_CODE_DTL.DATA_TYPEs.ColumnTables.GetValue())
                    .Select(q => q.CodeValue)
            );

            foreach (var dtl in sn_dtls)
            {
                // isTry makes FetchSerialNo compute the next value under the same lock without
                // saving it. Nothing is reserved, so a later Generate may produce a different code
                // if the counter or the time parts have changed by then.
                var sn = FetchSerialNo(sn_key, dtl, dtl_his.ID, true);
                var sn_str = sn.ToString().PadLeft(dtl.CHECK_LENGTH, '0');

                for (var i = 0; i < dtl.REPEAT_TIMES; i++)
                {
                    dtl.CodeValue += sn_str;
                }
            }

            // The history object is filled in but never inserted. It serves only to assemble the
            // code that is returned.
            dtl_his.RULE_ID = rule.ID;
            dtl_his.GEN_CODE = string.Join("", rule.Details.OrderBy(q => q.RULE_SEQ).Select(q => q.CodeValue));
            dtl_his.GEN_DATE = DateTime.Now;

            ret.Data = dtl_his.GEN_CODE;
        }
        catch (Exception exp)
        {
            // All failures here, including a serial number past its maximum after ten attempts,
            // come back as a GenerateException failure.
            ret.CatchExceptionWithLog(exp, Biz.L("BAS.CodeRule.GenerateException", ruleCode, string.Join(", ", args)));
        }

        return ret;
    }
}
