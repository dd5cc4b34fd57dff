/*
 * Schedules background jobs through two engines and mirrors them in the database as TSK_JOB rows
 * with TSK_TRIG trigger rows, written through Biz.Db. On the Sundial side, a job is first
 * registered in the injected ISchedulerFactory. Its detail and first trigger are then read back
 * and turned into entities by a JSON round-trip, and the rows are inserted; a failed save removes
 * the job from memory again. Triggers are found by the fixed ID "<jobname>_trigger1", and their
 * Args hold minutes in the database but milliseconds in memory. On the FluentScheduler side, the
 * static JobManager is driven by TrigArgs stored as JSON in the trigger Args, which
 * GenerateSchedule turns into a schedule both when a job is added and when JobInitialize rebuilds
 * every job from the table. The factory must be set before any Sundial method runs.
 */
using FluentScheduler;

using Newtonsoft.Json;

using Rhea.Common;

using Sundial;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    public class InterfaceServiceNew : IInterfaceService, IDependency
    {
        /// <summary>
        /// Set through SetSchedulerFactory or the property. Every Sundial method dereferences it,
        /// so it must be assigned before AddJob, GetJob or AddJobFromDB is called.
        /// </summary>
        public ISchedulerFactory _schedulerFactory { get; set; }
        public void SetSchedulerFactory(ISchedulerFactory schedulerFactory)
        {
            _schedulerFactory = schedulerFactory;
        }


        /// <summary>
        /// Registers a periodic Sundial job and stores it. jobParam.Period is in minutes: Period 5
        /// gives a 5 × 60 × 1000 = 300000 ms trigger, while 5 is the value saved in Args. rst.Data
        /// carries the entity even when saving failed.
        /// </summary>
        public ApiAction AddJob<TJob>(TJob newEntity, TskJobParam jobParam) where TJob : class, Sundial.IJob
        {
            var rst = new ApiAction();
            //通过TriggerBuilder对象设置作业的执行间隔时间（单位分钟）
            TriggerBuilder trigger1 = Triggers.Period(jobParam.Period * 60 * 1000).LoadFrom(new { TriggerId = jobParam.JobName + "_trigger1" });
            // The job goes into memory before any row exists, because ReturnDetail and GetTrigger
            // read from the in-memory scheduler. The save-failure branch below undoes this.
            _schedulerFactory.AddJob<TJob>(jobParam.JobName, trigger1);
            // Uses the same "_trigger1" ID that was loaded into the builder above, which is how
            // UpdateJob finds this trigger later.
            Trigger trigger = GetJob(jobParam.JobName).GetTrigger(jobParam.JobName + "_trigger1");

            TSK_JOB entity = ReturnDetail(jobParam.JobName);
            entity.Remark = jobParam.Remark;//备注
            entity.JobType = typeof(TJob).Name;//作业type
            entity.JobName = jobParam.JobName;//作业name
            // Serializing the Sundial trigger and deserializing it as TSK_TRIG copies the
            // properties whose names match.
            entity.TriggersWithGhost = new List<TSK_TRIG>()
            {
                JsonConvert.DeserializeObject<TSK_TRIG>(JsonConvert.SerializeObject(trigger))
            };

            // Replaces the millisecond value from the trigger with minutes, the unit that
            // UpdateJob and AddJobFromDB expect in the database.
            entity.Triggers[0].Args = jobParam.Period.ToString();
            rst = SaveJob(entity);
            // Keeps memory and database in step, so a duplicate or failed insert leaves no
            // scheduled job behind.
            if (!rst.IsSuccessed) RemoveJob(jobParam.JobName);
            rst.Data = entity;
            return rst;
        }

        /// <summary>
        /// Takes caller-built triggers. At least one builder is required, since element 0 is given
        /// the fixed "_trigger1" ID; any further builders keep their own IDs and get no row of
        /// their own.
        /// </summary>
        public ApiAction AddJob<TJob>(string jobname, params TriggerBuilder[] triggerBuilders) where TJob : class, Sundial.IJob
        {
            var rst = new ApiAction();

            triggerBuilders[0].LoadFrom(new { TriggerId = jobname + "_trigger1" });

            _schedulerFactory.AddJob<TJob>(jobname, triggerBuilders);

            Trigger trigger = GetJob(jobname).GetTrigger(jobname + "_trigger1");

            TSK_JOB entity = ReturnDetail(jobname);
            entity.JobType = typeof(TJob).Name;
            entity.JobName = jobname;
            entity.TriggersWithGhost = new List<TSK_TRIG>()
            {
                JsonConvert.DeserializeObject<TSK_TRIG>(JsonConvert.SerializeObject(trigger))
            };
            // Converts the in-memory milliseconds back to minutes with integer division. "300000"
            // gives 5, and "90000" gives 1, so any part of a minute is dropped.
            entity.Triggers[0].Args = (Convert.ToInt64(trigger.Args) / 60000).ToString();

            rst = SaveJob(entity);
            if (!rst.IsSuccessed) RemoveJob(jobname);
            rst.Data = entity;
            return rst;
        }

        /// <summary>
        /// Changes a job's period, given in minutes by job.uPeriod. Nothing is written when the job
        /// is not registered or its trigger is running.
        /// </summary>
        public ApiAction UpdateJob(TSK_JOB job)
        {
            var rst = new ApiAction();

            IScheduler scheduler = GetJob(job.JobName);
            if (scheduler == null)
            {
                rst.IsSuccessed = false;
                rst.Message = $"作业[{job.JobName}]不存在";
                return rst;
            }
            Trigger trigger = scheduler.GetTrigger(job.JobName + "_trigger1");
            //1.先修改数据库中的trigger的Args
            //2.后修改sundial内存中的trigger的Args
            //2.1需要先检查作业是否处于运行中，如果处于运行中则返回更新失败
            if (trigger.Status == TriggerStatus.Running)
            {
                rst.IsSuccessed = false;
                rst.Message = $"作业[{job.JobName}]正在运行不能编辑";
                return rst;
            }

            //修改数据库中的trigger的Args
            TSK_TRIG triggerEntity = Biz.Db.Queryable<TSK_TRIG>().Where(x => x.JobId == job.ID).First();
            // If no trigger row is found, only the job row is updated, but the in-memory trigger
            // below is still changed when the transaction succeeds.
            if (triggerEntity != null)
            {
                // Copies the status from the in-memory trigger, so the row shows the state at edit
                // time.
                triggerEntity.Status = (int)trigger.Status;
                triggerEntity.Args = job.uPeriod.ToString();
            }

            //开启事务保存作业和触发器
            var dbResult = Biz.Db.UseTran(() =>
            {
                if (job != null)
                {
                    Biz.Db.Updateable(job, "system").ExecuteCommand();
                }
                if (triggerEntity != null)
                {
                    Biz.Db.Updateable(triggerEntity, "system").ExecuteCommand();
                }
            });
            // A failed transaction is recorded in rst, and the in-memory trigger stays as it is.
            if (!dbResult.IsSuccess)
            {
                //保存到数据库异常
                rst.GetResponse()
                    .CatchExceptionWithLog(
                    dbResult.ErrorException,
                    "作业保存到数据库异常");
                return rst;
            }

            //修改Sundial内存中的trigger的Args
            scheduler.UpdateTrigger(job.JobName + "_trigger1", triggerBuilder =>
            {
                // Memory needs milliseconds: uPeriod 10 becomes 10 × 60 × 1000 = 600000.
                triggerBuilder.SetArgs(job.uPeriod * 60 * 1000);
            });
            return rst;
        }

        /// <summary>
        /// 返回作业和触发器详细信息
        /// </summary>
        /// <returns></returns>
        private TSK_JOB ReturnDetail(string jobname)
        {
            // Requires the job to be registered. TryGetJob leaves the scheduler null for an
            // unknown name, and GetJobDetail would then throw.
            JobDetail jobDetail = GetJob(jobname).GetJobDetail();
            // The JSON round-trip fills TSK_JOB from the JobDetail properties whose names match.
            // The ID is set later, in SaveJob.
            TSK_JOB entity = JsonConvert.DeserializeObject<TSK_JOB>(JsonConvert.SerializeObject(jobDetail));
            return entity;
        }

        public void StartAllJob()
        {
            _schedulerFactory.StartAll();
        }

        public void StartJob(string jobname)
        {
            IScheduler scheduler;
            // The success flag is discarded, so an unknown name does nothing and reports nothing.
            var result = _schedulerFactory.TryRunJob(jobname, out scheduler);
        }

        public IScheduler GetJob(string jobname)
        {
            IScheduler scheduler;
            var result = _schedulerFactory.TryGetJob(jobname, out scheduler);
            return scheduler;
        }

        public List<IScheduler> GetJobs()
        {
            // Returns a new list, so callers can change it without touching the factory.
            return _schedulerFactory.GetJobs().ToList();
        }

        public void PauseJob(string jobname)
        {
            IScheduler scheduler = GetJob(jobname);
            if (scheduler != null)
            {
                // An unknown name is ignored, here and in RemoveJob.
                scheduler.Pause();
            }
        }
        public void RemoveJob(string jobname)
        {
            IScheduler scheduler = GetJob(jobname);
            if (scheduler != null)
            {
                scheduler.Remove();
            }
        }

        /// <summary>
        /// Rebuilds Sundial jobs from the table, each with a periodic trigger. The type name uses
        /// the assembly name as the namespace: AssemblyName "Tiger.Job" and JobType "SyncJob" give
        /// "Tiger.Job.SyncJob,Tiger.Job". With throwOnError true, an unresolvable type throws, and
        /// the catch below then skips every job after it in the list.
        /// </summary>
        public void AddJobFromDB()
        {
            try
            {
                List<TSK_JOB> list = Biz.Db.Queryable<TSK_JOB>().IncludesAllFirstLayer().ToList();

                foreach (var job in list)
                {
                    var jobType = Type.GetType($"{job.AssemblyName}.{job.JobType},{job.AssemblyName}", true);
                    // Args holds minutes. A job with no trigger falls back to 3 minutes, so 3
                    // × 60 × 1000 = 180000 ms.
                    _schedulerFactory.AddJob(jobType, job.JobName, Triggers.Period(Convert.ToInt32((job.Triggers?.FirstOrDefault()?.Args ?? "3")) * 60 * 1000));
                    //如果作业是暂停状态需要把内存中状态改为暂停
                    if (job.Triggers?.FirstOrDefault()?.Status == 3)
                    {
                        // Status 3 is treated as paused. The pause runs on a background work item
                        // two seconds later rather than at once. Each iteration's lambda captures
                        // its own job variable, so every delayed call pauses the right job.
                        Work.DoAsync(() =>
                        {
                            System.Threading.Thread.Sleep(2000);
                            PauseJob(job.JobName);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Console.Fatal(e, "Add Job From DB Exception");
            }
        }

        /// <summary>
        /// Gives the entity a fresh ID and links the first trigger to it. It then refuses to write
        /// when a row with the same name, type and assembly already exists, and in that case
        /// nothing is inserted.
        /// </summary>
        private ApiAction SaveJob(TSK_JOB entity)
        {
            var rst = new ApiAction();
            entity.ID = Guid.NewGuid().ToString("N");
            entity.Triggers[0].JobId = entity.ID;

            if (Biz.Db.Queryable<TSK_JOB>().Where(x => x.JobName == entity.JobName && x.JobType == entity.JobType && x.AssemblyName == entity.AssemblyName).Any())
            {
                rst.IsSuccessed = false;
                rst.Message = "作业已经存在，不能保存数据";
                return rst;
            }

            //开启事务保存作业和触发器
            var dbResult = Biz.Db.UseTran(() =>
            {
                if (entity != null)
                {
                    Biz.Db.Insertable(entity, "system").ExecuteCommand();
                }
                // The null-conditional check lets a job without triggers be inserted on its own.
                if (entity.Triggers?.Any() == true)
                {
                    Biz.Db.Insertable(entity.Triggers, "system").ExecuteCommand();
                }
            });
            if (!dbResult.IsSuccess)
            {
                //保存到数据库异常
                rst.GetResponse()
                    .CatchExceptionWithLog(
                    dbResult.ErrorException,
                    "作业保存到数据库异常");
            }
            return rst;
        }

        #region Fluent Scheduler
        /// <summary>
        /// 初始化作业
        /// </summary>
        public void JobInitialize()
        {
            // Builds the registry from the table and hands it to the static JobManager. The event
            // handlers are attached afterwards, and the running statuses are saved last.
            JobManager.Initialize(AddJobsFromDB());
            JobManager.JobException += info => Logger.Scheduler.Error("An error just happened with a scheduled job: " + info.Exception);
            JobManager.JobStart += info => Logger.Scheduler.Info(info.Name + ": started\r\n");
            JobManager.JobEnd += info => Logger.Scheduler.Info(info.Name + $": ended ({info.Duration})\r\n");

            //初始化作业后更新执行中的作业的状态
            SaveRunningStatus();
        }
        /// <summary>
        /// 保存作业执行状态
        /// </summary>
        private void SaveRunningStatus()
        {
            List<TSK_TRIG> listTrig = new List<TSK_TRIG>();
            // Each schedule is matched to a job row by JobName; names with no row are skipped.
            foreach (var schedule in JobManager.RunningSchedules)
            {
                var job = Biz.Db.Queryable<TSK_JOB>().Where(q => q.JobName == schedule.Name).First();
                if (job != null)
                {
                    var t = new TSK_TRIG();
                    t = Biz.Db.Queryable<TSK_TRIG>().Where(q => q.JobId == job.ID).First();
                    // StartTime and NextRunTime are set here, but the update below writes only
                    // Status and the update audit columns.
                    t.Status = (int)TSK_TRIG.Statuss.RUNNING.GetValue();
                    t.StartTime = DateTime.Now;
                    t.NextRunTime = schedule.NextRun;
                    listTrig.Add(t);
                }
            }
            var dbResult = Biz.Db.UseTran(() =>
            {
                // An empty list still opens the transaction but writes nothing.
                if (listTrig.Count > 0)
                {
                    Biz.Db.Updateable(listTrig, "system")
                    .UpdateColumns(q => new
                    {
                        q.Status,
                        q.UPDATE_USER,
                        q.UPDATE_TIME
                    })
                    .ExecuteCommand();
                }
            });
            if (!dbResult.IsSuccess)
            {
                // A failure is only traced, and initialization goes on.
                Logger.Scheduler.Trace(dbResult.ErrorException, $"作业保存到数据库异常");
            }
        }

        /// <summary>
        /// Adds a FluentScheduler job and upserts its rows. If a schedule with this name already
        /// exists, nothing changes and rst is returned as constructed. The schedule is added before
        /// the database checks, so the failure paths remove it again.
        /// </summary>
        public ApiAction AddTskJob<TJob>(TJob newEntity, FluentJobParam jobParam) where TJob : class, ITJob
        {
            ApiAction rst = new ApiAction();

            try
            {
                if (!JobManager.AllSchedules.Any(q => q.Name == jobParam.JobName))
                {
                    JobManager.AddJob<TJob>(s => GenerateSchedule(jobParam.Args, s.WithName(jobParam.JobName)));

                    var rid = Guid.NewGuid().ToString("N");
                    // Enforces a one-to-one pairing of JobName and DataType across the table.
                    // Given a row (A, TypeX), adding (B, TypeX) or (A, TypeY) is rejected.
                    if (Biz.Db.Queryable<TSK_JOB>().Any(x => (x.JobName != jobParam.JobName && x.JobType == jobParam.DataType) || (x.JobName == jobParam.JobName && x.JobType != jobParam.DataType)))
                    {
                        rst.IsSuccessed = false;
                        rst.LocaleMsg = new Locale("相同的类名不能有不同的任务名或者相同的任务名不能有不同的类名");
                        JobManager.RemoveJob(jobParam.JobName);
                        return rst;
                    }
                    //如果作业已经存在则更新作业 防止一个类执行多个方法时ID被多次重置
                    var job = Biz.Db.Queryable<TSK_JOB>().Where(x => x.JobName == jobParam.JobName && x.JobType == jobParam.DataType).First();
                    if (job == null)
                    {
                        job = new TSK_JOB();
                        job.ID = rid;
                    }
                    job.Remark = jobParam.Remark;
                    job.JobType = jobParam.DataType;
                    job.AssemblyName = jobParam.AssemblyName;
                    job.JobName = jobParam.JobName;
                    var trigger = Biz.Db.Queryable<TSK_TRIG>().Where(x => x.JobId == job.ID).First();
                    if (trigger == null)
                    {
                        trigger = new TSK_TRIG();
                        // job.ID is rid for a new job row, or the stored row's ID.
                        trigger.JobId = job.ID;
                        trigger.StartTime = DateTime.Now;
                        // Set only for a new trigger; an existing trigger keeps its start time and
                        // run count.
                        trigger.NumberOfRuns = 1;
                    }
                    // Stored as TrigArgs JSON, the format that AddJobsFromDB and ImmediateRun
                    // deserialize.
                    trigger.Args = JsonConvert.SerializeObject(jobParam.Args);
                    trigger.Status = TSK_TRIG.Statuss.RUNNING.GetValue();

                    var dbResult = Biz.Db.UseTran(() =>
                    {
                        // SqlSugar's Storageable sends the job to either the insert or the update
                        // by matching JobName, JobType and GHOST_ROW. The update skips ID, so the
                        // stored key is kept.
                        var jobStorage = Biz.Db.Storageable(job).WhereColumns(t => new { t.JobName, t.JobType, t.GHOST_ROW }).ToStorage();
                        jobStorage.AsInsertable.ExecuteCommand();
                        jobStorage.AsUpdateable.IgnoreColumns(x => x.ID).ExecuteCommand();

                        // The trigger is matched the same way, by JobId and GHOST_ROW.
                        var triggerStorage = Biz.Db.Storageable(trigger).WhereColumns(t => new { t.JobId, t.GHOST_ROW }).ToStorage();
                        triggerStorage.AsInsertable.ExecuteCommand();
                        triggerStorage.AsUpdateable.IgnoreColumns(x => x.ID).ExecuteCommand();

                    });
                    if (!dbResult.IsSuccess)
                    {
                        //保存到数据库异常
                        rst.CatchExceptionWithLog(
                            dbResult.ErrorException,
                            "添加工作任务时保存到数据库异常");
                    }
                }
            }
            catch (Exception e)
            {
                rst.CatchExceptionWithLog(e);
            }
            // When rst reports failure, whether from the transaction or from a caught exception,
            // the schedule added above is taken out.
            if (!rst.IsSuccessed)
            {
                JobManager.RemoveJob(jobParam.JobName);
            }
            return rst;
        }

        /// <summary>
        /// When a schedule with that name exists, marks the job's trigger STOP. It then removes the
        /// schedule in every case, even if the status write failed.
        /// </summary>
        public void RemovefJob(string jobname)
        {
            if (JobManager.AllSchedules.Any(q => q.Name == jobname))
            {
                var rid = Guid.NewGuid().ToString("N");
                // The job is found by name alone, and both it and its trigger row are expected to
                // exist.
                var job = Biz.Db.Queryable<TSK_JOB>().Where(x => x.JobName == jobname).First();
                var trigger = Biz.Db.Queryable<TSK_TRIG>().Where(x => x.JobId == job.ID).First();
                trigger.Status = TSK_TRIG.Statuss.STOP.GetValue();
                var dbResult = Biz.Db.UseTran(() =>
                {
                    Biz.Db.Updateable(trigger, "system_job")
                    .UpdateColumns(q => new
                    {
                        q.Status,
                        q.UPDATE_TIME,
                        q.UPDATE_USER
                    })
                    .ExecuteCommand();
                });
                if (!dbResult.IsSuccess)
                {
                    Logger.Scheduler.Fatal(dbResult.ErrorException, $"添加工作任务时保存到数据库异常");
                }
            }
            JobManager.RemoveJob(jobname);
        }

        /// <summary>
        /// Builds a FluentScheduler registry from every job row, using the same type-name rule as
        /// AddJobFromDB. An exception stops the loop, and the registry is returned holding the jobs
        /// added before it.
        /// </summary>
        public Registry AddJobsFromDB()
        {
            var registry = new Registry();

            try
            {
                List<TSK_JOB> list = Biz.Db.Queryable<TSK_JOB>().IncludesAllFirstLayer().ToList();

                foreach (var job in list)
                {
                    var jobType = Type.GetType($"{job.AssemblyName}.{job.JobType},{job.AssemblyName}", true);
                    // The instance exists so that the dynamic call below binds Schedule<TJob> to
                    // the runtime type.
                    dynamic entity = Activator.CreateInstance(jobType);
                    // Only the first trigger is read, and its Args must be TrigArgs JSON.
                    TrigArgs args = JsonConvert.DeserializeObject<TrigArgs>(job.Triggers[0].Args);
                    Schedule schedule = Schedule(entity, job.JobName, registry);

                    GenerateSchedule(args, schedule);
                }
            }
            catch (Exception e)
            {
                Logger.Console.Fatal(e, "Add Job From DB Exception");
            }
            return registry;
        }

        private Schedule Schedule<TJob>(TJob entity, string JobName, Registry registry) where TJob : class, ITJob
        {
            //这个ITJob必须是接口类型 如果是类会报错The best overloaded method match for
            return registry.Schedule<TJob>().WithName(JobName);
        }

        /// <summary>
        /// 生成作业时间计划
        /// </summary>
        private void GenerateSchedule(TrigArgs args, Schedule schedule)
        {
            // Builds a schedule in two steps: runType picks when it starts, then Type picks the
            // unit of the interval. RunNow and RunOnceAt yield a SpecificTimeUnit, which AndEvery
            // turns into a repeating TimeUnit. For example, runType Every, ToRunEvery 5 and Type
            // Minute give ToRunEvery(5).Minutes(). RunOnceAt with ToRunOnceAtDt 08:00 and
            // NowAddMinutes 30 first runs at 08:30, then every ToRunEvery units.
            SpecificTimeUnit specificTimeUnit = null;
            TimeUnit timeUnit = null;
            // "Y" makes FluentScheduler skip a run while the previous one is still executing. The
            // returned schedule is kept so that later calls build on it.
            if (args.NonReentrant == "Y")
            {
                schedule = schedule.NonReentrant();
            }
            switch (args.runType)
            {
                case TrigArgs.RunType.RunNow:
                    specificTimeUnit = schedule.ToRunNow();
                    break;
                case TrigArgs.RunType.RunOnceAt:
                    specificTimeUnit = schedule.ToRunOnceAt(args.ToRunOnceAtDt.AddMinutes(args.NowAddMinutes));
                    break;
                case TrigArgs.RunType.Once:
                    timeUnit = schedule.ToRunOnceIn(args.ToRunOnceIn);
                    break;
                case TrigArgs.RunType.Every:
                    timeUnit = schedule.ToRunEvery(args.ToRunEvery);
                    break;
            }
            if (specificTimeUnit != null)
            {
                timeUnit = specificTimeUnit.AndEvery(args.ToRunEvery);
            }
            switch (args.Type)
            {
                case TrigArgs.EveryType.Millisecond:
                    timeUnit.Milliseconds();
                    break;
                case TrigArgs.EveryType.Second:
                    timeUnit.Seconds();
                    break;
                case TrigArgs.EveryType.Minute:
                    timeUnit.Minutes();
                    break;
                case TrigArgs.EveryType.Hour:
                    // Zero means no fixed minute, while Minutes 15 runs at quarter past each hour.
                    if (args.Minutes > 0)
                    {
                        timeUnit.Hours().At(args.Minutes);
                    }
                    else
                    {
                        timeUnit.Hours();
                    }
                    break;
                case TrigArgs.EveryType.EveryDay:
                    // Hours must be above zero to pin a time. Hours 8 with Minutes 30 runs at
                    // 08:30, while 00:30 falls back to plain Days(). The weekly and weekday cases
                    // follow the same rule.
                    if (args.Hours > 0)
                    {
                        timeUnit.Days().At(args.Hours, args.Minutes);
                    }
                    else
                    {
                        timeUnit.Days();
                    }
                    break;
                case TrigArgs.EveryType.EveryWeek:
                    if (args.Hours > 0)
                    {
                        timeUnit.Weeks().At(args.Hours, args.Minutes);
                    }
                    else
                    {
                        timeUnit.Weeks();
                    }
                    break;
                case TrigArgs.EveryType.Weekday:
                    if (args.Hours > 0)
                    {
                        timeUnit.Weekdays().At(args.Hours, args.Minutes);
                    }
                    else
                    {
                        timeUnit.Weekdays();
                    }
                    break;
                case TrigArgs.EveryType.Month:
                    // Pins a day and time only when both Days and Hours are above zero; for
                    // example, Days 1 with Hours 6 runs on the 1st at 06:00.
                    if (args.Days > 0 && args.Hours > 0)
                    {
                        timeUnit.Months().On(args.Days).At(args.Hours, args.Minutes);
                    }
                    else
                    {
                        timeUnit.Months();
                    }
                    break;
            }
        }

        /// <summary>
        /// Reschedules an existing job to run at once. The stored Args are rewritten with RunType
        /// RunNow, so a later AddJobsFromDB also starts it immediately. An unknown name returns rst
        /// untouched.
        /// </summary>
        public ApiAction ImmediateRun<TJob>(TJob newEntity, string jobname) where TJob : class, ITJob
        {
            ApiAction rst = new ApiAction();

            try
            {
                if (JobManager.AllSchedules.Any(q => q.Name == jobname))
                {
                    JobManager.RemoveJob(jobname);

                    var rid = Guid.NewGuid().ToString("N");

                    var job = Biz.Db.Queryable<TSK_JOB>().Where(x => x.JobName == jobname).IncludesAllFirstLayer().First();
                    var trigger = job.Triggers[0];
                    TrigArgs args = JsonConvert.DeserializeObject<TrigArgs>(job.Triggers[0].Args);
                    args.runType = TrigArgs.RunType.RunNow;
                    // For RunNow, GenerateSchedule adds AndEvery(ToRunEvery), so the job keeps
                    // repeating at its stored interval after this first run.
                    JobManager.AddJob<TJob>(s => GenerateSchedule(args, s.WithName(jobname)));

                    trigger.Status = TSK_TRIG.Statuss.RUNNING.GetValue();
                    trigger.Args = JsonConvert.SerializeObject(args);

                    var dbResult = Biz.Db.UseTran(() =>
                    {
                        Biz.Db.Updateable(trigger, "system_ImmediateRun_job")
                        .UpdateColumns(q => new
                        {
                            q.Status,
                            q.Args,
                            q.UPDATE_TIME,
                            q.UPDATE_USER
                        })
                        .ExecuteCommand();
                    });
                    // A failed status write is only logged. The job is already rescheduled, and
                    // the success message is still set.
                    if (!dbResult.IsSuccess)
                    {
                        Logger.Scheduler.Fatal(dbResult.ErrorException, $"立即运行工作任务时保存状态到数据库异常");
                    }

                    rst.LocaleMsg = new Locale("立即运行工作任务成功");
                }
            }
            catch (Exception e)
            {
                rst.CatchExceptionWithLog(e);
            }

            return rst;
        }

        public void Stop()
        {
            JobManager.Stop();
        }
        public void StopAndBlock()
        {
            // Unlike Stop, StopAndBlock also waits for running jobs to finish.
            JobManager.StopAndBlock();
        }

        #endregion

    }
}
