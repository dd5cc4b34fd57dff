/*
 * Named NLog loggers: each static property asks LogManager for the logger with a fixed name on
 * every access. Each Get method returns the same logger for callers that hold a Logger instance.
 * Where each logger writes is decided by the NLog configuration rules that match these names.
 */
using System;

namespace Tiger.IBusiness
{
	public class Logger
	{
		public static NLog.Logger Default => NLog.LogManager.GetLogger("default");
		public NLog.Logger GetDefault() => Default;

		public static NLog.Logger Http => NLog.LogManager.GetLogger("http");
		public NLog.Logger GetHttp() => Http;

		public static NLog.Logger Console => NLog.LogManager.GetLogger("console");
		public NLog.Logger GetConsole() => Console;

		public static NLog.Logger NoCaller => NLog.LogManager.GetLogger("noCaller");
		public NLog.Logger GetNoCaller() => NoCaller;

		public static NLog.Logger Scheduler => NLog.LogManager.GetLogger("scheduler");
		public NLog.Logger GetScheduler() => Scheduler;

		public static NLog.Logger Interface => NLog.LogManager.GetLogger("Interface");
		public NLog.Logger GetInterface() => Interface;

		public static NLog.Logger Shelf => NLog.LogManager.GetLogger("shelf");
		public NLog.Logger GetShelf() => Shelf;
	}
}
