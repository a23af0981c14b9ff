/*
 * Configures log4net as a process-wide logger and wraps it in a small class for writing messages.
 * Each Logger constructor sets up the root repository: given a path, it installs a size-rolling
 * UTF-8 file appender whose threshold is Debug or Error; given none, it installs a forwarding
 * appender. All Logger instances write through one static log4net logger, so the configuration is
 * global rather than per instance.
 */
using System;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Lordalix.Logging
{
    class LoggerClass
    {
        /// <summary>
        /// Setting the root level to All after configuring leaves the appender's Threshold as the
        /// only filter on which events reach the file.
        /// </summary>
        public static void ConfigureFileAppender(string logFile, log4net.Core.Level level)
        {
            // BasicConfigurator adds this appender to the root, so the appenders of an earlier
            // Logger are closed and removed first: only the newest path and level stay active.
            log4net.LogManager.ResetConfiguration();
            log4net.Config.BasicConfigurator.Configure(GetFileAppender(logFile, level));
            ((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = log4net.Core.Level.All;
        }

        public static void ConfigureNullAppender()
        {
            // Unlike ConfigureFileAppender, this does not reset the configuration first, so a file
            // appender added by an earlier Logger stays attached to the root.
            log4net.Config.BasicConfigurator.Configure(GetNullAppender());
            ((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = log4net.Core.Level.All;
        }

        private static log4net.Appender.IAppender GetFileAppender(string logFile, log4net.Core.Level level)
        {
            PatternLayout layout = new PatternLayout("%date [%level] - %message%newline");
            layout.ActivateOptions();

            RollingFileAppender appender = new RollingFileAppender();
            appender.File = logFile;
            appender.Encoding = Encoding.UTF8;
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            // The limit is 10 * 1024 * 1024 = 10485760 bytes; past that size the file rolls over,
            // and StaticLogFileName keeps the active file named logFile.
            appender.MaxFileSize = 10 * 1024 * 1024;
            appender.StaticLogFileName = true;
            appender.AppendToFile = true;
            appender.Threshold = level;
            appender.Layout = layout;
            // MinimalLock holds the file open only while each event is written, so other processes
            // can open it between writes.
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.ActivateOptions();

            return appender;
        }

        private static log4net.Appender.IAppender GetNullAppender()
        {
            PatternLayout layout = new PatternLayout("%date [%level] - %message%newline");
            layout.ActivateOptions();

            // No appenders are attached to this ForwardingAppender, so events reaching it are not
            // passed on.
            ForwardingAppender appender = new ForwardingAppender();
            appender.Layout = layout;
            appender.ActivateOptions();

            return appender;
        }

    }

    /*
    * LogLevel
    */
    public enum LogLevel
    {
        INFO,
        DEBUG,
        WARN,
        ERROR,
        FATAL
    };


    /*
    * Logger
    */
    public class Logger
    {
        /// <summary>
        /// Being static, this one logger is shared by every Logger instance.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(LoggerClass));

        public Logger(string path = null, bool loglevel = true)
        {
            // For example, new Logger("app.log", false) sets the threshold to Error, so Info,
            // Debug and Warn write nothing while Error and Fatal are written.
            log4net.Core.Level level = loglevel ? log4net.Core.Level.Debug : log4net.Core.Level.Error;
            if (path != null)
            {
                LoggerClass.ConfigureFileAppender(path, level);
            }
            else
            {
                LoggerClass.ConfigureNullAppender();
            }
        }

        public void Release()
        {
        }

        public void Info(string text)
        {
            if (_log != null)
            {
                _log.Info(text);
            }
        }

        public void Debug(string text)
        {
            if (_log != null)
            {
                _log.Debug(text);
            }
        }

        public void Warn(string text)
        {
            if (_log != null)
            {
                _log.Warn(text);
            }
        }

        public void Error(string text)
        {
            if (_log != null)
            {
                _log.Error(text);
            }
        }

        public void Error(string text, Exception e)
        {
            if (_log != null)
            {
                _log.Error(text, e);
            }
        }

        public void Fatal(string text)
        {
            if (_log != null)
            {
                _log.Fatal(text);
            }
        }

        public void Fatal(string text, Exception e)
        {
            if (_log != null)
            {
                _log.Fatal(text, e);
            }
        }
    }
}
