/*
 * Declares a four-level logging contract in which each level takes either a finished message or a
 * composite format string filled from string arguments.
 */
namespace AgentCommon
{
    /// <summary>
    /// Trace logging.  Levels: Debug, Info, Warn, Error
    /// </summary>
    public interface ILog
    {
        void Debug(string str);
        void DebugFormat(string str, params string[] args);

        void Info(string str);
        void InfoFormat(string str, params string[] args);

        void Warn(string str);
        void WarnFormat(string str, params string[] args);

        void Error(string str);
        void ErrorFormat(string str, params string[] args);
    }
}
