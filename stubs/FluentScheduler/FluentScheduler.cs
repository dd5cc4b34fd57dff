// Stand-in for FluentScheduler (the fluent job scheduler, not served by any registry): schedules run on System.Threading timers.
namespace FluentScheduler;

public interface IJob {
	void Execute();
}

public class JobStartInfo {
	public string Name { get; internal set; }
	public DateTime StartTime { get; internal set; }
}

public class JobEndInfo {
	public string Name { get; internal set; }
	public DateTime StartTime { get; internal set; }
	public TimeSpan Duration { get; internal set; }
	public DateTime? NextRun { get; internal set; }
}

public class JobExceptionInfo {
	public string Name { get; internal set; }
	public Exception Exception { get; internal set; }
}

public class Registry {
	internal readonly List<Schedule> Schedules = new();

	public Schedule Schedule<T>() where T : IJob {
		var schedule = new Schedule(typeof(T));
		Schedules.Add(schedule);
		return schedule;
	}
}

public static class JobManager {
	static readonly List<Schedule> schedules = new();
	static int running;

	public static event Action<JobStartInfo> JobStart;
	public static event Action<JobEndInfo> JobEnd;
	public static event Action<JobExceptionInfo> JobException;

	public static IEnumerable<Schedule> AllSchedules {
		get { lock (schedules) return schedules.ToArray(); }
	}

	// Schedules whose job is executing right now.
	public static IEnumerable<Schedule> RunningSchedules => AllSchedules.Where(s => s.Running > 0).ToArray();

	public static void Initialize(params Registry[] registries) {
		foreach (var schedule in registries.SelectMany(r => r.Schedules)) Add(schedule);
	}

	// A new instance of T (parameterless constructor) runs at every occurrence.
	public static void AddJob<T>(Action<Schedule> schedule) where T : IJob {
		var s = new Schedule(typeof(T));
		schedule(s);
		Add(s);
	}

	public static void RemoveJob(string name) {
		foreach (var s in AllSchedules.Where(s => s.Name == name)) Remove(s);
	}

	// Removes every schedule; runs in progress finish on their own.
	public static void Stop() {
		foreach (var s in AllSchedules) Remove(s);
	}

	// Stop, then wait for the runs in progress.
	public static void StopAndBlock() {
		Stop();
		while (Volatile.Read(ref running) > 0) Thread.Sleep(20);
	}

	static void Add(Schedule s) {
		lock (schedules) schedules.Add(s);
		s.Arm();
	}

	internal static void Remove(Schedule s) {
		lock (schedules) schedules.Remove(s);
		s.Disarm();
	}

	internal static void Execute(Schedule s) {
		Interlocked.Increment(ref running);
		var start = DateTime.Now;
		try {
			JobStart?.Invoke(new JobStartInfo { Name = s.Name, StartTime = start });
			((IJob)Activator.CreateInstance(s.JobType)).Execute();
		} catch (Exception e) {
			JobException?.Invoke(new JobExceptionInfo { Name = s.Name, Exception = e });
		} finally {
			Interlocked.Decrement(ref s.Running);
			Interlocked.Decrement(ref running);
			if (s.Finished) Remove(s);
			JobEnd?.Invoke(new JobEndInfo { Name = s.Name, StartTime = start, Duration = DateTime.Now - start, NextRun = s.Finished ? null : s.NextRun });
		}
	}
}

// When a schedule runs: a first time (ToRunNow/ToRunOnceAt, or derived from the unit), then every
// Step, each result moved to the next time matching At/On by Align. A unit with an interval <= 0
// does not repeat; a ToRunEvery/ToRunOnceIn without a unit never runs.
public class Schedule {
	internal readonly Type JobType;
	internal DateTime? Specific;
	internal bool Once, Aligned, Reentrant = true, Finished;
	internal int Interval;
	internal Func<DateTime, DateTime> Step;
	internal Func<DateTime, DateTime> Align = t => t;
	internal int Running;
	Timer timer;
	bool removed;

	internal Schedule(Type jobType) => JobType = jobType;

	public string Name { get; private set; }
	public DateTime NextRun { get; private set; }

	public Schedule WithName(string name) {
		Name = name;
		return this;
	}

	// Skips an occurrence while the previous run is still going.
	public Schedule NonReentrant() {
		Reentrant = false;
		return this;
	}

	public SpecificTimeUnit ToRunNow() => ToRunOnceAt(DateTime.Now);

	public SpecificTimeUnit ToRunOnceAt(DateTime time) {
		Specific = time;
		return new SpecificTimeUnit(this);
	}

	public TimeUnit ToRunOnceIn(int interval) {
		Once = true;
		return new TimeUnit(this, interval);
	}

	public TimeUnit ToRunEvery(int interval) => new(this, interval);

	bool Repeats => !Once && Step != null && Interval > 0;

	internal void Arm() {
		var now = DateTime.Now;
		DateTime? first = Specific;
		if (first == null && Step != null && (Once || Interval > 0)) first = Once || !Aligned ? Align(Step(now)) : Align(now);
		lock (this) {
			if (first == null || removed) return;
			NextRun = first.Value;
			timer = new Timer(_ => Tick());
			Wait();
		}
	}

