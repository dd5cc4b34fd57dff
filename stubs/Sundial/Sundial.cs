// Stand-in for Sundial (the job scheduler, not served by any registry): jobs run on period triggers driven by System.Threading timers.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Sundial;

public interface IJob {
	Task ExecuteAsync(JobExecutingContext context, CancellationToken stoppingToken);
}

public enum ScheduleResult { Succeed, NotFound }

// The numbers end up in TSK_TRIG.Status; the business code reads 3 as paused.
public enum TriggerStatus { Ready = 1, Running = 2, Pause = 3, Archived = 4 }

public class JobDetail {
	public string JobId { get; internal set; }
	// "Namespace.Type, Assembly": Type.GetType resolves it from any assembly.
	public string JobType { get; internal set; }
	public string AssemblyName { get; internal set; }
}

public class JobExecutingContext {
	public string JobId => JobDetail.JobId;
	public JobDetail JobDetail { get; internal set; }
	public Trigger Trigger { get; internal set; }
}

public static class Triggers {
	public static TriggerBuilder Period(long interval) => new() { Interval = interval };
}

public class TriggerBuilder {
	internal long Interval;
	public string TriggerId { get; set; }

	// Takes TriggerId from an object such as new { TriggerId = "x" }.
	public TriggerBuilder LoadFrom(object settings) {
		if (settings.GetType().GetProperty(nameof(TriggerId))?.GetValue(settings) is string id) TriggerId = id;
		return this;
	}

	// For a period trigger the single argument is the interval in milliseconds.
	public TriggerBuilder SetArgs(params object[] args) {
		Interval = Convert.ToInt64(args[0]);
		return this;
	}
}

// A period trigger. Public properties are read (and JSON-copied into TSK_TRIG) by the business code.
public class Trigger {
	readonly Scheduler owner;
	readonly object gate = new();
	Timer timer;
	bool paused, running, archived;
	internal long Interval;

	internal Trigger(Scheduler owner, string id, long interval) {
		this.owner = owner;
		TriggerId = id;
		Interval = interval;
		StartTime = DateTime.Now;
	}

	public string TriggerId { get; }
	public string JobId => owner.Detail.JobId;
	// The period in milliseconds, e.g. "300000".
	public string Args => Interval.ToString();
	public TriggerStatus Status => archived ? TriggerStatus.Archived : running ? TriggerStatus.Running : paused ? TriggerStatus.Pause : TriggerStatus.Ready;
	public DateTime StartTime { get; private set; }
	// End of the last finished run.
	public DateTime? EndTime { get; private set; }
	public DateTime? LastRunTime { get; private set; }
	public DateTime? NextRunTime { get; private set; }
	public long NumberOfRuns { get; private set; }
	public long NumberOfErrors { get; private set; }
	// Duration of the last finished run in milliseconds.
	public long ElapsedTime { get; private set; }

	internal void Start() {
		lock (gate) {
			if (archived) return;
			paused = false;
			timer ??= new Timer(_ => OnTick());
			timer.Change(Interval, Interval);
			NextRunTime = DateTime.Now.AddMilliseconds(Interval);
		}
	}

	internal void Pause() {
		lock (gate) {
			if (archived) return;
			paused = true;
			timer?.Change(Timeout.Infinite, Timeout.Infinite);
			NextRunTime = null;
		}
	}

	internal void Archive() {
		lock (gate) {
			archived = true;
			timer?.Dispose();
			NextRunTime = null;
		}
	}

	// Applies a new interval; an active trigger restarts its period from now.
	internal void Update(long interval) {
		lock (gate) {
			Interval = interval;
			if (!paused && !archived) Start();
		}
	}

	void OnTick() {
		lock (gate) NextRunTime = DateTime.Now.AddMilliseconds(Interval);
		TryRun(false);
	}

	// Starts one run unless one is still going (runs never overlap); force runs a paused trigger too.
	internal void TryRun(bool force) {
		lock (gate) {
			if (archived || running || (paused && !force)) return;
			running = true;
			LastRunTime = DateTime.Now;
		}
		Task.Run(RunAsync);
	}

	async Task RunAsync() {
		var sw = Stopwatch.StartNew();
		bool failed = false;
		try {
			await owner.Job.ExecuteAsync(new JobExecutingContext { JobDetail = owner.Detail, Trigger = this }, owner.Cancel.Token);
		} catch (Exception e) {
			failed = true;
			Console.Error.WriteLine($"Sundial job {JobId} ({TriggerId}) failed: {e}");
		}
		lock (gate) {
			running = false;
			NumberOfRuns++;
			if (failed) NumberOfErrors++;
			ElapsedTime = sw.ElapsedMilliseconds;
			EndTime = DateTime.Now;
		}
	}
}

