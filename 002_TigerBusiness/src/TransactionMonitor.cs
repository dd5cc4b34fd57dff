/*
 * Closes idle or finished transactions on a background WhileThread that Start creates and Stop
 * halts. Each call to TransactionMonitoring locks BizContext.TransactionDic and picks out
 * transactions that have been idle longer than ApiConfig.Transaction_TimeoutHours or are flagged
 * IsFinished. It calls Close(false) on each of them, so no history log is written. Close disposes
 * the transaction, which removes it from that same dictionary. The thread then sleeps ten minutes
 * outside the lock.
 */
using Rhea.Common;
using Rhea.Common.Interface;
using System;
using System.Linq;
using System.Threading;
using Tiger.IBusiness;

namespace Tiger.Business
{
    public class TransactionMonitor : ITigerMonitor
    {
        public String Id { get; set; } = Guid.NewGuid().ToString("N");
        public String Tag { get; set; } = "WMSTransactionMonitor";
        public String Name { get; set; } = "WMSTransactionMonitor";
        public Boolean IsRunning { get; set; }

        /// <summary>
        /// Null until Start runs; Stop allows for that with a null-conditional call.
        /// </summary>
        private WhileThread TransactionMonitorThread;
        /// <summary>
        /// 启动监控线程
        /// </summary>
        public void Start()
        {
            try
            {
                TransactionMonitorThread = new WhileThread(TransactionMonitoring);
                TransactionMonitorThread.Start();
                Logger.Default.Info($"Start Transaction Monitoring Thread");
            }
            catch (Exception ex)
            {
                Logger.Console.Fatal(ex, $"Start Transaction Monitoring Thread Exception");
            }
        }
        /// <summary>
        /// 停止监控线程
        /// </summary>
        public void Stop()
        {
            try
            {
                TransactionMonitorThread?.Stop();
                Logger.Console.Info($"Stop Transaction Monitoring Thread");
            }
            catch (Exception ex)
            {
                Logger.Console.Fatal(ex, $"Stop Transaction Monitoring Thread Exception");
            }
        }
        /// <summary>
        /// 监控已超时的事务
        /// </summary>
        private void TransactionMonitoring()
        {
            lock (BizContext.TransactionDic)
            {
                try
                {
                    // Finished transactions are closed regardless of age. Idle time counts from
                    // LastActionTime, which NewTransaction sets and AddHistory refreshes.
                    var timeoutKeys = BizContext.TransactionDic.Where(q => (DateTime.Now - q.Value.LastActionTime).TotalHours > ApiConfig.Transaction_TimeoutHours || q.Value.IsFinished).Select(q => q.Key);
                    if (timeoutKeys.Count() > 0)
                    {
                        foreach (var key in timeoutKeys)
                        {
                            try
                            {
                                // Dispose takes the lock on TransactionDic again from this same
                                // thread. C# locks are reentrant, so this does not deadlock.
                                BizContext.TransactionDic[key].Close(false);
                            }
                            catch (Exception ex)
                            {
                                // A failure in one Close is logged and the loop goes on to the
                                // next key.
                                Logger.Console.Fatal(ex, $"删除超时的Transaction[{key}]({BizContext.TransactionDic[key].GetType().FullName})异常");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Console.Fatal(ex, "事务监控线程异常");
                }
            }
            // 10 * 60 * 1000 = 600,000 ms. Sleeping after the lock block lets Dispose calls from
            // other threads take the lock during the wait.
            Thread.Sleep(10 * 60 * 1000);//每十分钟扫描一次
        }
    }
}
