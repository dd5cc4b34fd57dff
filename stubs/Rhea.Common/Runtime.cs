// Stand-in for the maker's framework (Rhea.Common): background loops, fire-and-forget work, coloured console output, configuration.
using Microsoft.Extensions.Configuration;

namespace Rhea.Common;

/// <summary>Runs its action over and over on a background thread, from Start until Stop.</summary>
public class WhileThread {
	readonly Action action;
	Thread thread;
	CancellationTokenSource cts;

	public WhileThread(Action action) => this.action = action;

	public void Start() {
		var token = (cts = new CancellationTokenSource()).Token;
		thread = new Thread(() => {
			while (!token.IsCancellationRequested) {
				try {
					action();
				} catch (ThreadInterruptedException) {
				} catch (Exception ex) {
					ConsoleExt.WriteLine($"WhileThread {action.Method.Name}: {ex}", ConsoleColor.Red);
				}
			}
		}) { IsBackground = true, Name = action.Method.Name };
		thread.Start();
	}

	public void Stop() {
		cts?.Cancel();
		// The monitors sleep minutes to a day between rounds: wake the loop so it ends now, or, if it
		// is still in its round, as soon as it goes to sleep.
		thread?.Interrupt();
	}
}

public static class Work {
	/// <summary>Runs the action on the thread pool without waiting for it.</summary>
	public static void DoAsync(Action action) => Task.Run(action);
}

public static class ConsoleExt {
	static readonly object gate = new();

	public static void WriteLine(string value, ConsoleColor color) {
		lock (gate) {
			Console.ForegroundColor = color;
			Console.WriteLine(value);
			Console.ResetColor();
		}
	}
}

public static class RheaConfig {
	public static IConfiguration Configuration { get; private set; }
	public static string DB_ModelAssembly => Configuration?["DB_ModelAssembly"] ?? "Tiger.Model";

	public static void InitConfig(IConfiguration configuration) => Configuration = configuration;
}
