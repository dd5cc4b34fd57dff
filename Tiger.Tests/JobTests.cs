/*
 * Tests the job service on both schedulers it drives. SJob runs on Sundial through AddJob,
 * UpdateJob, pause, start, remove and AddJobFromDB. FJob and FBad run on FluentScheduler through
 * JobInitialize, AddTskJob, ImmediateRun and RemovefJob, and the file also covers TigerJobBase's
 * GetJob, SaveFluentSchedulerLog and CheckHowToDo. Jobs are stored as a TSK_JOB row plus a
 * TSK_TRIG row holding the status and numeric or JSON Args; Live and Sched read what is actually
 * scheduled. Each test sets the job body through the static Run delegates and waits on events or
 * polls with Until, because runs happen on other threads.
 */
using FluentScheduler;
using Newtonsoft.Json;
using Sundial;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;
using static Tiger.Model.TrigArgs.EveryType;

namespace Tiger.Tests;

// Job classes of the caller; AddJobFromDB and JobInitialize find them as "Tiger.Tests.<JobType>, Tiger.Tests".
public class SJob : TigerJobBase, ITigerJob {
	/// <summary>
	/// Static so each test can swap the job body before the scheduler creates the instance; no-op
	/// by default.
	/// </summary>
	public static Func<SJob, JobExecutingContext, Task> Run = (_, _) => Task.CompletedTask;
	public string Id { get; set; } public string Tag { get; set; } public string Name { get; set; }
	public Task ExecuteAsync(JobExecutingContext context, CancellationToken stoppingToken) => Run(this, context);
}

public class FJob : TigerJobBase, ITJob {
	public static Action Run = () => { };
	public string Id { get; set; } public string Tag { get; set; } public string Name { get; set; }
	public void Execute() => Run();
}

/// <summary>
/// FBad's explicit IJob.Execute takes over calls made through the interface, so the scheduler's run
/// throws.
/// </summary>
public class FBad : FJob, ITJob {
	void FluentScheduler.IJob.Execute() => throw new InvalidOperationException("boom");
}

[Collection("host")]
public class JobTests {
	static IInterfaceService Svc => BizContext.InterfaceService;
	static TSK_JOB Job(string name) => Biz.Db.Queryable<TSK_JOB>().Where(x => x.JobName == name).First();
	static TSK_TRIG Trig(string jobId) => Biz.Db.Queryable<TSK_TRIG>().Where(x => x.JobId == jobId).First();
	/// <summary>
	/// The tests rely on the first trigger being named after the job with "_trigger1".
	/// </summary>
	static Sundial.Trigger Live(string name) => Svc.GetJob(name).GetTrigger(name + "_trigger1");
	static Schedule[] Sched(string name) => JobManager.AllSchedules.Where(s => s.Name == name).ToArray();
	static TrigArgs Every(TrigArgs.EveryType type, int n, int d = 0, int h = 0, int m = 0) =>
		new() { runType = TrigArgs.RunType.Every, Type = type, ToRunEvery = n, Days = d, Hours = h, Minutes = m };
	static FluentJobParam Param(string name, string type) =>
		new() { JobName = name, DataType = type, AssemblyName = "Tiger.Tests", Remark = "r", Args = Every(Hour, 1) };

	/// <summary>
	/// A string Args is stored as it is, anything else as JSON; status defaults to 1.
	/// </summary>
	static void Store(string name, string type, object args, int status = 1) {
		var job = new TSK_JOB { JobName = name, JobType = type, AssemblyName = "Tiger.Tests" };
		Biz.Db.Insertable(job).ExecuteCommand();
		Biz.Db.Insertable(new TSK_TRIG { JobId = job.ID, Status = status, Args = args as string ?? JsonConvert.SerializeObject(args) }).ExecuteCommand();
	}

	// FluentScheduler tests start from empty tables and no schedules (the host's start schedules the stored jobs).
	static void Fresh() {
		HostFixture.Clear("TSK_JOB", "TSK_TRIG");
		JobManager.Stop();
	}

	/// <summary>
	/// Polls up to 80 times at 50 ms, about 4 seconds, then asserts once more.
	/// </summary>
	static void Until(Func<bool> done) {
		for (int i = 0; i < 80 && !done(); i++) Thread.Sleep(50);
		Assert.True(done());
	}

