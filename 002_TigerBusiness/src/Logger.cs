/*
 * Exposes the named NLog loggers of Tiger.IBusiness.Logger under the same names, so code in this
 * namespace can write Logger.Interface and the like; each property forwards on every access.
 */
using Rhea.Common;
using NLog;
using Tiger.IBusiness;

namespace Tiger.Business
{
    /// <summary>
    /// 记录系统日志
    /// </summary>
    public class Logger
    {
        public static NLog.Logger Default => IBusiness.Logger.Default;
        public static NLog.Logger Http => IBusiness.Logger.Http;
        public static NLog.Logger Console => IBusiness.Logger.Console;
        public static NLog.Logger NoCaller => IBusiness.Logger.NoCaller;
        public static NLog.Logger Scheduler => IBusiness.Logger.Scheduler;
        public static NLog.Logger Interface => IBusiness.Logger.Interface;
        public static NLog.Logger Shelf => IBusiness.Logger.Shelf;
    }
}
