/*
 * Adds extension methods on the till's ILog for debug lines: start and finish lines named after
 * the calling member, message and value pairs, and errors. Everything except the errors is written
 * at Info level.
 */
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.PiggyPlugin.Extensions
{
    /// <summary>
    /// Debug lines written through the till's log.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// When the argument is left out, CallerMemberName fills method with the caller's member
        /// name, so log.StartMethod() inside Pay logs "Pay: start".
        /// </summary>
        public static void StartMethod(this ILog log, [CallerMemberName] string method = null)
        {
            log.Info($"{method}: start");
        }

        public static void FinishMethod(this ILog log, [CallerMemberName] string method = null)
        {
            log.Info($"{method}: finish");
        }

        public static void DebugInfo(this ILog log, string message, object value)
        {
            log.Info($"{message}: {value}");
        }

        public static void DebugError(this ILog log, string message)
        {
            log.Error(message);
        }

        public static void DebugError(this ILog log, Exception exception)
        {
            // Exception.ToString gives the type, the message and the stack trace, with inner
            // exceptions included.
            log.Error(exception.ToString());
        }
    }
}
