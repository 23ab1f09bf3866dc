/*
 * Static wrapper over log4net. Its static constructor configures the executing assembly's
 * repository from Settings/log4net.config under the application base directory before the first
 * call logs anything. Each method then asks log4net for the logger of the type it is given.
 */
using System;
using System.IO;
using System.Reflection;
using log4net.Config;

namespace DICommon
{
    /// <summary>
    /// Logging over log4net, configured once from Settings/log4net.config beside the library.
    /// </summary>
    public static class LogManager
    {
        static LogManager()
        {
            XmlConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetExecutingAssembly()),
                new FileInfo(Path.Combine(AppContext.BaseDirectory, "Settings", "log4net.config")));
        }

        public static void Debug(string message, Type type)
        {
            log4net.LogManager.GetLogger(type).Debug(message);
        }

        public static void Info(string message, Type type)
        {
            log4net.LogManager.GetLogger(type).Info(message);
        }

        public static void Warn(string message, Type type)
        {
            log4net.LogManager.GetLogger(type).Warn(message);
        }

        /// <summary>
        /// exception may be null, in which case only the message is logged.
        /// </summary>
        public static void Error(string message, Type type, Exception exception = null)
        {
            log4net.LogManager.GetLogger(type).Error(message, exception);
        }
    }
}
