/*
 * Declares job scheduling on Sundial: a scheduler factory is handed in, and jobs are added from
 * typed Sundial jobs with TskJobParam or trigger builders, from ITJob jobs with FluentJobParam, or
 * from the database. Jobs are then started, paused, run at once or removed by job name, and a
 * TSK_JOB row can update a job.
 */
using Rhea.Common;
using System;
using System.Collections.Generic;
using Tiger.Model;
using Sundial;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace Tiger.IBusiness
{
    public interface IInterfaceService:IDependency
    {
        void SetSchedulerFactory(ISchedulerFactory schedulerFactory);


        ApiAction AddJob<TJob>(TJob newEntity, TskJobParam jobParam) where TJob : class, IJob;
        
        ApiAction AddTskJob<TJob>(TJob newEntity, FluentJobParam jobParam) where TJob : class, ITJob;

        ApiAction ImmediateRun<TJob>(TJob newEntity, string jobname) where TJob : class, ITJob;

        ApiAction AddJob<TJob>(string jobname, params TriggerBuilder[] triggerBuilders) where TJob : class, IJob;

         ApiAction UpdateJob(TSK_JOB job);


        void StartAllJob();

        void StartJob(string jobname);
        IScheduler GetJob(String jobname);

        List<IScheduler> GetJobs();

        void PauseJob(string jobname);

        void RemoveJob(string jobname);
        void RemovefJob(string jobname);


        void AddJobFromDB();

        void JobInitialize();
    }
}
