using SqlSugar;

namespace Tiger.Model;

/// <summary>A scheduled job.</summary>
public class TSK_JOB : DbEntity {
	public string JobName { get; set; }
	public string JobType { get; set; }
	public string AssemblyName { get; set; }
	public string Remark { get; set; }
	public bool GHOST_ROW { get; set; }
	/// <summary>The period in minutes a caller of UpdateJob asks for; stored in the trigger's Args.</summary>
	[SugarColumn(IsIgnore = true)]
	public int uPeriod { get; set; }
	/// <summary>Every trigger row of the job, ghost rows included.</summary>
	[Navigate(NavigateType.OneToMany, nameof(TSK_TRIG.JobId))]
	public List<TSK_TRIG> TriggersWithGhost { get; set; }
	/// <summary>The live (non-ghost) triggers: the same objects as in TriggersWithGhost.</summary>
	[SugarColumn(IsIgnore = true)]
	public List<TSK_TRIG> Triggers => TriggersWithGhost?.Where(q => !q.GHOST_ROW).ToList();
}

/// <summary>A job's trigger; the time columns follow Sundial's trigger, which is copied onto it.</summary>
public class TSK_TRIG : DbEntity {
	/// <summary>Stored status: Sundial's trigger status, or one of these; 3 is read back as paused.</summary>
	public enum Statuss { RUNNING = 2, STOP = 3 }
	public string JobId { get; set; }
	/// <summary>The period in minutes (Sundial jobs) or the TrigArgs JSON (FluentScheduler jobs).</summary>
	public string Args { get; set; }
	public int Status { get; set; }
	public DateTime? StartTime { get; set; }
	public DateTime? EndTime { get; set; }
	public DateTime? LastRunTime { get; set; }
	public DateTime? NextRunTime { get; set; }
	public DateTime? UpdatedTime { get; set; }
	public long NumberOfRuns { get; set; }
	public long ElapsedTime { get; set; }
	public bool GHOST_ROW { get; set; }
}

/// <summary>One run of a job.</summary>
public class TSK_LOG : DbEntity {
	public string JobId { get; set; }
	public string TriggerType { get; set; }
	public string AssemblyName { get; set; }
	public string Args { get; set; }
	public string Operation { get; set; }
	public string Status { get; set; }
	public DateTime? StartTime { get; set; }
	public DateTime? EndTime { get; set; }
	public long ElapsedTime { get; set; }
	public string Remark { get; set; }
}

/// <summary>The schedule of a FluentScheduler job, kept as JSON in TSK_TRIG.Args.</summary>
public class TrigArgs {
	public enum RunType { RunNow, RunOnceAt, Once, Every }
	/// <summary>The unit of ToRunEvery. InterfaceServiceNew schedules with Millisecond to Month;
	/// TigerJobBase reads the Every* members (EveryHour counts milliseconds, EveryminuteS seconds).</summary>
	public enum EveryType { Millisecond, Second, Minute, Hour, EveryDay, EveryWeek, Weekday, Month, EveryHour, EveryminuteS, EveryMinute, EveryMonday, EverySaturday, EveryMonth }
	public RunType runType { get; set; }
	public EveryType Type { get; set; }
	public int ToRunEvery { get; set; }
	public int ToRunOnceIn { get; set; }
	public DateTime ToRunOnceAtDt { get; set; }
	public int NowAddMinutes { get; set; }
	public int Days { get; set; }
	public int Hours { get; set; }
	public int Minutes { get; set; }
	/// <summary>Hours the fetch window starts before the last run (0: none).</summary>
	public int Interval { get; set; }
	public string ByInterval { get; set; }
	public string NonReentrant { get; set; }
}

public class TskJobParam {
	public string JobName { get; set; }
	/// <summary>Minutes.</summary>
	public int Period { get; set; }
	public string Remark { get; set; }
}

public class FluentJobParam {
	public string JobName { get; set; }
	/// <summary>The job class name (TSK_JOB.JobType).</summary>
	public string DataType { get; set; }
	public string AssemblyName { get; set; }
	public string Remark { get; set; }
	public TrigArgs Args { get; set; }
}

public class TskJobInput {
	public bool result { get; set; }
	public U9C_Base_Input input { get; set; }
}

/// <summary>A time window ("yyyy-MM-dd HH:mm:ss") to fetch from U9C.</summary>
public class U9C_Base_Input {
	public string startTime { get; set; }
	public string endTime { get; set; }
}