	/// <summary>
	/// A period of 1 is stored as "1", while the live trigger holds 60000, i.e. milliseconds. After
	/// RemoveJob the row remains, so adding the same job again is refused and nothing is scheduled.
	/// </summary>
	[Fact]
	public void AddJobSavesJobAndTriggerRunsItAndSaveLogWritesALog() {
		HostFixture.Clear("TSK_JOB", "TSK_TRIG", "TSK_LOG");
		// Sets StartTime before SaveLog so the log can time the run.
		SJob.Run = (j, c) => { j.StartTime = DateTime.Now; j.SaveLog(c, "ran"); return Task.CompletedTask; };
		var r = Svc.AddJob(new SJob(), new TskJobParam { JobName = "sa", Period = 1, Remark = "rm" });
		var job = Job("sa");
		Assert.True(r.IsSuccessed);
		Assert.Equal(("SJob", "Tiger.Tests", "rm"), (job.JobType, job.AssemblyName, job.Remark));
		Assert.Equal("1", Trig(job.ID).Args);
		Assert.Equal("60000", Live("sa").Args);
		Svc.StartJob("sa");
		Until(() => Biz.Db.Queryable<TSK_LOG>().Any());
		var log = Biz.Db.Queryable<TSK_LOG>().First();
		Assert.Equal((job.ID, "ran", "60000", "Running"), (log.JobId, log.Remark, log.Args, log.Operation));
		// the same name, type and assembly once more (the live job gone, its row kept) is refused
		Svc.RemoveJob("sa");
		Assert.False(Svc.AddJob(new SJob(), new TskJobParam { JobName = "sa", Period = 1 }).IsSuccessed);
		Assert.Equal(1, Biz.Db.Queryable<TSK_JOB>().Count());
		Assert.Null(Svc.GetJob("sa"));
	}

	[Fact]
	public void AddJobWithTriggersSavesNameTypeAndMinutes() {
		HostFixture.Clear("TSK_JOB", "TSK_TRIG");
		Assert.True(Svc.AddJob<SJob>("sb", Triggers.Period(120000)).IsSuccessed);
		Assert.True(Svc.AddJob<SJob>("sb2", Triggers.Period(60000)).IsSuccessed);
		var job = Job("sb");
		Assert.Equal(("SJob", "2"), (job.JobType, Trig(job.ID).Args));
		Assert.Equal("120000", Live("sb").Args);
		Svc.RemoveJob("sb");
		Svc.RemoveJob("sb2");
		Assert.False(Svc.AddJob<SJob>("sb", Triggers.Period(60000)).IsSuccessed); // stored already: refused and not scheduled
		Assert.Null(Svc.GetJob("sb"));
	}

	[Fact]
	public void UpdateJobChangesPeriodUnlessRunning() {
		HostFixture.Clear("TSK_JOB", "TSK_TRIG");
		// A separate service on a fresh scheduler factory must also refuse an unscheduled name.
		var first = new InterfaceService();
		first.SetSchedulerFactory(new Sundial.SchedulerFactory());
		Assert.All(new[] { Svc.UpdateJob(new TSK_JOB { JobName = "none" }), first.UpdateJob(new TSK_JOB { JobName = "none" }) }, r => Assert.False(r.IsSuccessed)); // not scheduled
		using var started = new ManualResetEventSlim();
		using var gate = new ManualResetEventSlim();
		// The run signals that it has started, then blocks until the gate opens or 3 seconds pass.
		SJob.Run = (_, _) => Task.Run(() => { started.Set(); gate.Wait(3000); });
		var job = (TSK_JOB)Svc.AddJob(new SJob(), new TskJobParam { JobName = "su", Period = 1 }).Data;
		Svc.StartJob("su");
		Assert.True(started.Wait(2000));
		job.uPeriod = 5;
		// Refused while the trigger is running, and neither the row nor the live trigger changes.
		Assert.False(Svc.UpdateJob(job).IsSuccessed);
		Assert.Equal(("1", "60000"), (Trig(job.ID).Args, Live("su").Args));
		gate.Set();
		Until(() => Live("su").Status != TriggerStatus.Running);
		job.uPeriod = 2;
		// Once idle, a period of 2 is saved as "2" and applied as 120000.
		Assert.True(Svc.UpdateJob(job).IsSuccessed);
		Assert.Equal(("2", "120000"), (Trig(job.ID).Args, Live("su").Args));
		Svc.RemoveJob("su");
	}