	internal void Disarm() {
		lock (this) {
			removed = true;
			timer?.Dispose();
		}
	}

	// Timers take at most ~49 days, so a farther run is reached through several waits.
	void Wait() {
		var ms = Math.Clamp((NextRun - DateTime.Now).TotalMilliseconds, 0, int.MaxValue);
		timer.Change((long)ms, Timeout.Infinite);
	}

	void Tick() {
		bool run;
		lock (this) {
			if (removed) return;
			var now = DateTime.Now;
			if (NextRun > now.AddMilliseconds(20)) {
				Wait();
				return;
			}
			run = Reentrant || Running == 0;
			if (run) Interlocked.Increment(ref Running);
			if (Repeats) {
				var next = Align(Step(NextRun));
				while (next <= now) next = Align(Step(next));
				NextRun = next;
				Wait();
			} else {
				Finished = true;
			}
		}
		// A finished schedule leaves AllSchedules when its last run ends.
		if (run) Task.Run(() => JobManager.Execute(this));
		else if (Finished) JobManager.Remove(this);
	}
}

public class SpecificTimeUnit {
	readonly Schedule schedule;
	internal SpecificTimeUnit(Schedule schedule) => this.schedule = schedule;

	public TimeUnit AndEvery(int interval) => new(schedule, interval);
}

public class TimeUnit {
	readonly Schedule s;
	readonly int n;

	internal TimeUnit(Schedule schedule, int interval) {
		s = schedule;
		n = interval;
		s.Interval = interval;
	}

	public void Milliseconds() => s.Step = t => t.AddMilliseconds(n);
	public void Seconds() => s.Step = t => t.AddSeconds(n);
	public void Minutes() => s.Step = t => t.AddMinutes(n);

	public HourUnit Hours() {
		s.Step = t => t.AddHours(n);
		return new HourUnit(s);
	}

	public DayUnit Days() {
		s.Step = t => t.AddDays(n);
		return new DayUnit(s);
	}

	public WeekUnit Weeks() {
		s.Step = t => t.AddDays(7 * n);
		return new WeekUnit(s);
	}

	// Counts Monday to Friday only.
	public WeekdayUnit Weekdays() {
		s.Step = t => {
			for (int i = 0; i < n; i++) t = SkipWeekend(t.AddDays(1));
			return t;
		};
		s.Align = SkipWeekend;
		return new WeekdayUnit(s);
	}

	public MonthUnit Months() {
		s.Step = t => t.AddMonths(n);
		return new MonthUnit(s);
	}

	internal static DateTime SkipWeekend(DateTime t) {
		while (t.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) t = t.AddDays(1);
		return t;
	}

	// The first time at or after t that falls on hours:minutes.
	internal static DateTime DayAt(DateTime t, int hours, int minutes) {
		var c = t.Date.AddHours(hours).AddMinutes(minutes);
		return c >= t ? c : c.AddDays(1);
	}
}

public class HourUnit {
	readonly Schedule s;
	internal HourUnit(Schedule schedule) => s = schedule;

	public void At(int minutes) {
		s.Aligned = true;
		s.Align = t => {
			var c = new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0).AddMinutes(minutes);
			return c >= t ? c : c.AddHours(1);
		};
	}
}

public class DayUnit {
	readonly Schedule s;
	internal DayUnit(Schedule schedule) => s = schedule;

	public void At(int hours, int minutes) {
		s.Aligned = true;
		s.Align = t => TimeUnit.DayAt(t, hours, minutes);
	}
}

/// <summary>A week's run is at the same time of day as a day's.</summary>
public class WeekUnit : DayUnit {
	internal WeekUnit(Schedule schedule) : base(schedule) { }
}

public class WeekdayUnit {
	readonly Schedule s;
	internal WeekdayUnit(Schedule schedule) => s = schedule;

	public void At(int hours, int minutes) {
		s.Aligned = true;
		s.Align = t => TimeUnit.SkipWeekend(TimeUnit.DayAt(t, hours, minutes));
	}
}

public class MonthUnit {
	readonly Schedule s;
	internal MonthUnit(Schedule schedule) => s = schedule;

	// Day of the month, moved to the month's last day when the month is shorter.
	public MonthOnDayOfMonthUnit On(int day) => new(s, day);
}

public class MonthOnDayOfMonthUnit {
	readonly Schedule s;
	readonly int day;
	TimeSpan timeOfDay;

	internal MonthOnDayOfMonthUnit(Schedule schedule, int day) {
		s = schedule;
		this.day = day;
		s.Aligned = true;
		s.Align = Next;
	}

	public void At(int hours, int minutes) => timeOfDay = new TimeSpan(hours, minutes, 0);

	DateTime Next(DateTime t) {
		for (var m = new DateTime(t.Year, t.Month, 1); ; m = m.AddMonths(1)) {
			var c = m.AddDays(Math.Min(day, DateTime.DaysInMonth(m.Year, m.Month)) - 1) + timeOfDay;
			if (c >= t) return c;
		}
	}
}
