/*
 * Declares a per-user transaction that records API actions as history, tracks its last activity
 * and finished state, and can be closed.
 */
using System;
using Microsoft.AspNetCore.Http;
using Rhea.Common;

namespace Tiger.IBusiness
{
    /// <summary>
    /// 每个用户独立一个事务对象
    /// </summary>
    public interface ITransaction
    {
        public string TransID { get; set; }

        public string ApiHost { get; set; }

        public string RemoteAddress { get; set; }

        /// <summary>
        /// Implementers expose one lock object for synchronizing work on this transaction.
        /// </summary>
        public object TransLock { get; }


        public DateTime LastActionTime { get; set; }

        public bool IsFinished { get; set; }


        public void AddHistory<T>(HttpRequest? request, ApiAction<T> action);


        public void SaveHistory();


        public bool Close(bool needSaveHistoryLog = false);
    }
}
