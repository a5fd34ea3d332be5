extern alias LoggerLib;

using System;
using System.Linq;
using BusinessLayer.Configurations;
using log4net;

namespace PACE.Common.Logging
{
    /// <summary>
    /// The program's log: every line goes to log4net, which the Logger project sets up from
    /// log4net.config the first time a line is written.
    /// </summary>
    public static class Logger
    {
        private static readonly object initLock = new object();
        private static bool initialized;
        private static ILog log;

        /// <summary>
        /// The folder the log file is written to, as Logger's ConfigInitializer set it (with a
        /// trailing backslash).
        /// </summary>
        public static string PathToLog
        {
            get
            {
                EnsureInitialized();
                return log4net.GlobalContext.Properties["PathToLog"] as string;
            }
        }

        /// <summary>
        /// The name of this run's log file, without its folder.
        /// </summary>
        public static string GetLogFileName()
        {
            EnsureInitialized();
            return GeneralConfiguration.AppLogFileName;
        }

        /// <summary>
        /// Writes a line. With arguments the message is a format string; an exception among the
        /// arguments (as the last one) is also given to log4net, so its stack trace is logged.
        /// </summary>
        public static void Log(LogLevel level, string message, params object[] args)
        {
            Exception exception = args != null && args.Length > 0 ? args[args.Length - 1] as Exception : null;
            Write(level, Format(message, args), exception);
        }

        /// <summary>
        /// Writes a line about an exception: the formatted message followed by the exception.
        /// </summary>
        public static void Log(LogLevel level, Exception exception, string message, params object[] args)
        {
            Write(level, Format(message, args), exception);
        }

        private static string Format(string message, object[] args)
        {
            if (message == null || args == null || args.Length == 0)
            {
                return message;
            }
            try
            {
                return string.Format(message, args);
            }
            catch (FormatException)
            {
                // A message that is no format string (e.g. a path with braces) is logged as it
                // is, followed by its arguments.
                return message + " " + string.Join(" ", args.Select(arg => arg == null ? string.Empty : arg.ToString()));
            }
        }

        private static void Write(LogLevel level, string message, Exception exception)
        {
            EnsureInitialized();
            switch (level)
            {
                case LogLevel.Debug:
                    log.Debug(message, exception);
                    break;
                case LogLevel.Info:
                    log.Info(message, exception);
                    break;
                case LogLevel.Warning:
                    log.Warn(message, exception);
                    break;
                case LogLevel.Error:
                    log.Error(message, exception);
                    break;
                default:
                    log.Fatal(message, exception);
                    break;
            }
        }

        private static void EnsureInitialized()
        {
            lock (initLock)
            {
                if (initialized)
                {
                    return;
                }
                initialized = true;
                try
                {
                    LoggerLib::Logger.ConfigInitializer.Initialize();
                }
                finally
                {
                    log = LogManager.GetLogger(typeof(Logger));
                }
            }
        }
    }
}
