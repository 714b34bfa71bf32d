/*
 * Runs two reachability checks, on the task endpoint and on blob storage, through delegates that
 * Program holds, and packs their outcomes with the agent's guid and version into a Report that
 * serializes as JSON. RunCheck turns each check into a string: OK when the delegate returns, or
 * the exception's message when it throws, so a failing check doesn't stop the other.
 * StartDiagnosticsListener binds a loopback listener and hands it to a background thread, which
 * answers each accepted connection with a fresh report and then closes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace AgentService2
{
    /// <summary>
    /// Checks that the agent reaches its task endpoint and its storage, and hands the report to
    /// the console or to whoever connects to the diagnostics port.
    /// </summary>
    static class AgentDiagnostics
    {
        public const int DiagnosticsPort = 47031;

        /// <summary>
        /// Success marker for a check. Any other value in a Report field is the message of the
        /// exception that the check threw.
        /// </summary>
        public const string OK = "OK";

        [DataContract]
        public class Report
        {
            [DataMember]
            public string agentGuid;
            [DataMember]
            public string agentVersion;
            [DataMember]
            public string taskEndpoint;
            [DataMember]
            public string blobStorage;

            public void Serialize(Stream str)
            {
                var ser = new DataContractJsonSerializer(typeof(Report));
                ser.WriteObject(str, this);
                // Flushes so the JSON is written out before the caller closes the stream, as
                // Listen does by disposing the client.
                str.Flush();
            }
        }

        public static Report RunDiagnostics()
        {
            return new Report
            {
                agentGuid = Program.AgentGuid,
                agentVersion = Program.AgentVersion,
                taskEndpoint = RunCheck(Program.TaskDiagnostic),
                blobStorage = RunCheck(Program.BlobDiagnostic)
            };
        }

        private static string RunCheck(Action check)
        {
            try
            {
                check();
                return OK;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static void StartDiagnosticsListener()
        {
            // Bound to the loopback address, so only connections from the same machine are
            // accepted.
            var listener = new TcpListener(IPAddress.Loopback, DiagnosticsPort);
            listener.Start();
            // The thread is a background thread because its loop never returns, and it must not
            // keep the process alive at exit.
            new Thread(() => Listen(listener)) { IsBackground = true, Name = "Diagnostics" }.Start();
        }

        private static void Listen(TcpListener listener)
        {
            while (true)
            {
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        RunDiagnostics().Serialize(client.GetStream());
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    // A failed accept or write is only logged, and the loop goes on to the next
                    // connection. ThreadAbortException is left out of the filter so that an abort
                    // still ends the thread.
                    Program.traceSource.TraceEvent(TraceEventType.Warning, 0, "Diagnostics listener: " + ex.Message);
                }
            }
        }
    }
}
