using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AgentService2
{
    /// <summary>
    /// A plugin module that runs as a long-lived service process; commands reach it as JSON lines
    /// on its standard input through ProcessStream.
    /// </summary>
    class PluginServiceProcess : IDisposable
    {
        public string Name { get; set; }
        public string Plugin { get; set; }
        public Process Process { get; private set; }
        public bool Started { get; private set; }
        public StreamWriter ProcessStream { get; private set; }

        public PluginServiceProcess(Process process)
        {
            Process = process;
        }

        public int ProcessId
        {
            get { return Process.Id; }
        }

        public bool IsRunning
        {
            get { return Started && !Process.HasExited; }
        }

        public void Start()
        {
            Process.Start();
            Started = true;
            ProcessStream = new StreamWriter(Process.StandardInput.BaseStream, new UTF8Encoding(false));
        }

        public void Dispose()
        {
            if (ProcessStream != null)
            {
                try
                {
                    ProcessStream.Dispose();
                }
                catch (IOException)
                {
                    // The process may already have closed its end of the pipe.
                }
            }
            Process.Dispose();
        }
    }
}
