/*
 * Configures NLog for the installer and hands out loggers named after the calling class. Init
 * applies the console and file targets.
 */
using NLog;

namespace Installer.Services
{
    static class LoggerService
    {
        /// <summary>
        /// CaminhoPadrao returns a path ending in a backslash, so "logs\\installer.log" joins
        /// cleanly. The path is computed once, on first use of this class.
        /// </summary>
        public static readonly string LOG_FILE_PATH = ConfiguracaoService.CaminhoPadrao() + "logs\\installer.log";

        public static void Init()
        {
            var config = new NLog.Config.LoggingConfiguration();

            var layout = @"${date:format=yyyy-MM-dd HH\:mm\:ss} | ${level:uppercase=true} | ${logger} | ${message:withexception=true}";

            // Step 2. Create targets and add them to the configuration 
            var logfile = new NLog.Targets.FileTarget("logfile")
            {
                FileName = LOG_FILE_PATH,
                MaxArchiveFiles = 20,
                ArchiveEvery = NLog.Targets.FileArchivePeriod.Day,
                Layout = layout
            };

            var logconsole = new NLog.Targets.ConsoleTarget("logconsole") { Layout = layout };

            // Step 3. Define rules
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logconsole, "*");
            // Debug messages reach only the console; the file gets Info and above.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, logfile, "*");

            // Step 4. Activate the configuration
            LogManager.Configuration = config;
        }

        public static NLog.ILogger GetLogger<T>()
        {
            // The short type name is used, so two classes with the same name in different
            // namespaces share one logger.
            return LogManager.GetLogger(typeof(T).Name);
        }

        public static NLog.ILogger GetLogger<T>(T caller)
        {
            // The argument only lets the compiler infer T; its value is ignored.
            return GetLogger<T>();
        }
    }
}