public interface IScheduler {
	JobDetail GetJobDetail();
	Trigger GetTrigger(string triggerId);
	void UpdateTrigger(string triggerId, Action<TriggerBuilder> updateAction);
	void Start();
	void Pause();
	void Remove();
}

// One job (one instance of its class, made with the parameterless constructor) and its triggers.
sealed class Scheduler : IScheduler {
	readonly SchedulerFactory factory;
	readonly List<Trigger> triggers = new();
	internal readonly IJob Job;
	internal readonly JobDetail Detail;
	internal readonly CancellationTokenSource Cancel = new();

	internal Scheduler(SchedulerFactory factory, Type jobType, string jobId, TriggerBuilder[] builders) {
		this.factory = factory;
		Job = (IJob)Activator.CreateInstance(jobType);
		Detail = new JobDetail { JobId = jobId, JobType = $"{jobType.FullName}, {jobType.Assembly.GetName().Name}", AssemblyName = jobType.Assembly.GetName().Name };
		for (int i = 0; i < builders.Length; i++)
			triggers.Add(new Trigger(this, builders[i].TriggerId ?? $"{jobId}_trigger{i + 1}", builders[i].Interval));
	}

	public JobDetail GetJobDetail() => Detail;
	public Trigger GetTrigger(string triggerId) => triggers.FirstOrDefault(t => t.TriggerId == triggerId);

	public void UpdateTrigger(string triggerId, Action<TriggerBuilder> updateAction) {
		var trigger = GetTrigger(triggerId);
		if (trigger == null) return;
		var builder = new TriggerBuilder { TriggerId = triggerId, Interval = trigger.Interval };
		updateAction(builder);
		trigger.Update(builder.Interval);
	}

	public void Start() => triggers.ForEach(t => t.Start());
	public void Pause() => triggers.ForEach(t => t.Pause());
	public void Remove() => factory.Remove(this);

	// Runs the job once now through its first trigger.
	internal void RunNow() => triggers.FirstOrDefault()?.TryRun(true);

	internal void Stop() {
		triggers.ForEach(t => t.Archive());
		Cancel.Cancel();
	}
}

public interface ISchedulerFactory {
	void AddJob<TJob>(string jobId, params TriggerBuilder[] triggerBuilders) where TJob : class, IJob;
	void AddJob(Type jobType, string jobId, params TriggerBuilder[] triggerBuilders);
	IEnumerable<IScheduler> GetJobs();
	void StartAll();
	ScheduleResult TryGetJob(string jobId, out IScheduler scheduler);
	ScheduleResult TryRunJob(string jobId, out IScheduler scheduler);
}

// Jobs start as soon as they are added; the first run comes one period later. Dispose stops them all.
public class SchedulerFactory : ISchedulerFactory, IDisposable {
	readonly ConcurrentDictionary<string, Scheduler> jobs = new();

	public void AddJob<TJob>(string jobId, params TriggerBuilder[] triggerBuilders) where TJob : class, IJob => AddJob(typeof(TJob), jobId, triggerBuilders);

	public void AddJob(Type jobType, string jobId, params TriggerBuilder[] triggerBuilders) {
		var job = new Scheduler(this, jobType, jobId, triggerBuilders);
		if (!jobs.TryAdd(jobId, job)) throw new InvalidOperationException($"Job '{jobId}' already exists.");
		job.Start();
	}

	public IEnumerable<IScheduler> GetJobs() => jobs.Values.ToArray();

	public void StartAll() {
		foreach (var job in jobs.Values) job.Start();
	}

	public ScheduleResult TryGetJob(string jobId, out IScheduler scheduler) {
		scheduler = jobs.TryGetValue(jobId, out var job) ? job : null;
		return scheduler == null ? ScheduleResult.NotFound : ScheduleResult.Succeed;
	}

	public ScheduleResult TryRunJob(string jobId, out IScheduler scheduler) {
		var result = TryGetJob(jobId, out scheduler);
		(scheduler as Scheduler)?.RunNow();
		return result;
	}

	internal void Remove(Scheduler job) {
		if (jobs.TryRemove(new KeyValuePair<string, Scheduler>(job.Detail.JobId, job))) job.Stop();
	}

	public void Dispose() {
		foreach (var job in jobs.Values) Remove(job);
	}
}
