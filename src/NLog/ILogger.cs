/*
 * Declares a logging facade whose manager hands out loggers per caller file, each writing
 * formatted messages at six severities.
 */
namespace CalvaTo.NLog
{
    public interface ILogManager
    {
        /// <summary>
        /// The compiler supplies the calling file's path when the argument is omitted.
        /// </summary>
        ILogger GetLog([System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "");
    }

    public interface ILogger
    {
        void Trace(string text, params object[] args);
        void Debug(string text, params object[] args);
        void Info(string text, params object[] args);
        void Warn(string text, params object[] args);
        void Error(string text, params object[] args);
        void Fatal(string text, params object[] args);

    }

    public enum Level
    {
        TRACE,
        INFO,
        DEBUG,
        WARN,
        ERROR,
        FATAL
    }
}
