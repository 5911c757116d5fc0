/*
 * Appends one formatted line per message to a log file named after the current day in the
 * application's base directory. A static lock serializes the appends within the process, so
 * concurrent callers do not interleave lines.
 */
using System;
using System.IO;

namespace Common.Log
{
    public static class LogHelper
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 写一行日志到程序目录下当天的日志文件
        /// </summary>
        public static void WriteLog(MsgInfo msg)
        {
            DateTime now = DateTime.Now;
            string path = Path.Combine(AppContext.BaseDirectory, now.ToString("yyyy-MM-dd") + ".log");
            string line = $"{now:HH:mm:ss.fff} [{msg.ErrLevel}] {msg.Caption}: {msg.Content}{Environment.NewLine}";
            lock (locker)
            {
                File.AppendAllText(path, line);
            }
        }
    }
}
