/*
 * Adapts the logging contract to a TraceSource, mapping Debug, Info, Warn and Error to the
 * Verbose, Information, Warning and Error event types.
 */
using System.Diagnostics;

namespace AgentCommon
{
    public class TraceLogger: ILog
    {
        private readonly TraceSource traceSource;

        public TraceLogger() { }
        public TraceLogger(TraceSource traceSource)
        {
            this.traceSource = traceSource;
        }

        #region ILog Members

        private void Log(string str, TraceEventType eventType)
        {
            // Every message is traced with event id 0, so levels are told apart only by event
            // type.
            traceSource.TraceEvent(eventType, 0, str);
        }

        public void Debug(string str)
        {
            Log(str, TraceEventType.Verbose);
        }

        public void DebugFormat(string str, params string[] args)
        {
            // Each Format variant builds the message with string.Format first, which throws
            // FormatException when a placeholder index exceeds the arguments, then passes it to
            // the plain method.
            Debug(string.Format(str, args));
        }


        public void Info(string str)
        {
            Log(str, TraceEventType.Information);
        }

        public void InfoFormat(string str, params string[] args)
        {
            Info(string.Format(str, args));
        }


        public void Warn(string str)
        {
            Log(str, TraceEventType.Warning);
        }

        public void WarnFormat(string str, params string[] args)
        {
            Warn(string.Format(str, args));
        }


        public void Error(string str)
        {
            Log(str, TraceEventType.Error);
        }

        public void ErrorFormat(string str, params string[] args)
        {
            Error(string.Format(str, args));
        }

        #endregion
    }
}
