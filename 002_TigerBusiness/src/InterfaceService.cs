/*
 * Manages scheduled jobs by name through a Sundial scheduler factory, with one separate
 * FluentScheduler initialisation call. The factory must be set through SetSchedulerFactory or the
 * property before any job method runs. Each job's main trigger is identified by the job name plus
 * "_trigger1", and AddJob, UpdateJob and the trigger lookups all depend on that rule. Periods
 * arrive in minutes and are converted to milliseconds.
 */
using Newtonsoft.Json;
using Rhea.Common;
using Sundial;
using System.Collections.Generic;
using System.Linq;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    public class InterfaceService : Tiger.IBusiness.IDependency
    {

        public ISchedulerFactory _schedulerFactory { get; set; }


        public void SetSchedulerFactory(ISchedulerFactory schedulerFactory)
        {
            this._schedulerFactory = schedulerFactory;
        }

        #region 操作sundialjob

        public ApiAction AddJob<TJob>(TJob newEntity, TskJobParam jobParam) where TJob : class, IJob
        {
            ApiAction optResult = new();
            // The minutes are scaled to milliseconds, so a Period of 5 gives 5*60*1000 = 300000.
            // The fixed trigger id lets UpdateJob find this trigger later.
            TriggerBuilder triggerBuilder = Triggers.Period(jobParam.Period * 60 * 1000).LoadFrom(new { TriggerId = jobParam.JobName + "_trigger1" });
            this._schedulerFactory.AddJob<TJob>(jobParam.JobName,
                triggerBuilder
                );
            return optResult;
        }

        public ApiAction AddJob<TJob>(string jobname, params TriggerBuilder[] triggerBuilders) where TJob : class, IJob
        {
            ApiAction optResult = new();
            // Needs at least one builder. Only the first builder gets the known "_trigger1" id;
            // any further builders keep whatever ids they already have.
            triggerBuilders[0].LoadFrom(new { TriggerId = jobname + "_trigger1" });
            this._schedulerFactory.AddJob<TJob>(jobname, triggerBuilders);

            Trigger trigger = GetJob(jobname).GetTrigger(jobname + "_trigger1");

            return optResult;
        }

        public ApiAction UpdateJob(TSK_JOB job)
        {
            ApiAction _result = new();
            IScheduler scheduler = GetJob(job.JobName);
            // An unknown job returns a failed result with a message, and no trigger is looked up.
            if (scheduler == null)
            {
                _result.IsSuccessed = false;
                _result.Message = "作业[" + job.JobName + "]不存在";
                return _result;
            }
            Trigger trigger = scheduler.GetTrigger(job.JobName + "_trigger1");
            // A trigger that is currently running is not edited, and the caller gets a failure
            // message instead.
            if (trigger.Status == TriggerStatus.Running)
            {
                _result.IsSuccessed = false;
                _result.Message = "作业[" + job.JobName + "]正在运行不能编辑";
                return _result;
            }
            scheduler.UpdateTrigger(job.JobName + "_trigger1",
                    triggerBuilder =>
                    {
                        // This uses the same minutes-to-milliseconds conversion as AddJob, so a
                        // uPeriod of 2 becomes 120000.
                        triggerBuilder.SetArgs(job.uPeriod * 60 * 1000);
                    }
             );

            return _result;
        }

        private TSK_JOB ReturnDetail(string jobname)
        {
            JobDetail jobDetail = GetJob(jobname).GetJobDetail();
            // The job detail is copied into TSK_JOB by a JSON round trip. Only properties whose
            // names match carry over.
            string json = JsonConvert.SerializeObject(jobDetail);

            TSK_JOB job = JsonConvert.DeserializeObject<TSK_JOB>(json);
            return job;
        }


        #endregion

        #region sundialjob操作
        public void StartAllJob()
        {
            _schedulerFactory.StartAll();
        }

        public void StartJob(string jobname)
        {
            // The outcome of TryRunJob is not passed back to the caller.
            ScheduleResult result = _schedulerFactory.TryRunJob(jobname, out IScheduler scheduler);
        }

        public IScheduler GetJob(string jobname)
        {
            ISchedulerFactory factory = _schedulerFactory;
            // The ScheduleResult is dropped and only the out scheduler is returned. Callers such
            // as PauseJob and RemoveJob therefore check it for null.
            ScheduleResult result = factory.TryGetJob(jobname, out IScheduler scheduler);
            return scheduler;
        }

        public List<IScheduler> GetJobs()
        {
            var jobs = _schedulerFactory.GetJobs();
            return jobs.ToList<IScheduler>();
        }

        public void PauseJob(string jobname)
        {
            var job = GetJob(jobname);
            // An unknown job name is skipped without any error.
            if (job != null)
            {
                job.Pause();
            }
        }

        public void RemoveJob(string jobname)
        {
            var job = GetJob(jobname);
            if (job != null)
            {
                job.Remove();
            }
        }

        public void AddJobFromDB()
        {


        }
        #endregion

        #region fluentscheduler
        public void JobInitialize()
        {
            FluentScheduler.JobManager.Initialize();
        }

        #endregion
    }
}