	[Fact]
	public void PauseStartRunGetAndRemoveJobs() {
		HostFixture.Clear("TSK_JOB", "TSK_TRIG");
		using var ran = new ManualResetEventSlim();
		SJob.Run = (_, _) => { ran.Set(); return Task.CompletedTask; };
		Svc.AddJob(new SJob(), new TskJobParam { JobName = "sc", Period = 1 });
		Svc.PauseJob("sc");
		// Pausing shows on the live trigger; StartAllJob brings it back to Ready.
		Assert.Equal(TriggerStatus.Pause, Live("sc").Status);
		Svc.StartAllJob();
		Assert.Equal(TriggerStatus.Ready, Live("sc").Status);
		Svc.StartJob("sc");
		Assert.True(ran.Wait(2000));
		Assert.Contains(Svc.GetJob("sc"), Svc.GetJobs());
		Svc.RemoveJob("sc");
		Assert.Null(Svc.GetJob("sc"));
		Assert.DoesNotContain(Svc.GetJobs(), s => s.GetJobDetail().JobId == "sc");
	}

	[Fact]
	public void AddJobFromDBRegistersStoredJobsAndPausesPausedOnes() {
		HostFixture.Clear("TSK_JOB", "TSK_TRIG");
		Store("fa", "SJob", "2");
		Store("fb", "SJob", "1", status: 3);
		// f0 has no trigger row, and the assert expects 180000 for it.
		Biz.Db.Insertable(new TSK_JOB { JobName = "f0", JobType = "SJob", AssemblyName = "Tiger.Tests" }).ExecuteCommand(); // no trigger: every 3 minutes
		Svc.AddJobFromDB();
		Assert.Equal(("120000", TriggerStatus.Ready, "180000"), (Live("fa").Args, Live("fa").Status, Live("f0").Args));
		// Polled because fb's pause only shows up a little later.
		Until(() => Live("fb").Status == TriggerStatus.Pause);
		Svc.RemoveJob("fa");
		Svc.RemoveJob("fb");
		Svc.RemoveJob("f0");
	}

	[Fact]
	public void JobInitializeSchedulesStoredJobsFromTheirTrigArgs() {
		Fresh();
		var now = DateTime.Now;
		var at = now.Date.AddDays(1).AddHours(8);
		// near compares a time with the bound built from now and the one built from t1; both are
		// read when each check runs, so the later values from the reassignments are what count.
		DateTime t1 = now;
		Func<DateTime, bool> near(Func<DateTime, DateTime> e) => t => t >= e(now) && t <= e(t1);
		bool weekday(DateTime t) => t.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
		bool within(DateTime t, TimeSpan span) => t >= now && t <= now + span;
		var cases = new (TrigArgs args, Func<DateTime, bool> ok)[] {
			(Every(Millisecond, 5000), near(n => n.AddSeconds(5))),
			(Every(Second, 5), near(n => n.AddSeconds(5))),
			(Every(Minute, 2), near(n => n.AddMinutes(2))),
			(Every(Hour, 2), near(n => n.AddHours(2))),
			(Every(Hour, 1, m: 15), t => t.Minute == 15 && t.Second == 0 && within(t, TimeSpan.FromHours(1))),
			(Every(EveryDay, 2), near(n => n.AddDays(2))),
			(Every(EveryDay, 1, h: 3, m: 20), t => t.TimeOfDay == new TimeSpan(3, 20, 0) && within(t, TimeSpan.FromDays(1))),
			(Every(EveryWeek, 1), near(n => n.AddDays(7))),
			(Every(EveryWeek, 1, h: 4), t => t.TimeOfDay == TimeSpan.FromHours(4) && within(t, TimeSpan.FromDays(1))),
			(Every(Weekday, 1), t => weekday(t) && t >= now.AddDays(1) && t <= t1.AddDays(3)),
			(Every(Weekday, 1, h: 5), t => weekday(t) && t.TimeOfDay == TimeSpan.FromHours(5)),
			(Every(Month, 1), near(n => n.AddMonths(1))),
			(Every(Month, 1, d: 10, h: 6, m: 30), t => t.Day == 10 && t.TimeOfDay == new TimeSpan(6, 30, 0) && within(t, TimeSpan.FromDays(31))),
			(new() { runType = TrigArgs.RunType.RunOnceAt, ToRunOnceAtDt = at, NowAddMinutes = 30, Type = EveryDay, ToRunEvery = 1 }, t => t == at.AddMinutes(30)),
			(new() { runType = TrigArgs.RunType.Once, ToRunOnceIn = 3, Type = Minute }, near(n => n.AddMinutes(3))),
		};
		for (int i = 0; i < cases.Length; i++) Store("u" + i, "FJob", cases[i].args);
		var runs = 0;
		ThreadPool.SetMinThreads(16, 16); // overlapping runs need free pool threads at once
		FJob.Run = () => { Interlocked.Increment(ref runs); Thread.Sleep(1500); };
		// Due every 100 ms, while each run lasts 1.5 s.
		Store("nr", "FJob", new TrigArgs { runType = TrigArgs.RunType.Every, Type = Millisecond, ToRunEvery = 100, NonReentrant = "Y" });
		now = DateTime.Now;
		Svc.JobInitialize();
		t1 = DateTime.Now;
		for (int i = 0; i < cases.Length; i++) Assert.True(cases[i].ok(Sched("u" + i).Single().NextRun), $"case u{i}: {Sched("u" + i)[0].NextRun:O}");
		Thread.Sleep(600);
		// In 600 ms the non-reentrant job only starts once, and none of the other cases is due
		// yet.
		Assert.Equal(1, runs);
		JobManager.Stop();
	}

