/*
 * Runs a background job on a WhileThread that Start creates and Stop halts. DbMonitoring catches
 * and logs any exception from its body and then blocks its thread for a day, so each call is
 * followed by a 24-hour pause. Start and Stop log and swallow their own exceptions, so callers are
 * not told when either one fails.
 */
using Rhea.Common;
using Rhea.Common.Interface;
using System;
using System.Threading;
using Tiger.IBusiness;

namespace Tiger.Business
{
    public class DbMonitor : ITigerMonitor
    {
        public String Id { get; set; } = Guid.NewGuid().ToString("N");
        public String Tag { get; set; } = "DbMonitor";
        public String Name { get; set; } = "DbMonitor";
        public Boolean IsRunning { get; set; }

        /// <summary>
        /// Null until Start runs; Stop handles that case with a null-conditional call.
        /// </summary>
        private WhileThread DbMonitorThread;
        /// <summary>
        /// 启动监控线程
        /// </summary>
        public void Start()
        {
            try
            {
                DbMonitorThread = new WhileThread(DbMonitoring);
                DbMonitorThread.Start();
                Logger.Default.Info($"Start Db Monitoring Thread");
            }
            catch (Exception ex)
            {
                Logger.Default.Fatal(ex, $"Start Db Monitoring Thread Exception");
            }
        }
        /// <summary>
        /// 停止监控线程
        /// </summary>
        public void Stop()
        {
            try
            {
                DbMonitorThread?.Stop();
                Logger.Console.Info($"Stop Db Monitoring Thread");
            }
            catch (Exception ex)
            {
                Logger.Console.Fatal(ex, $"Stop Db Monitoring Thread Exception");
            }
        }

        /// <summary>
        /// 数据库监控
        /// </summary>
        private void DbMonitoring()
        {
            try
            {
                
            }
            catch (Exception ex)
            {
                Logger.Console.Fatal(ex, $"DbMonitoring Exception");
            }
            // 24 * 60 * 60 * 1000 = 86,400,000 ms, which is within the range of an int.
            Thread.Sleep(24 * 60 * 60 * 1000);//每天执行一次
        }
    }
}
