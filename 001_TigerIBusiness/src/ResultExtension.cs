/*
 * Extension methods that record an exception on a Result or Result<T>, log it to the default
 * logger at Fatal level and return the result passed in, so calls can be chained. Each overload
 * taking a data argument first stores it in result.Data and then delegates to the matching
 * overload without it, so data is set before the exception is recorded. Locale messages are logged
 * through their Default() text, while string messages go to the logger exactly as given.
 */
using Rhea.Common;
using System;

namespace Tiger.IBusiness
{
    public static class ResultExtension
    {
        public static Result<T> CatchExceptionWithLog<T>(this Result<T> result, Exception ex, Locale localeMsg, T data)
        {
            result.Data = data;
            return result.CatchExceptionWithLog(ex, localeMsg);
        }

        public static Result<T> CatchExceptionWithLog<T>(this Result<T> result, Exception ex, Locale localeMsg)
        {
            // The exception is recorded on the result before it is logged, so the returned result
            // already carries the failure.
            result.CatchException(ex, localeMsg);
            Logger.Default.Fatal(ex, localeMsg.Default());
            return result;
        }

        public static Result<T> CatchExceptionWithLog<T>(this Result<T> result, Exception ex, string msg, T data)
        {
            result.Data = data;
            return result.CatchExceptionWithLog(ex, msg);
        }

        public static Result<T> CatchExceptionWithLog<T>(this Result<T> result, Exception ex, string msg = default)
        {
            result.CatchException(ex, msg);
            Logger.Default.Fatal(ex, msg);
            return result;
        }

        public static Result CatchExceptionWithLog(this Result result, Exception ex, Locale localeMsg, object data)
        {
            result.Data = data;
            return result.CatchExceptionWithLog(ex, localeMsg);
        }

        public static Result CatchExceptionWithLog(this Result result, Exception ex, Locale localeMsg)
        {
            result.CatchException(ex, localeMsg);
            Logger.Default.Fatal(ex, localeMsg.Default());
            return result;
        }

        public static Result CatchExceptionWithLog(this Result result, Exception ex, string msg, object data)
        {
            result.Data = data;
            return result.CatchExceptionWithLog(ex, msg);
        }

        /// <summary>
        /// msg defaults to null and is passed unchanged to both CatchException and the logger.
        /// </summary>
        public static Result CatchExceptionWithLog(this Result result, Exception ex, string msg = default)
        {
            result.CatchException(ex, msg);
            Logger.Default.Fatal(ex, msg);
            return result;
        }
    }
}