	/// <summary>
	/// jr is stored as paused but already running when JobInitialize runs, and it ends up with
	/// status 2. The FBad job runs at once, and its start, end and exception are all logged.
	/// </summary>
	[Fact]
	public void JobInitializeLogsEventsAndMarksRunningJobs() {
		Fresh();
		var mem = new NLog.Targets.MemoryTarget { Layout = "${message} ${exception}" };
		var config = NLog.LogManager.Configuration;
		// Sends every level of the "scheduler" logger to memory; assigning the configuration back
		// applies the new rule.
		config.AddRuleForAllLevels(mem, "scheduler");
		NLog.LogManager.Configuration = config;
		using var started = new ManualResetEventSlim();
		using var gate = new ManualResetEventSlim();
		FJob.Run = () => { started.Set(); gate.Wait(3000); };
		Store("jr", "FJob", Every(Hour, 1), status: 3);
		Store("jx", "FBad", new TrigArgs { runType = TrigArgs.RunType.RunNow, Type = Hour, ToRunEvery = 1 });
		JobManager.AddJob<FJob>(s => s.WithName("jr").ToRunNow());
		Assert.True(started.Wait(2000));
		Svc.JobInitialize();
		Assert.Equal(2, Trig(Job("jr").ID).Status);
		gate.Set();
		Until(() => mem.Logs.Any(l => l.StartsWith("jx: started")) && mem.Logs.Any(l => l.StartsWith("jx: ended")) && mem.Logs.Any(l => l.Contains("boom")));
		JobManager.Stop();
	}

	[Fact]
	public void AddTskJobSchedulesAndSavesAndRefusesClashes() {
		Fresh();
		// The stored row has no trigger; AddTskJob gives it one and fills in the job's other
		// columns.
		Biz.Db.Insertable(new TSK_JOB { JobName = "ta", JobType = "FJob" }).ExecuteCommand(); // stored without a trigger: it gets one
		Assert.True(Svc.AddTskJob(new FJob(), Param("ta", "FJob")).IsSuccessed);
		// Hourly args put the next run just under one hour away.
		Assert.InRange(Sched("ta").Single().NextRun, DateTime.Now.AddMinutes(59), DateTime.Now.AddHours(1));
		var job = Job("ta");
		Assert.Equal(("FJob", "Tiger.Tests", "r"), (job.JobType, job.AssemblyName, job.Remark));
		var trig = Trig(job.ID);
		Assert.Equal((2, TrigArgs.RunType.Every), (trig.Status, JsonConvert.DeserializeObject<TrigArgs>(trig.Args).runType));
		// a type already used under another name, then a name already used with another type
		Assert.False(Svc.AddTskJob(new FJob(), Param("tb", "FJob")).IsSuccessed);
		Assert.Empty(Sched("tb"));
		JobManager.RemoveJob("ta");
		Assert.False(Svc.AddTskJob(new FJob(), Param("ta", "FOther")).IsSuccessed);
		Assert.Empty(Sched("ta"));
		Assert.Equal(1, Biz.Db.Queryable<TSK_JOB>().Count());
	}

	[Fact]
	public void ImmediateRunRunsTheJobNowAndSavesRunNow() {
		Fresh();
		using var ran = new ManualResetEventSlim();
		FJob.Run = () => ran.Set();
		Svc.AddTskJob(new FJob(), Param("ti", "FJob"));
		// The run happens at once, the schedule count stays at one, and the stored args switch to
		// RunNow.
		Assert.True(Svc.ImmediateRun(new FJob(), "ti").IsSuccessed);
		Assert.True(ran.Wait(2000));
		Assert.Single(Sched("ti"));
		Assert.Equal(TrigArgs.RunType.RunNow, JsonConvert.DeserializeObject<TrigArgs>(Trig(Job("ti").ID).Args).runType);
		JobManager.RemoveJob("ti");
	}

