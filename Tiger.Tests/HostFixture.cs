using Autofac;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using Tiger.Business;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tiger.Tests;

/// <summary>
/// Starts the business layer once, as the host does, against the MariaDB of db/mariadb.sh
/// (Databases__Main__ConnectionString in the environment points it at another database).
/// Every table's rows are kept in temporary tables of one connection and put back when the tests end.
/// </summary>
public class HostFixture : IDisposable {
	public IContainer Container { get; private set; }
	public IConfiguration Configuration { get; }
	readonly MySqlConnection saved;
	readonly List<string> tables = [];

	public HostFixture() {
		Configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
			.AddJsonFile("appsettings.json").AddEnvironmentVariables().Build();
		saved = new MySqlConnection(Configuration["Databases:Main:ConnectionString"]);
		saved.Open();
		using (var reader = new MySqlCommand("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'", saved).ExecuteReader())
			while (reader.Read()) tables.Add(reader.GetString(0));
		Saved(table => $"CREATE TEMPORARY TABLE `saved_{table}` AS SELECT * FROM `{table}`");
		Container = Host.Program.Start(Configuration);
	}

	void Saved(Func<string, string> sql) {
		foreach (var table in tables) new MySqlCommand(sql(table), saved).ExecuteNonQuery();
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

	public void Dispose() {
		Host.Program.Stop(Container);
		Saved(table => $"DELETE FROM `{table}`; INSERT INTO `{table}` SELECT * FROM `saved_{table}`");
		saved.Dispose();
	}
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
