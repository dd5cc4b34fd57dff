/*
 * Runs the back end as a console process. Main reads appsettings.json and then the command line,
 * so a command-line key overrides the same key in the file. Start loads NLog and the two configs,
 * registers the business types with Autofac, gives the built container back to Biz, and then
 * starts the caches, the monitors, MQTT and the services. Main then blocks until Ctrl+C, and Stop
 * shuts these down in roughly the reverse order.
 */
using Autofac;
using Microsoft.Extensions.Configuration;
using Tiger.Business;
using Tiger.Business.DbCache;
using Tiger.IBusiness;
using Tiger.IBusiness.Utility;

namespace Tiger.Host;

/// <summary>
/// Does the part of the web host that loads the business layer: configuration, logging, the
/// container, and the caches, monitors and services started and stopped around the run.
/// </summary>
public static class Program {
	/// <summary>
	/// Shared by Start, which hands it to StartServices, and Stop, which disposes it.
	/// </summary>
	static readonly Sundial.SchedulerFactory Scheduler = new();

	public static IContainer Start(IConfiguration configuration) {
		NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(AppContext.BaseDirectory, "NLog.config"));
		ApiConfig.InitConfig(configuration);
		// The language dictionary comes from a Biz.Language built directly, because the container
		// does not exist yet at this step.
		BizConfig.InitConfig(configuration, new Biz.Language().GetDictionary());

		var builder = new ContainerBuilder();
		builder.RegisterType<Biz>().As<IBiz, ILogin, ISystem>();
		builder.RegisterType<Biz.Route>().As<IRoute>();
		builder.RegisterType<Biz.Language>().As<ILanguage>();
		// Single instances, so the cache resolved here to be started is the same object Stop
		// resolves to stop.
		builder.RegisterType<CodeRuleCache>().As<ICodeRuleCache>().SingleInstance();
		builder.RegisterType<SysParamCache>().As<ISysParamCache>().SingleInstance();
		builder.RegisterType<ImportExcel>().As<IImportExcel>();
		builder.RegisterType<MonitorBus>().As<IMonitorBus>();
		builder.RegisterType<ServicesBus>().As<IServicesBus>();
		builder.RegisterType<DbBackup>().As<IDbBackup>();
		builder.RegisterType<BizContext>().As<IBizContext>();
		builder.RegisterInstance(BizContext.TigerActive).As<ITigerActive>();
		// InterfaceServiceNew, TestService and Test_Z come in as their interfaces through IDependency.
		builder.RegisterAssemblyTypes(typeof(Biz).Assembly).Where(t => typeof(IDependency).IsAssignableFrom(t)).AsImplementedInterfaces();
		var container = builder.Build();
		// Must follow Build: Biz receives the finished container.
		container.Resolve<IBiz>().SetContainer(container);

		container.Resolve<ICodeRuleCache>().Start();
		container.Resolve<ISysParamCache>().Start();
		container.Resolve<IMonitorBus>().StartMonitors();
		MQTTHelper.Start();
		container.Resolve<IServicesBus>().StartServices(Scheduler);
		return container;
	}

	public static void Stop(IContainer container) {
		container.Resolve<IServicesBus>().StopServices();
		(BizContext.InterfaceService as InterfaceServiceNew)?.Stop(); // the FluentScheduler jobs JobInitialize started; StopServices leaves them
		Scheduler.Dispose();
		MQTTHelper.Stop();
		container.Resolve<IMonitorBus>().StopMonitors();
		container.Resolve<ISysParamCache>().Stop();
		container.Resolve<ICodeRuleCache>().Stop();
		NLog.LogManager.Shutdown();
	}

	public static int Main(string[] args) {
		var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
			.AddJsonFile("appsettings.json").AddCommandLine(args).Build();
		var container = Start(configuration);
		// If the "Main" entry is null, the database name prints as empty.
		Console.WriteLine($"Tiger back end is up: project {BizContext.CurrentProject}, database {Biz.DataSource["Main"]?.Name}. Ctrl+C stops it.");
		var stopped = new ManualResetEventSlim();
		// Setting Cancel keeps the process alive after Ctrl+C, so Stop still runs.
		Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
		stopped.Wait();
		Stop(container);
		Console.WriteLine("Tiger back end stopped.");
		return 0;
	}
}
