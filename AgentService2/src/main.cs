/*
 * Registers a Windows service whose start and stop callbacks hand off to Program.Run and
 * Program.Shutdown. It also declares ProcessTiming, which holds a stopwatch and the last measured
 * duration.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using AgentCommon;
using System.Security.Cryptography;
using Newtonsoft.Json;//for parsing JSON



namespace AgentService2
{
    public class ProcessTiming
    {
        public Stopwatch Stopwatch { get; set; }
        public TimeSpan LastTiming { get; set; }
        public ProcessTiming()
        {
            // Stopwatch starts null and LastTiming starts at zero, so a reader must check for null
            // before using the stopwatch.
            Stopwatch = null;
            LastTiming = TimeSpan.Zero;
        }
    }

    class AgentService : ServiceBase
    {
        public AgentService()
        {
            ServiceName = "CydetroAgentService";
        }

        protected override void OnStart(string[] args)
        {
            Program.Run();
        }

        protected override void OnStop()
        {
            Program.Shutdown();
        }
    }
}
