/*
 * Writes log4net messages at five levels through one named logger, formatting each as "[context]
 * [message]". The static constructor configures log4net once from Logging.config under the host
 * path before any logging call.
 */
using System.IO;
using log4net;
using log4net.Config;
using uFdiDtm.Implementation.Common;

namespace uFdiDtm.Host.Logging
{
    internal class Logger
    {
        private const string LoggerName = "uFdiDtm.Host";

        /// <summary>
        /// Runs once, before the first logging call, so configuration is in place when messages are
        /// written.
        /// </summary>
        static Logger()
        {
            Init();
        }

        internal static void LogDebug(string context, string message)
        {
            ILog logger = LogManager.GetLogger(LoggerName);
            // The level check skips the string formatting when Debug output is disabled; the other
            // methods follow the same pattern.
            if (logger.IsDebugEnabled)
            {
                logger.Debug(string.Format("[{0}] [{1}]", context, message));
            }
        }

        internal static void LogError(string context, string message)
        {
            ILog logger = LogManager.GetLogger(LoggerName);
            if (logger.IsErrorEnabled)
            {
                logger.Error(string.Format("[{0}] [{1}]", context, message));
            }
        }

        internal static void LogFatal(string context, string message)
        {
            ILog logger = LogManager.GetLogger(LoggerName);
            if (logger.IsFatalEnabled)
            {
                logger.Fatal(string.Format("[{0}] [{1}]", context, message));
            }
        }

        internal static void LogInfo(string context, string message)
        {
            ILog logger = LogManager.GetLogger(LoggerName);
            if (logger.IsInfoEnabled)
            {
                logger.Info(string.Format("[{0}] [{1}]", context, message));
            }
        }

        internal static void LogWarn(string context, string message)
        {
            ILog logger = LogManager.GetLogger(LoggerName);
            if (logger.IsWarnEnabled)
            {
                logger.Warn(string.Format("[{0}] [{1}]", context, message));
            }
        }

        private static void Init()
        {
            string traceFile = Path.Combine(PathUtility.GetUFdiDtmHostPath, "Logging", "Logging.config");
            // When the file is missing, no configuration is applied here.
            if (File.Exists(traceFile))
            {
                // ConfigureAndWatch also reloads the settings whenever the file changes, without
                // restarting the host.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(traceFile));
            }
        }
    }
}
