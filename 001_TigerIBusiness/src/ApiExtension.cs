/*
 * Extension methods that record an exception on an ApiAction through CatchException, then write it
 * at Fatal level to the default NLog logger. They return the same action, so a catch block can
 * return the result directly. Overloads that take data store it in Data first and then delegate to
 * the matching overload without data. Locale overloads log the text from localeMsg.Default(),
 * while string overloads log msg as given.
 */
using System;
using Rhea.Common;

namespace Tiger.IBusiness
{
    public static class ApiActionExtension
    {
        public static ApiAction<T> CatchExceptionWithLog<T>(this ApiAction<T> action, Exception ex, Locale localeMsg, T data)
        {
            action.Data = data;
            return action.CatchExceptionWithLog(ex,localeMsg);
        }
        public static ApiAction<T> CatchExceptionWithLog<T>(this ApiAction<T> action, Exception ex, Locale localeMsg)
        {
            action.CatchException(ex, localeMsg);
            Logger.Default.Fatal(ex, localeMsg.Default());
            return action;
        }

        public static ApiAction<T> CatchExceptionWithLog<T>(this ApiAction<T> action, Exception ex, string msg, T data)
        {
            action.Data = data;
            return action.CatchExceptionWithLog(ex,msg);
        }
        /// <summary>
        /// msg defaults to null, and that null is passed unchanged to both CatchException and the
        /// logger.
        /// </summary>
        public static ApiAction<T> CatchExceptionWithLog<T>(this ApiAction<T> action, Exception ex, string msg = null)
        {
            action.CatchException(ex, msg);
            Logger.Default.Fatal(ex, msg);
            return action;
        }

        #region Normal
        public static ApiAction CatchExceptionWithLog(this ApiAction action, Exception ex, Locale localeMsg, object data)
        {
            ((ApiAction<object>)action).Data = data;
            return action.CatchExceptionWithLog(ex,localeMsg);
        }
        public static ApiAction CatchExceptionWithLog(this ApiAction action, Exception ex, Locale localeMsg)
        {
            action.CatchException(ex, localeMsg);
            Logger.Default.Fatal(ex, localeMsg.Default());
            return action;
        }

        public static ApiAction CatchExceptionWithLog(this ApiAction action, Exception ex, string msg, object data)
        {
            ((ApiAction<object>)action).Data = data;
            return action.CatchExceptionWithLog(ex,msg);
        }
        public static ApiAction CatchExceptionWithLog(this ApiAction action, Exception ex, string msg = null)
        {
            action.CatchException(ex, msg);
            Logger.Default.Fatal(ex, msg);
            return action;
        }
        #endregion
    }

    /// <summary>
    /// ApiAction with an extra NeedInclude flag, false unless a caller sets it.
    /// </summary>
    public class ApiActionExt : ApiAction
    {
        public bool NeedInclude { get; set; } = false;
    }
}
