/*
 * Checks host start-up and shutdown, and how the container resolves services, against a shared
 * host fixture. The first test seeds one code rule, one parameter in one group, a job with a
 * trigger and an offline client. It then restarts the host with console output captured and reads
 * the start log, the client list and the FluentScheduler schedules. After Host.Program.Stop it
 * reads only the log written since. Its finally block restores the console and restarts the host
 * without the job rows.
 */
using FluentScheduler;
using Rhea.Common;
using Tiger.Business;
using Tiger.IBusiness;
using Tiger.Model;
using Xunit;

namespace Tiger.Tests;

/// <summary>A FluentScheduler job that InterfaceServiceNew.AddJobsFromDB finds as "Tiger.Tests.StartJob,Tiger.Tests".</summary>
public class StartJob : ITJob {
	public string Id { get; set; }
	public string Tag { get; set; }
	public string Name { get; set; }
	/// <summary>
	/// Execute stays empty because the test checks only that a schedule named StartJob exists,
	/// never that it ran.
	/// </summary>
	public void Execute() { }
}

[Collection("host")]
public class StartTests(HostFixture host) {
	[Fact]
	public async Task StartLoadsCachesRunsMonitorsAndJobsAndStopStopsThem() {
		HostFixture.Clear("BAS_CODE_DTL", "BAS_CODE_RULE", "SYS_PARAM", "SYS_PARAMGROUP", "TSK_TRIG", "TSK_JOB");
		var rule = new BAS_CODE_RULE { RULE_CODE = "R1" };
		Biz.Db.Insertable(rule).ExecuteCommand();
		Biz.Db.Insertable(new BAS_CODE_DTL { RULE_ID = rule.ID }).ExecuteCommand();
		Biz.Db.Insertable(new SYS_PARAMGROUP { PRMG_CODE = "G1" }).ExecuteCommand();
		Biz.Db.Insertable(new SYS_PARAM { PRMG_CODE = "G1", PARAM_CODE = "P1" }).ExecuteCommand();
		var job = new TSK_JOB { JobName = "StartJob", JobType = nameof(StartJob), AssemblyName = "Tiger.Tests" };
		Biz.Db.Insertable(job).ExecuteCommand();
		Biz.Db.Insertable(new TSK_TRIG { JobId = job.ID, Args = "{\"runType\":3,\"Type\":3,\"ToRunEvery\":1}" }).ExecuteCommand();
		// An offline client stays listed until the client monitor's first scan drops it.
		await MonitorBus.ClientMonitor.Heartbeat(new Client { Id = "c1", HeartbeatRate = 0 }, "10.0.0.1:5");

		var console = Console.Out;
		var output = new StringWriter();
		// Synchronized wraps the writer so that monitor threads and the test can write and read it
		// at the same time.
		Console.SetOut(TextWriter.Synchronized(output));
		try {
			host.Restart();
			// Polls at most 50 times 100 ms, about five seconds, until the client list is empty
			// and both cache messages have appeared; on timeout the asserts below report what is
			// missing.
			for (var i = 0; i < 50 && (MonitorBus.ClientMonitor.OnlineClients.Count > 0 || !output.ToString().Contains("Get SysParam") || !output.ToString().Contains("Get CodeRule")); i++) await Task.Delay(100);
			var started = output.ToString();
			Assert.Contains("Get CodeRule successful, total 1", started);
			Assert.Contains("Get SysParam successful, total 1 params in 1 groups", started);
			Assert.Contains("Start Transaction Monitoring Thread", started);
			Assert.Contains("Start Db Monitoring Thread", started);
			Assert.Contains("Start Client Monitoring Thread", started);
			Assert.Contains("Start Interface Service", started);
			Assert.Empty(MonitorBus.ClientMonitor.OnlineClients);
			Assert.Contains(JobManager.AllSchedules, s => s.Name == "StartJob");
			Assert.Empty(BizContext.InterfaceService.GetJobs()); // the Sundial factory was handed on

			Host.Program.Stop(host.Container);
			// Slicing after the start text keeps start messages from satisfying the stop asserts.
			var stopped = output.ToString()[started.Length..];
			Assert.Contains("Stop CodeRule Cache Auto Update Thread", stopped);
			Assert.Contains("Stop SysParam Cache Auto Update Thread", stopped);
			Assert.Contains("Stop Client Monitoring Thread", stopped);
			Assert.Contains("Stop Transaction Monitoring Thread", stopped);
			Assert.Contains("Stop Db Monitoring Thread", stopped);
			Assert.Empty(JobManager.AllSchedules);
		} finally {
			Console.SetOut(console);
			HostFixture.Clear("TSK_TRIG", "TSK_JOB");
			host.Restart();
		}
	}

	[Fact]
	public void TestServicesComeFromTheContainer() {
		var test = host.Resolve<ITest>();
		// A newly resolved ITest gives its initial text until set replaces it.
		Assert.Equal("未赋值", test.show());
		test.set("赋值");
		Assert.Equal("赋值", test.show());
		Assert.Equal("未赋值", host.Resolve<ITest>().show()); // each resolve is a new instance
		host.Resolve<ITest_Z>().ZTest();
	}
}
