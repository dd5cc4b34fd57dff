/*
 * Base for scheduled jobs. It loads a job definition with its first trigger from the database,
 * decides whether a run is due and what time window to pass on, and writes run logs. GetJob must
 * run first: it fills Job, Trig and Args, which CheckHowToDo and SaveFluentSchedulerLog read.
 * StartTime is not set here, but both log methods use it as the run's start. SaveLog builds its
 * log from a Sundial execution context, while SaveFluentSchedulerLog uses the loaded trigger and
 * also updates the trigger's timing columns. Both write inside a transaction and report failure
 * through the returned ApiAction.
 */
using FluentScheduler;
using Newtonsoft.Json;
using Rhea.Common;
using Sundial;
using Tiger.IBusiness;
using Tiger.Model;
using System;
using System.Linq;

namespace Tiger.Business
{
    public class TigerJobBase
    {
        /// <summary>
        /// FluentScheduler计划调度模型
        /// </summary>
        public Schedule? Schedule;

        /// <summary>
        /// 作业开始的时间
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Job, Trig and Args start as empty instances and are replaced by GetJob.
        /// </summary>
        public TSK_JOB Job = new TSK_JOB();

        public TSK_TRIG Trig = new TSK_TRIG();

        public TrigArgs Args = new TrigArgs();

        /// <summary>
        /// 保存Sundial调度纪录日志
        /// </summary>
        public ApiAction SaveLog(JobExecutingContext? context, string remark)
        {
            ApiAction action = new ApiAction();
            // Passing true makes Type.GetType throw if the stored type name cannot be resolved;
            // only its short Name is matched against the job table.
            Type? JobType = Type.GetType(context.JobDetail.JobType, true);
            TSK_JOB? job = Biz.Db.Queryable<TSK_JOB>().Where(x => x.JobName == context.JobId && x.JobType == JobType.Name).First();
            // The log always records Status "Successed"; Operation carries the trigger's status
            // text.
            TSK_LOG logentity = new TSK_LOG()
            {
                JobId = job.ID,
                TriggerType = context.JobDetail.JobType,
                AssemblyName = context.JobDetail.AssemblyName,
                Args = context.Trigger.Args,
                Operation = context.Trigger.Status.ToString(),
                Status = "Successed",
                StartTime = StartTime,
                EndTime = context.Trigger.EndTime,
                ElapsedTime = context.Trigger.ElapsedTime,
                Remark = remark
            };
            //写入数据库
            DbResult<bool> result = Biz.Db.UseTran(() =>
            {
                Biz.Db.Insertable(logentity).ExecuteCommand();
            });
            // A failed transaction is not rethrown; its exception is passed to the action's
            // response, and the action is still returned.
            if (!result.IsSuccess)
            {
                action.GetResponse().CatchExceptionWithLog(result.ErrorException, "作业保存到数据库异常");
            }
            return action;
        }

        /// <summary>
        /// 保存 FluentScheduler调度器日志
        /// </summary>
        public ApiAction SaveFluentSchedulerLog(string status, string remark)
        {
            ApiAction action = new ApiAction();
            if (Trig != null)
            {
                // Elapsed time is rounded up to whole milliseconds, e.g. 1500.2 ms is stored as
                // 1501.
                Trig.ElapsedTime = (long)Math.Ceiling((DateTime.Now - StartTime).TotalMilliseconds);
                Trig.StartTime = StartTime;
                Trig.EndTime = DateTime.Now;
            }
            else
            {
                // Returns a failed action without touching the database.
                action.IsSuccessed = false;
                action.LocaleMsg = new Locale("工作任务不存在");
                Logger.Scheduler.Error("工作任务不存在\r\n");
                return action;
            }
            TSK_LOG logentity = new TSK_LOG()
            {
                JobId = Job.ID,
                AssemblyName = Job.AssemblyName,
                Args = Trig.Args,
                Status = status,
                StartTime = Trig.StartTime,
                EndTime = Trig.EndTime,
                ElapsedTime = Trig.ElapsedTime,
                Remark = remark
            };
            //写入数据库
            DbResult<bool> result = Biz.Db.UseTran(() =>
            {
                // Only the listed columns are updated. LastRunTime is written as Trig currently
                // holds it, because this method does not change it. The update and the log insert
                // share one transaction, so either both are kept or neither is.
                Biz.Db.Updateable<TSK_TRIG>(Trig, "System_Job").UpdateColumns(q => new { q.StartTime, q.LastRunTime, q.ElapsedTime, q.UpdatedTime, q.UPDATE_USER }).ExecuteCommand();
                Biz.Db.Insertable(logentity).ExecuteCommand();
            });
            if (!result.IsSuccess)
            {
                action.GetResponse().CatchExceptionWithLog(result.ErrorException, "作业日志保存到数据库异常");
            }
            // This info line is written even when the transaction failed.
            Logger.Scheduler.Info($"计划调度(名称:{Job.JobName})作业日志保存到数据库完成\r\n");
            return action;
        }

