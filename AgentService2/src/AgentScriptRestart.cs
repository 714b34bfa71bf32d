using System.Diagnostics;

namespace AgentService2
{
    /// <summary>
    /// Ends the agent's process with exit code 100, which the service manager's recovery answers
    /// with a restart; plugin processes left behind are killed at the next start.
    /// </summary>
    class AgentScriptRestart : IAgentScript
    {
        public void Run(string parameters)
        {
            Program.traceSource.TraceEvent(TraceEventType.Information, 0, "Restarting agent");
            Program.traceSource.Flush();
            System.Environment.Exit(100);
        }
    }
}
