/*
 * Adds one line per error, prefixed with the local time, and serialises writers inside the process
 * with a shared lock.
 */
using System;
using System.IO;
using System.Web;

namespace QuasaLia.WACommon.Log
{
    /// <summary>Appends errors to App_Data/error.log.</summary>
    public static class Logger
    {
        private static readonly object sync = new object();

        public static void WriteErrorLog(string message)
        {
            lock (sync)
            {
                File.AppendAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        public static void WriteErrorLog(Exception exp)
        {
            // ToString includes the exception type, message and stack trace, along with any inner
            // exceptions.
            WriteErrorLog(exp.ToString());
        }
    }
}
