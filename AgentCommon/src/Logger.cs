/*
 * Writes log lines to the console, filtered by a numeric LogLevel: debug is 0, info 1, warn 2 and
 * error 3, and messages below LogLevel are dropped. With URL escaping on, which the parameterless
 * constructor selects, each line goes to standard output percent-encoded behind a fixed prefix, so
 * embedded newlines stay on one line. Otherwise each line goes to standard error, prefixed with
 * the local time in round-trip format.
 */
using System;

namespace AgentCommon {
    /// <summary>
    /// Rudimentary logger to be used in environments that produce output that is collected and written to disk.
	/// Such as Amazon Lambda, or an Azure worker.
    /// </summary>
    public class Logger : ILog
    {
        readonly bool urlEscape = false;

        public int LogLevel { get; set; }

        public Logger()
        {
            this.urlEscape = true;
        }

        public Logger(bool urlEscape)
        {
            this.urlEscape = urlEscape;
        }

        void Log(string str, int logLevel)
        {
            if (logLevel < this.LogLevel) return;

            if(urlEscape)
                Console.WriteLine("debuglogurlescape "+Uri.EscapeDataString(str));
            else
                Console.Error.WriteLine(DateTime.Now.ToString("o")+" - "+str);
        }

        //ILog
        public void Debug(string str)
        {
            Log(str, 0);
        }

        public void DebugFormat(string str, params string[] args)
        {
            // Checks the level before formatting, so suppressed messages skip the String.Format
            // cost.
            if (LogLevel <= 0)
            Debug(String.Format(str, args));
        }

        public void Info(string str)
        {
            Log(str, 1);
        }

        public void InfoFormat(string str, params string[] args)
        {
            if (LogLevel <= 1)
            Info(String.Format(str, args));
        }

        public void Warn(string str)
        {
            Log(str, 2);
        }

        public void WarnFormat(string str, params string[] args)
        {
            if (LogLevel <= 2)
                Warn(String.Format(str, args));
        }

        public void Error(string str) 
        {
            Log(str, 3);
        }

        public void ErrorFormat(string str, params string[] args)
        {
            if (LogLevel <= 3)
            Error(String.Format(str, args));
        }

    }
}
