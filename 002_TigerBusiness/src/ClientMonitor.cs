/*
 * Keeps a list of clients known from heartbeats and drops stale ones on a background thread.
 * Heartbeat adds a client the first time its Id is seen, and on every call it refreshes that
 * client's address, live flag and access time. ClientMonitoring runs on the WhileThread that Start
 * creates. It removes entries that are marked not live or whose last access is older than
 * ApiConfig.Client_TimeoutMinutes. Stop halts that thread if Start has created it.
 */
using Rhea.Common;
using Rhea.Common.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tiger.IBusiness;

namespace Tiger.Business
{
    /// <summary>
    /// Tracks clients that send heartbeats. OnlineClients is read by the scan thread and written by
    /// Heartbeat, each under a lock on the list.
    /// </summary>
    public class ClientMonitor : IClientMonitor, ITigerMonitor
    {
        public String Id { get; set; } = Guid.NewGuid().ToString("N");
        public String Tag { get; set; } = "ClientMonitor";
        public String Name { get; set; } = "ClientMonitor";
        public Boolean IsRunning { get; set; }
        public List<Client> OnlineClients { get; set; } = new List<Client>();

        /// <summary>
        /// Created by Start and null until then, which is why Stop uses a null-conditional call.
        /// </summary>
        private WhileThread ClientMonitorThread;
        /// <summary>
        /// 启动监控线程
        /// </summary>
        public void Start()
        {
            try
            {
                ClientMonitorThread = new WhileThread(ClientMonitoring);
                ClientMonitorThread.Start();
                Logger.Default.Info($"Start Client Monitoring Thread");
            }
            catch (Exception ex)
            {
                Logger.Default.Fatal(ex, $"Start Client Monitoring Thread Exception");
            }
        }
        /// <summary>
        /// 停止监控线程
        /// </summary>
        public void Stop()
        {
            try
            {
                ClientMonitorThread?.Stop();
                Logger.Console.Info($"Stop Client Monitoring Thread");
            }
            catch (Exception ex)
            {
                Logger.Console.Fatal(ex, $"Stop Client Monitoring Thread Exception");
            }
        }
        /// <summary>
        /// 监控已超时的客户端
        /// </summary>
        private void ClientMonitoring()
        {
            lock (OnlineClients)
            {
                try
                {
                    // This query is deferred, so it is evaluated by the foreach below, still
                    // inside the lock and before RemoveAll. Example: with a 10-minute timeout, a
                    // client last seen 12 minutes ago is logged here and removed below.
                    var timeoutClient = OnlineClients.Where(q => (DateTime.Now - q.LastAccessTime).TotalMinutes > ApiConfig.Client_TimeoutMinutes);
                    foreach (var client in timeoutClient)
                    {
                        Logger.Console.Info($"Client[{client.IP}] timeout for {(DateTime.Now - client.LastAccessTime).TotalMinutes} minutes.(id: {client.Id})");
                    }

                    // Also removes clients that Heartbeat marked offline (IsLive false), even if
                    // they were seen moments ago.
                    OnlineClients.RemoveAll(q => !q.IsLive || ((DateTime.Now - q.LastAccessTime).TotalMinutes > ApiConfig.Client_TimeoutMinutes));
                }
                catch (Exception ex)
                {
                    Logger.Console.Fatal(ex, "客户端监控线程异常，重置所有客户端");
                    // On any error the whole list is emptied, so each client reappears only with
                    // its next heartbeat.
                    OnlineClients.Clear();
                }
            }
            // The pause sits outside the lock, so Heartbeat is not blocked during the 300,000 ms
            // wait.
            Thread.Sleep(5 * 60 * 1000);//每五分钟扫描一次
        }

        /// <summary>
        /// 客户端发送心跳
        /// </summary>
        public async Task<ApiAction> Heartbeat(Client client, String clientIP)
        {
            var action = new ApiAction();
            try
            {
                Client online;
                lock (OnlineClients)
                {
                    // Clients are matched by Id only. A known client keeps its stored instance,
                    // and the incoming object is not added a second time.
                    if (!OnlineClients.Any(q => q.Id == client.Id))
                    {
                        OnlineClients.Add(client);
                        Logger.Console.Info($"Client[{clientIP}] online.(id: {client.Id})");
                    }
                    online = OnlineClients.FirstOrDefault(q => q.Id == client.Id);
                }
                // These updates act on the stored instance after the lock has been released.
                online.IsLive = true;
                online.IP = (clientIP.Split(':')[0]).IsNullOrEmpty() ? clientIP : clientIP.Split(':')[0];
                online.LastAccessTime = DateTime.Now;
                // The rate is read from the incoming client, not the stored one. A rate of zero or
                // less marks the client offline, so the next scan removes it.
                if (client.HeartbeatRate <= 0)
                {
                    online.IsLive = false;
                    Logger.Console.Info($"Client[{clientIP}] offline.(id: {online.Id})");
                }
                // Data carries the stored instance, which can be a different object from the
                // argument when the Id was already online.
                action.Message = online.IP;
                action.Data = online;
            }
            catch (Exception ex)
            {
                action.CatchExceptionWithLog(ex, "客户端心跳上送异常");
            }
            return action;
        }
    }
}
