/*
 * Holds process-wide state behind IBizContext: the project name, machine code, TigerActive
 * instance, Autofac container and a registry of open transactions keyed by TransID. The instance
 * getters return static values, so every instance sees the same state. NewTransaction stamps a
 * transaction with the caller's connection details and registers it under a lock.
 */
using System;
using Rhea.Common;
using Autofac;
using Rhea.Common.Authorization.Base;
using Tiger.IBusiness;
using MySqlConnector;
using Microsoft.AspNetCore.Http;
using Tiger.Model;
using System.Linq;
using System.Collections.Generic;

namespace Tiger.Business
{
    public class BizContext : IBizContext
    {
        public string GetCurrentProject() => CurrentProject;
        public string GetMachineCode() => MachineCode;
        public ITigerActive GetTigerActive() => TigerActive;
        public static IInterfaceService InterfaceService;
        public IInterfaceService GetInterfaceService() => InterfaceService;

        /// <summary>
        /// Read from configuration on every access, not cached.
        /// </summary>
        public static string CurrentProject => BizConfig.Configuration["CurrentProject"];
        public static string _fullname = typeof(MySqlConnection).FullName;

        /// <summary>
        /// Falls back to an empty string when the CPU ID is null.
        /// </summary>
        public static string MachineCode = Hardware.CPU_ID ?? "";

        public static TigerActive TigerActive = new TigerActive();

        /// <summary>
        /// Must be assigned before DI.Resolve is used, because Resolve reads it directly.
        /// </summary>
        public static IContainer Container;
        public static Dictionary<string, ITransaction> TransactionDic = new Dictionary<string, ITransaction>();

        ///<summary>
        ///开始事务
        /// </summary>
        public static void NewTransaction(HttpContext context, ITransaction trans, bool IsUniqueInSameClient = true)
        {
            trans.RemoteAddress = $"[{context.Connection.RemoteIpAddress}]:{context.Connection.RemotePort}";
            trans.ApiHost = context.Request.Host.ToString();
            trans.LastActionTime = DateTime.Now;
            //并行的请求共用TransactionDic，读写都加锁
            lock (TransactionDic)
            {
                //删除相同客户端相同类型的未完成事务，操作完成后手动删除!
                if (IsUniqueInSameClient)
                {
                    var query = TransactionDic
                        .Where(q => !q.Value.IsFinished && q.Value.GetType() == trans.GetType() &&
                                    q.Value.RemoteAddress == trans.RemoteAddress);
                    foreach (var kv in query)
                    {
                        try
                        {
                            // Close(false) is called on each match, but the entry is not removed
                            // from the dictionary here; a failing Close is logged and the loop
                            // moves on.
                            TransactionDic[kv.Key].Close(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.Console.Fatal(ex,
                                $"删除同客户端同类型事务Transaction[{kv.Key}]({TransactionDic[kv.Key].GetType().FullName})异常");
                        }
                    }
                }

                // Dictionary.Add throws ArgumentException if this TransID is already registered.
                TransactionDic.Add(trans.TransID, trans);
            }
        }
    }
}