	[Fact]
	public void RemovefJobStopsTriggerAndRemovesJob() {
		Fresh();
		Svc.AddTskJob(new FJob(), Param("tr", "FJob"));
		Svc.RemovefJob("tr");
		// Status 3 is written to the trigger row, and the schedule is gone.
		Assert.Equal(3, Trig(Job("tr").ID).Status);
		Assert.Empty(Sched("tr"));
	}

	[Fact]
	public void GetJobReadsJobByTypeAndSaveFluentSchedulerLogWritesLogAndTiming() {
		HostFixture.Clear("TSK_JOB", "TSK_TRIG", "TSK_LOG");
		Store("g1", "GJob1", Every(EveryMinute, 5));
		Store("g2", "GJob2", Every(EveryMinute, 7));
		var b = new TigerJobBase();
		// Finds the job by JobType and loads its row, trigger and parsed args.
		b.GetJob("GJob2");
		Assert.Equal(("g2", 7, b.Job.ID), (b.Job.JobName, b.Args.ToRunEvery, b.Trig.JobId));
		b.StartTime = DateTime.Now.AddSeconds(-2);
		var last = new DateTime(2024, 1, 2, 3, 4, 5);
		// A fixed LastRunTime, to check it is copied to the stored trigger.
		b.Trig.LastRunTime = last;
		Assert.True(b.SaveFluentSchedulerLog("Successed", "done").IsSuccessed);
		var log = Biz.Db.Queryable<TSK_LOG>().Single();
		Assert.Equal((b.Job.ID, "Successed", "done", b.Trig.Args), (log.JobId, log.Status, log.Remark, log.Args));
		// StartTime was set 2 s back, so the elapsed time is at least 2000 ms.
		Assert.InRange(log.ElapsedTime, 2000, 5000);
		var trig = Trig(b.Job.ID);
		Assert.Equal(((DateTime?)last, log.ElapsedTime), (trig.LastRunTime, trig.ElapsedTime));
		// Compared only to the whole second.
		Assert.Equal(b.StartTime.ToString("s"), trig.StartTime?.ToString("s"));
		b.Trig = null;
		// With no trigger loaded the call fails and writes no second log.
		Assert.False(b.SaveFluentSchedulerLog("Successed", "none").IsSuccessed);
		Assert.Equal(1, Biz.Db.Queryable<TSK_LOG>().Count());
	}

	// seconds in one unit of ToRunEvery, due-check unit and window unit; 0: a month
	[Theory]
	[InlineData(EveryHour, 2000, 2, 2)]
	[InlineData(EveryminuteS, 2, 2, 2)]
	[InlineData(EveryMinute, 2, 120, 120)]
	[InlineData(EveryDay, 2, 7200, 7200)]
	[InlineData(EveryWeek, 2, 172800, 172800)]
	[InlineData(EveryMonday, 2, 1209600, 1209600)]
	[InlineData(EverySaturday, 2, 172800, 172800)]
	[InlineData(EveryMonth, 1, 0, 0)]
	public void CheckHowToDoDecidesDueAndWindow(TrigArgs.EveryType type, int every, int due, int window) {
		// In the minute row, a last run 180 s ago is due, with a window from that run to 120 s
		// later, while a last run 60 s ago is not due.
		var now = DateTime.Now;
		// For the month row, a 30-day month with every 1 gives 2,592,000 s.
		if (due == 0) due = every * DateTime.DaysInMonth(now.Year, now.Month) * 86400;
		string f(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss");
		var b = new TigerJobBase { Args = new TrigArgs { Type = type, ToRunEvery = every } };
		Assert.True(b.CheckHowToDo().result); // a first run, with no LastRunTime, is due
		b.Trig.LastRunTime = now.AddSeconds(-due * 1.5);
		var r = b.CheckHowToDo();
		// Read back after the call, so the expected window starts from whatever LastRunTime the
		// call left.
		var last = b.Trig.LastRunTime.Value;
		Assert.Equal((true, f(last), f(window == 0 ? last.AddMonths(every) : last.AddSeconds(window))), (r.result, r.input.startTime, r.input.endTime));
		b.Trig.LastRunTime = now.AddSeconds(-due / 2);
		Assert.False(b.CheckHowToDo().result);
		b.Args.ByInterval = "Y";
		b.Args.Interval = 3;
		r = b.CheckHowToDo();
		last = b.Trig.LastRunTime.Value;
		// With ByInterval set, the window is the Interval hours before the last run.
		Assert.Equal((true, f(last.AddHours(-3)), f(last)), (r.result, r.input.startTime, r.input.endTime));
	}
}
