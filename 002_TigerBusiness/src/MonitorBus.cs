/*
 * Owns one shared instance of each monitor and starts or stops them together. The instances are
 * static, so every MonitorBus object and every GetClientMonitor call hand out the same monitors.
 * StartMonitors starts the transaction, database and client monitors in that order and prints a
 * console line after each one. StopMonitors stops them in the same order.
 */
using System;
using Tiger.IBusiness;

namespace Tiger.Business
{
    public class MonitorBus : IMonitorBus
    {
        public static TransactionMonitor WMSTransactionMonitor = new TransactionMonitor();//事务监视器
        public static ClientMonitor ClientMonitor = new ClientMonitor();//客户端监视器
        public static DbMonitor DbMonitor = new DbMonitor();//数据库监视器

        public IClientMonitor GetClientMonitor() => ClientMonitor;

        /// <summary>
        /// 后台启动所有监控器
        /// </summary>
        public void StartMonitors()
        {
            //事务监控
            WMSTransactionMonitor.Start();
            Rhea.Common.ConsoleExt.WriteLine("Start Transaction Monitoring Thread..........", ConsoleColor.Yellow);
            //数据库监控
            DbMonitor.Start();
            Rhea.Common.ConsoleExt.WriteLine("Start Db Monitoring Thread..........", ConsoleColor.Yellow);
            //客户端监控
            ClientMonitor.Start();
            Rhea.Common.ConsoleExt.WriteLine("Start Client Monitoring Thread..........", ConsoleColor.Yellow);
        }

        public void StopMonitors()
        {
            WMSTransactionMonitor.Stop();
            DbMonitor.Stop();
            ClientMonitor.Stop();
        }
    }
}
