/*
 * Appends timestamped, level-tagged lines to one UTF-8 text file per day in a Logs folder beside
 * the application. On request it also deletes log files older than a week. The four level methods
 * all go through WriteLog, which serializes writes with a shared lock and swallows every I/O
 * error, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// 简单的文件日志服务
    /// </summary>
    public static class LogService
    {
        private static readonly string LogDirectory;
        /// <summary>
        /// Evaluated on each write from the current local date, so the first write after midnight
        /// starts a new file.
        /// </summary>
        private static string LogFileName => $"JALRELIX_V2_{DateTime.Now:yyyyMMdd}.log";
        private static string LogFilePath => Path.Combine(LogDirectory, LogFileName);
        private static readonly object LogLock = new object();

        static LogService()
        {
            // 使用应用程序根目录下的Logs文件夹
            LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

            // 确保日志目录存在
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 记录信息日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public static void Info(string message)
        {
            WriteLog("INFO", message);
        }

        /// <summary>
        /// 记录警告日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public static void Warning(string message)
        {
            WriteLog("WARN", message);
        }

        /// <summary>
        /// 记录错误日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public static void Error(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// 记录调试日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public static void Debug(string message)
        {
            WriteLog("DEBUG", message);
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <param name="message">日志消息</param>
        private static void WriteLog(string level, string message)
        {
            try
            {
                lock (LogLock)
                {
                    // Timestamp with milliseconds leads each line, so lines within one day's file
                    // read in write order.
                    string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
                    // Opens, appends and closes the file on every call; the lock keeps threads of
                    // this process from interleaving partial lines.
                    File.AppendAllText(LogFilePath, logEntry + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 清理旧日志文件（保留最近7天的日志）
        /// </summary>
        public static void CleanupOldLogs()
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                    return;

                // Compared against each file's creation time, not the date in its name, so a file
                // goes once it was created more than 7×24 hours before now.
                DateTime cutoffDate = DateTime.Now.AddDays(-7);
                string[] logFiles = Directory.GetFiles(LogDirectory, "JALRELIX_V2_*.log");

                foreach (string logFile in logFiles)
                {
                    // The per-file try lets one locked or undeletable file be skipped without
                    // stopping cleanup of the rest.
                    try
                    {
                        FileInfo fileInfo = new FileInfo(logFile);
                        if (fileInfo.CreationTime < cutoffDate)
                        {
                            File.Delete(logFile);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
