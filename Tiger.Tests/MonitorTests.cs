/*
 * Tests the background monitors and the transaction registry, along with the licence, backup,
 * upgrade-tree and context services. Heartbeats feed a shared online-client list. BizContext keeps
 * transactions in a static dictionary keyed by TransID, and each transaction writes a history log.
 * Monitor threads prune both the client list and the registry. The monitors scan once when they
 * start, so tests force a scan by restarting them and then poll with Until. Tests that use
 * TransactionDic clear it first because it is shared by the whole host collection.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Rhea.Common;
using Tiger.Business;
using Tiger.IBusiness;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class MonitorTests(HostFixture host) {
	/// <summary>
	/// Every instance gets a random ID and so a distinct registry key. OtherTrans only provides a
	/// second runtime type.
	/// </summary>
	class Trans : TransactionBase { public Trans() => TransID = Guid.NewGuid().ToString("N"); }
	class OtherTrans : Trans { }

	static HttpContext Ctx(int port) {
		var c = new DefaultHttpContext();
		c.Connection.RemoteIpAddress = IPAddress.Parse("10.0.0.7");
		c.Connection.RemotePort = port;
		c.Request.Host = new HostString("api:9527");
		return c;
	}

	internal static void Until(Func<bool> done) {
		// Polls up to 50 times at 100 ms intervals, about five seconds, then asserts once more so
		// that a timeout fails.
		for (var i = 0; i < 50 && !done(); i++) Thread.Sleep(100);
		Assert.True(done());
	}

	// The monitors scan once as they start, then sleep for minutes.
	void Rescan() {
		var bus = host.Resolve<IMonitorBus>();
		bus.StopMonitors();
		bus.StartMonitors();
	}

	[Fact]
	public async Task HeartbeatAddsRefreshesAndSignsOff() {
		var monitor = host.Resolve<IMonitorBus>().GetClientMonitor();
		var id = Guid.NewGuid().ToString("N");
		var online = (Client)(await monitor.Heartbeat(new Client { Id = id, HeartbeatRate = 5 }, "10.1.1.1:4000")).Data;
		Assert.Equal(("10.1.1.1", true), (online.IP, online.IsLive));
		// Half the timeout is still inside it. The rate-0 beat must reuse the same entry, take the
		// port-less IP, mark it not live and refresh its time.
		online.LastAccessTime = DateTime.Now.AddMinutes(-ApiConfig.Client_TimeoutMinutes / 2);
		var again = await monitor.Heartbeat(new Client { Id = id, HeartbeatRate = 0 }, "10.2.2.2");
		Assert.Single(MonitorBus.ClientMonitor.OnlineClients, c => c.Id == id);
		Assert.Same(online, again.Data);
		Assert.Equal(("10.2.2.2", false), (online.IP, online.IsLive));
		Assert.True(DateTime.Now - online.LastAccessTime < TimeSpan.FromMinutes(1));
	}

	[Fact]
	public void ParallelHeartbeatsListEachClientOnce() {
		var monitor = host.Resolve<IMonitorBus>().GetClientMonitor();
		var ids = Enumerable.Range(0, 5000).Select(_ => Guid.NewGuid().ToString("N")).ToList();
		// 5000 concurrent first beats must list each client exactly once. The Where clause ignores
		// clients left by other tests.
		Parallel.ForEach(ids, id => monitor.Heartbeat(new Client { Id = id, HeartbeatRate = 5 }, "10.0.0.1:1").Wait());
		Assert.Equal(ids.Order(), MonitorBus.ClientMonitor.OnlineClients.Select(c => c.Id).Where(ids.Contains).Order());
	}

	[Fact]
	public void ClientScanDropsOfflineAndSilent() {
		var monitor = host.Resolve<IMonitorBus>().GetClientMonitor();
		Client Beat(int rate) => (Client)monitor.Heartbeat(new Client { Id = Guid.NewGuid().ToString("N"), HeartbeatRate = rate }, "10.0.0.1:1").Result.Data;
		// A rate of 0 marks a client offline, and silent is aged one minute past the timeout.
		// After a scan both are gone, but live stays.
		var (off, silent, live) = (Beat(0), Beat(5), Beat(5));
		silent.LastAccessTime = DateTime.Now.AddMinutes(-ApiConfig.Client_TimeoutMinutes - 1);
		Rescan();
		var list = MonitorBus.ClientMonitor.OnlineClients;
		Until(() => !list.Contains(off) && !list.Contains(silent));
		Assert.Contains(live, list);
	}

	[Fact]
	public void NewTransactionRecordsClientAndClosesItsOpenOne() {
		BizContext.TransactionDic.Clear();
		var (done, first, other, kept, next) = (new Trans { IsFinished = true }, new Trans(), new OtherTrans(), new Trans(), new Trans());
		// At port 5000, registering next closes first, an unfinished Trans from the same client.
		// done (finished), other (another type) and kept (port 5001) stay.
		BizContext.NewTransaction(Ctx(5000), done);
		BizContext.NewTransaction(Ctx(5000), first);
		BizContext.NewTransaction(Ctx(5000), other);
		BizContext.NewTransaction(Ctx(5001), kept);
		Assert.Equal(("[10.0.0.7]:5000", "api:9527"), (first.RemoteAddress, first.ApiHost));
		BizContext.NewTransaction(Ctx(5000), next);
		Assert.Equal(new HashSet<string> { done.TransID, other.TransID, kept.TransID, next.TransID }, BizContext.TransactionDic.Keys.ToHashSet());
		// With false as the third argument, re-registering first leaves next registered.
		BizContext.NewTransaction(Ctx(5000), first, false);
		Assert.Contains(next.TransID, BizContext.TransactionDic.Keys);
	}

	[Fact]
	public void ParallelNewTransactionsAreAllRecorded() {
		BizContext.TransactionDic.Clear();
		var all = Enumerable.Range(0, 2000).Select(_ => new Trans()).ToList();
		// 2000 parallel registrations from distinct ports must all be present, with none lost.
		Parallel.For(0, all.Count, i => BizContext.NewTransaction(Ctx(10000 + i), all[i]));
		Assert.Equal(all.Select(t => t.TransID).ToHashSet(), BizContext.TransactionDic.Keys.ToHashSet());
		BizContext.TransactionDic.Clear();
	}

	[Fact]
	public void HistoryIsSavedOnCloseAndCloseRemoves() {
		BizContext.TransactionDic.Clear();
		var (saved, plain, disposed) = (new Trans(), new Trans(), new Trans());
		foreach (var t in new[] { saved, plain, disposed }) BizContext.NewTransaction(Ctx(6000), t, false);
		var req = Ctx(6000).Request;
		req.Path = "/api/pick";
		req.HttpContext.TraceIdentifier = "trace-1";
		var action = new ApiAction<int> { Message = "picked" };
		// The history takes the request's path and trace identifier; a second call with the same
		// request counts as the same entry.
		saved.AddHistory(req, action);
		saved.LastActionTime = DateTime.MinValue;
		saved.AddHistory(req, action); // same key: dropped, but the time is refreshed
		Assert.True(DateTime.Now - saved.LastActionTime < TimeSpan.FromMinutes(1));
		// Close(true) writes Logs/Transaction/<TransID>.log and Close() writes none. Close and
		// Dispose both leave the registry empty.
		Assert.True(saved.Close(true) && plain.Close());
		disposed.Dispose();
		Assert.Empty(BizContext.TransactionDic);
		var dir = Path.Combine(AppContext.BaseDirectory, "Logs", "Transaction");
		var log = File.ReadAllText(Path.Combine(dir, saved.TransID + ".log"));
		Assert.Contains("trace-1 at ", log);
		// Two parts means "picked" appears exactly once, so the duplicate entry was not written.
		Assert.Equal(2, log.Split("picked").Length);
		Assert.False(File.Exists(Path.Combine(dir, plain.TransID + ".log")));
	}

	[Fact]
	public void TransactionScanClosesFinishedAndIdle() {
		BizContext.TransactionDic.Clear();
		var busy = new Trans();
		BizContext.NewTransaction(Ctx(7000), busy, false);
		// These are added straight to the dictionary. The scan must close the finished one and the
		// one idle an hour past the timeout, keeping busy.
		foreach (var t in new[] { new Trans { IsFinished = true, LastActionTime = DateTime.Now },
			new Trans { LastActionTime = DateTime.Now.AddHours(-ApiConfig.Transaction_TimeoutHours - 1) } })
			BizContext.TransactionDic.Add(t.TransID, t);
		Rescan();
		Until(() => BizContext.TransactionDic.Count == 1);
		Assert.Same(busy, BizContext.TransactionDic.Values.Single());
	}

	[Fact]
	public void MonitorThreadsStartAndStop() {
		// Loop threads carry their action's name (15 characters at most on Linux).
		static int Running() => Directory.GetDirectories("/proc/self/task").Count(t => {
			// Thread names are read from /proc, truncated as the existing comment says, hence
			// "ClientMonitorin".
			try { return File.ReadAllText(t + "/comm").Trim() is "DbMonitoring" or "ClientMonitorin" or "TransactionMoni"; }
			catch (IOException) { return false; } // the thread ended while the list was read
		});
		var bus = host.Resolve<IMonitorBus>();
		bus.StopMonitors();
		Until(() => Running() == 0);
		bus.StartMonitors();
		Until(() => Running() == 3); // a new thread takes its name once it runs
	}

	[Fact]
	public void LicenceRefusesAndKeepsStoredValues() {
		var active = host.Resolve<ITigerActive>();
		Assert.Same(active, host.Resolve<IBizContext>().GetTigerActive());
		// Activating with another code and verifying both fail, and the stored certification and
		// code stay unchanged.
		active.SetCertification("cert-1");
		active.SetActivationCode("code-1");
		Assert.True(active.Active("code-2").IsFailed);
		Assert.True(active.Verify().IsFailed);
		Assert.Equal(("cert-1", "code-1"), (active.GetCertification(), active.GetActivationCode()));
	}

	[Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
	public async Task BackupRunsTheScriptInItsFolder() {
		var backup = host.Resolve<IDbBackup>();
		var dir = Directory.CreateTempSubdirectory().FullName;
		var path = Path.Combine(dir, "backup.sh");
		// A missing script gives null.
		Assert.Null(await backup.ExcuteBackupBat(path));
		File.WriteAllText(path, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\necho dumped\npwd\n"); // more errors than a pipe holds
		File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		// The message holds only stdout, and the pwd output shows the script runs in its own
		// folder. The 30-second wait turns a blocked pipe into a failure instead of a hang.
		Assert.Equal($"dumped\n{dir}\n", (await Task.Run(() => backup.ExcuteBackupBat(path)).WaitAsync(TimeSpan.FromSeconds(30))).Message);
	}

	[Fact]
	public void UpgradeTreeIsRelativeWithDirectoriesFirst() {
		var root = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(root, "app", "lib"));
		File.WriteAllText(Path.Combine(root, "app", "a.txt"), "1");
		File.WriteAllText(Path.Combine(root, "app", "lib", "b.dll"), "22");
		// Nodes are named relative to Upgrade:Path. The shared configuration is restored in
		// finally.
		host.Configuration["Upgrade:Path"] = root;
		try {
			var tree = new UpgradeFileSystem(new DirectoryInfo(Path.Combine(root, "app")));
			string lib = Path.Combine("app", "lib"), a = Path.Combine("app", "a.txt");
			// Directories come first. A directory's Path is itself, while a file's Path is its
			// parent. b.dll's Length is 2, the bytes of "22".
			Assert.Equal([(true, lib, lib), (false, a, "app")], tree.ChildNodes.Select(n => (n.IsDirectory, n.FullName, n.Path)));
			var b = tree.ChildNodes[0].ChildNodes.Single();
			Assert.Equal((Path.Combine(lib, "b.dll"), lib, 2L), (b.FullName, b.Path, b.Length));
		} finally {
			host.Configuration["Upgrade:Path"] = "";
		}
	}

	[Fact]
	public void ContextNamesProjectAndMachine() {
		var context = host.Resolve<IBizContext>();
		Assert.Equal("Tiger", context.GetCurrentProject());
		// The machine code is the trimmed content of /etc/machine-id.
		Assert.Equal(File.ReadAllText("/etc/machine-id").Trim(), context.GetMachineCode());
	}
}