        public void GetJob(string jobType)
        {
            // Takes the first job with this JobType and loads its first-layer navigation data,
            // which supplies Triggers.
            Job = Biz.Db.Queryable<TSK_JOB>().Where(q => q.JobType == jobType).IncludesAllFirstLayer().First();
            // Only the first trigger is used; its Args JSON is parsed into the schedule settings,
            // and any further triggers are ignored.
            Args = JsonConvert.DeserializeObject<TrigArgs>(Job.Triggers![0].Args);
            Trig = Job.Triggers[0];
        }

        public TskJobInput CheckHowToDo()
        {
            // If Args.Type matches no case, the new TskJobInput is returned with neither result
            // nor input set here.
            TskJobInput? tskJobInput = new TskJobInput();
            // The unit of ToRunEvery depends on Args.Type: milliseconds, seconds, minutes, hours,
            // days, weeks or months, as the cases below show.
            DateTime lastRunTime = DateTime.Now;
            switch (Args.Type)
            {
                case TrigArgs.EveryType.EveryHour:
                    // Without a LastRunTime, the last run counts as one full period ago, so the
                    // strict "greater than" test normally passes at once. Interval > 0 forces the
                    // run regardless of elapsed time.
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddMilliseconds(-Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || (DateTime.Now - lastRunTime).TotalMilliseconds > Args.ToRunEvery;
                    // Worked example with ToRunEvery 60000, LastRunTime 10:00:00, now 10:01:30 and
                    // Interval 0: 90000 ms > 60000, so the run is due. Without ByInterval "Y" the
                    // window is 10:00:00 to 10:01:00; with it, both ends are 10:00:00. With
                    // Interval 2, the start is always LastRunTime minus 2 hours (08:00:00), in
                    // every case below; this needs LastRunTime set.
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddMilliseconds(Args.ToRunEvery).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
                // Same pattern as above, with elapsed time and the window end measured in seconds.
                case TrigArgs.EveryType.EveryminuteS:
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddSeconds(-Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || (DateTime.Now - lastRunTime).TotalSeconds > Args.ToRunEvery;
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddSeconds(Args.ToRunEvery).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
                // Same pattern, measured in minutes.
                case TrigArgs.EveryType.EveryMinute:
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddMinutes(-Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || (DateTime.Now - lastRunTime).TotalMinutes > Args.ToRunEvery;
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddMinutes(Args.ToRunEvery).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
                // Same pattern, measured in hours.
                case TrigArgs.EveryType.EveryDay:
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddHours(-Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || (DateTime.Now - lastRunTime).TotalHours > Args.ToRunEvery;
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddHours(Args.ToRunEvery).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
                // Same pattern, measured in days.
                case TrigArgs.EveryType.EveryWeek:
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddDays(-Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || (DateTime.Now - lastRunTime).TotalDays > Args.ToRunEvery;
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddDays(Args.ToRunEvery).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
                // Here ToRunEvery counts weeks and is multiplied by 7, e.g. 2 means 14 days.
                case TrigArgs.EveryType.EveryMonday:
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddDays(-7 * Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || (DateTime.Now - lastRunTime).TotalDays > Args.ToRunEvery * 7;
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddDays(Args.ToRunEvery * 7).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
                // Same pattern in days as the EveryWeek case, with no multiplier.
                case TrigArgs.EveryType.EverySaturday:
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddDays(-Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || (DateTime.Now - lastRunTime).TotalDays > Args.ToRunEvery;
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddDays(Args.ToRunEvery).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
                // Compares against calendar months via AddMonths rather than an elapsed total. A
                // last run on the 31st plus one month lands on the last day of a shorter month.
                case TrigArgs.EveryType.EveryMonth:
                    lastRunTime = Trig.LastRunTime ?? DateTime.Now.AddMonths(-Args.ToRunEvery);
                    //符合条件才可以执行
                    tskJobInput.result = (Args.Interval > 0) || DateTime.Now > lastRunTime.AddMonths(Args.ToRunEvery);
                    tskJobInput.input = new U9C_Base_Input() { startTime = Args.Interval > 0 ? Trig.LastRunTime!.Value.AddHours(-Args.Interval).ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = Args.ByInterval == "Y" ? lastRunTime.ToString("yyyy-MM-dd HH:mm:ss") : lastRunTime.AddMonths(Args.ToRunEvery).ToString("yyyy-MM-dd HH:mm:ss") };
                    break;
            }
            // The caller reads result to decide whether to run and uses input's startTime and
            // endTime, formatted "yyyy-MM-dd HH:mm:ss", as the window.
            return tskJobInput;
        }
    }
}
