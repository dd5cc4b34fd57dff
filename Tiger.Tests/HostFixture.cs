using Autofac;
using Microsoft.Extensions.Configuration;
using Tiger.Business;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tiger.Tests;

/// <summary>
/// Starts the business layer once, as the host does, against the MariaDB of db/mariadb.sh
/// (Databases__Main__ConnectionString in the environment points it at another database).
/// </summary>
public class HostFixture : IDisposable {
	public IContainer Container { get; private set; }
	public IConfiguration Configuration { get; }

	public HostFixture() {
		Configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
			.AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
		Container = Host.Program.Start(Configuration);
	}

	public T Resolve<T>() => Container.Resolve<T>();

	public void Restart() {
		Host.Program.Stop(Container);
		Container = Host.Program.Start(Configuration);
	}

	/// <summary>Empties the tables a test writes, so each test starts from what it inserts.</summary>
	public static void Clear(params string[] tables) {
		foreach (var table in tables) Biz.Db.Ado.ExecuteCommand($"DELETE FROM `{table}`");
	}

	public void Dispose() => Host.Program.Stop(Container);
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
