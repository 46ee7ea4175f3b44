using System;
using System.IO;
using log4net;
using log4net.Config;

namespace Logger
{
    /// <summary>
    /// The program's log, on log4net. SetConfig reads a log4net XML file from beside the executable.
    /// </summary>
    public static class Log
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Log));

        public static void SetConfig(string configFileName)
        {
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName)));
        }

        public static void Debug(string message) => _log.Debug(message);

        public static void Info(string message) => _log.Info(message);

        public static void Warn(string message) => _log.Warn(message);

        public static void Error(string message) => _log.Error(message);
    }
}
