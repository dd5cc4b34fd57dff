/*
 * Base class for transactions that are kept in BizContext.TransactionDic under their TransID.
 * AddHistory records each API action and refreshes LastActionTime, which TransactionMonitor uses
 * to decide when a transaction has gone idle. Close can first write the transaction and its
 * history to a log file, and then it disposes the transaction. Dispose removes the entry from the
 * shared dictionary while holding a lock on that dictionary.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Rhea.Common;
using System;
using System.Collections.Generic;
using Tiger.IBusiness;

namespace Tiger.Business
{
    public abstract class TransactionBase:IDisposable,ITransaction
    {
        public String TransID { get; set; }
        public String ApiHost { get; set; }
        public String RemoteAddress { get; set; }
        public DateTime LastActionTime { get; set; }
        public bool IsFinished { get; set; }

        /// <summary>
        /// 数据线程锁
        /// </summary>
        public object TransLock { get; } = new object();

        public TransactionBase()
        {

        }


        /// <summary>
        /// Keys combine the trace identifier, the action timestamp and the request path. Entries
        /// are kept in memory and are written out only by SaveHistory.
        /// </summary>
        protected Dictionary<String, ActionHistory> ActionHistoryList = new Dictionary<string, ActionHistory>();

        /// <summary>
        /// 添加ApiAction历史记录
        /// </summary>
        public virtual void AddHistory<T>(HttpRequest request, ApiAction<T> action)
        {
            try
            {
                // Dictionary.Add throws on a duplicate key; that case lands in the catch and is
                // only logged.
                ActionHistoryList.Add($"{request.HttpContext.TraceIdentifier} at {action.Timestamp:yyyy/MM/dd HH:mm:ss.fff}: {request.Path}", action.History());
            }
            catch (Exception ex)
            {
                Logger.Default.Fatal(ex, $"添加ApiAction历史记录异常");
            }
            // Updated even when adding the entry failed, so a failed record still counts as
            // activity for the idle timeout.
            LastActionTime = DateTime.Now;
        }

        public virtual void SaveHistory()
        {
            var directory = new System.IO.DirectoryInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "Transaction"));
            if (!directory.Exists)
            {
                directory.Create();
            }
            var fileinfo = new System.IO.FileInfo(System.IO.Path.Combine(directory.FullName, $"{this.TransID}.log"));
            // Each call appends one more brace-wrapped object to the same file, so repeated saves
            // leave several objects in it.
            System.IO.File.AppendAllText(fileinfo.FullName, "{");
            System.IO.File.AppendAllText(fileinfo.FullName, "\"Transaction Data\":");
            // Json.NET serializes the object's public properties here. The protected history
            // dictionary is written separately below.
            System.IO.File.AppendAllText(fileinfo.FullName, JsonConvert.SerializeObject(this) + "\r\n");
            System.IO.File.AppendAllText(fileinfo.FullName, ",\"Transaction History\":");
            System.IO.File.AppendAllText(fileinfo.FullName, JsonConvert.SerializeObject(ActionHistoryList) + "\r\n");
            System.IO.File.AppendAllText(fileinfo.FullName, "}\r\n");
        }

        public virtual bool Close(Boolean needSaveHistoryLog = false)
        {
            if (needSaveHistoryLog)
            {
                this.SaveHistory();
            }
            this.Dispose();
            return true;
        }
        public virtual void Dispose()
        {
            // Taking the dictionary lock keeps this removal in step with other code that locks the
            // same dictionary, such as the monitor scan.
            lock (BizContext.TransactionDic)
            {
                BizContext.TransactionDic.Remove(this.TransID);
            }
        }
    }
}
