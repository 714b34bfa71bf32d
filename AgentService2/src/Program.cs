/*
 * Runs a Windows service agent that polls a REST server for tasks, runs each task either as a
 * named in-process script or as a downloaded plugin executable, and reports status back with a
 * credentials header. Work arrives in two ways: a 30-second timer that drains the "next" task
 * queue, and a self-rearming notification loop that holds a server-sent-events or plain-text
 * connection and dispatches run, check and cancel commands. Plugin executables are fetched as
 * cabinet archives into a per-module folder, fed parameters on stdin, and have their stdout
 * scanned for escaped debug lines. Long-lived plugin services, task processes and the agent itself
 * are sampled for CPU and memory every five minutes, with over-limit processes restarted or
 * killed. Settings come from a cached agent registry key, and blob uploads use short-lived
 * signatures cached per container.
 */
using AgentCommon;
using DebugHelp;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace AgentService2
{
    /// <summary>
    /// Static host for the whole agent; every member is shared process-wide, so the tables below
    /// are locked or concurrent because timer, thread-pool and process-event callbacks reach them
    /// at the same time.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Matches process names of the form "&lt;prefix&gt;.&lt;Name&gt;Plugin-&lt;digits and
        /// dots&gt;", which is how leftover plugin service processes are recognised at startup.
        /// </summary>
        private static Regex pluginProcessRegex = new Regex(@"Cydetro\.(.+)Plugin-[\d|.]+");

        // TraceSource for logging configuration in App.config
        internal static readonly TraceSource traceSource = new TraceSource("AgentService2.Program");

        // CultureInfo for creating credentials string
        private static CultureInfo invariantCulture = CultureInfo.InvariantCulture;

        // Async Task dictionary
        private static readonly Dictionary<string, Process> TaskTable = new Dictionary<string, Process>();

        // Async Plugin Service Dictionary
        private static readonly ConcurrentDictionary<string, PluginServiceProcess> PluginServiceTable = new ConcurrentDictionary<string, PluginServiceProcess>();

        // For keeping processid to CPU usage time mappings
        private static readonly ConcurrentDictionary<int, ProcessTiming> processUsageTimings = new ConcurrentDictionary<int, ProcessTiming>();

        // lock object for sure that there is only one old process and one new process
        private static readonly object pluginServiceCreationLock = new object();

        // maximum memory measured in "Private Bytes" one of the service processes can use before restart
        private static long maxMemoryUsage = 256 * 1024 * 1024; // 256 MB

        // suffixes in ascending order (bytes, kilobytes, megabytes, gigabytes)
        private static readonly string[] units = { "B", "KB", "MB", "GB" };

        // The maximum number of task checks running at the same time
        private static int concurrentTaskLimit = 1;

        /// <summary>
        /// Caches every agent registry value by name, including values that were absent (stored as
        /// null), so later edits to the key are not seen until the process restarts.
        /// </summary>
        private readonly static Dictionary<string, string> registryCache = new Dictionary<string, string>();

        /// <summary>
        /// Agent version reported to the server
        /// </summary>
        private static readonly string _agentVersion = "ServiceAgent v" + typeof(Program).Assembly.GetName().Version;

        /// <summary>
        /// Builds the fully qualified host name once, e.g. host "srv1" with domain "corp.local"
        /// gives "srv1.corp.local"; with no domain it is just the host name, and any failure falls
        /// back to the NetBIOS machine name.
        /// </summary>
        private static readonly Lazy<string> MachineName = new Lazy<string>(() =>
        {
            // Any exception from the network query lands in the catch below and yields the plain
            // machine name instead.
            try
            {
                IPGlobalProperties prop = IPGlobalProperties.GetIPGlobalProperties();
                var machineName = prop.HostName;
                // An empty domain name means the machine is not domain-joined, so no trailing dot
                // is added.
                if (!string.IsNullOrEmpty(prop.DomainName))
                {
                    machineName += "." + prop.DomainName;
                }

                return machineName;
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        });

        /// <summary>
        /// Decided once per process and sent with every task request: true only when a vendor
        /// registry value exists and some telephony provider entry names the expected provider
        /// file.
        /// </summary>
        private static readonly Lazy<bool> IsTAPIServer = new Lazy<bool>(() =>
        {
            try
            {
                // The cheap first check; without this value the telephony provider scan is skipped
                // entirely.
                if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Shoreline Teleworks", "HQServerAddress", null) == null)
                {
                    DebugLog("Not a TAPI Server: no HQServerAddress found");
                    return false;
                }

                // Opens the 64-bit view explicitly so a 32-bit agent still sees the real telephony
                // provider list rather than the redirected one.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey providers = hklm.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Telephony\Providers"))
                {
                    foreach (string name in providers.GetValueNames())
                    {
                        // Provider entries are numbered values, so the name is matched by prefix
                        // and both sides are compared upper-cased to ignore case.
                        if (name.ToUpperInvariant().StartsWith("PROVIDERFILENAME") && ((string)providers.GetValue(name)).ToUpperInvariant() == "RPCTSPX.TSP")
                        {
                            DebugLog(@"TAPI provider found in key " + name);
                            return true;
                        }
                    }
                }

                DebugLog("Not a TAPI server: no provider key found");
                return false;
            }
            catch (Exception ex)
            {
                // Any registry failure, including a missing providers key, is logged and treated
                // as not a telephony server rather than stopping task polling.
                DebugLog(@"Unable to check registry keys for TAPI support: " + ex.Message);
                return false;
            }
        });

        /// <summary>
        /// Started on the first task request; once more than ten minutes have passed, the next
        /// request is sent without keep-alive and the clock restarts, forcing a fresh connection
        /// roughly every ten minutes.
        /// </summary>
        private static readonly Stopwatch connectionResetTime = new Stopwatch();
        public const string XHDR_Credentials = "X-Cydetro-Credentials";

        /// <summary>
        /// Set only by the console "debug" mode, which also redirects tracing to the console.
        /// </summary>
        internal static bool debugging = false;

        /// <summary>
        /// True between Run and Shutdown; plugin services are only started while it is set.
        /// </summary>
        internal static bool running = false;

        /// <summary>
        /// Fires the task queue check; its schedule is also stretched to 20 minutes when the server
        /// answers a task request with 403.
        /// </summary>
        static System.Threading.Timer TaskCheckTimer = null;
        /// <summary>
        /// One-shot timer that restarts the notification loop after errors; it is re-armed with
        /// Change rather than recreated.
        /// </summary>
        static System.Threading.Timer NotificationErrorRestartTimer = null;
        static System.Threading.Timer LogMemoryStatsTimer = null;

        /// <summary>
        /// Until this UTC time, notification requests ask only for plain text instead of an event
        /// stream.
        /// </summary>
        private static DateTime avoidSSEUntil = DateTime.MinValue;
        /// <summary>
        /// Consecutive event stream failures; reset to zero once a stream delivers its first line,
        /// and used as the exponent of the back-off.
        /// </summary>
        private static int SSEFailures = 0;

        /// <summary>
        /// Count of task check callbacks currently inside CheckTimerCallback, changed only with
        /// Interlocked so concurrent timer and notification triggers can be limited.
        /// </summary>
        private static int runningTasks = 0;

        /// <summary>
        /// Cached "username:password" string, built on first use by GetCredentials.
        /// </summary>
        private static string _credentials;
        private static string _agentGuid;
        private static string _clrVersion;

        /// <summary>
        /// Root for downloaded plugin modules, set in Main under the roaming application data
        /// folder.
        /// </summary>
        public static string DataFolder;

        /// <summary>
        /// Host name of the storage server, read from the registry with a built-in default;
        /// ModulePath and BlobEndpoint both derive from it.
        /// </summary>
        private static string CydetroStorageUrl
        {
            get { return GetRegistryString("CydetroStorageUrl") ?? "storage.vendor.example"; }
        }

        private static string ModulePath
        {
            get { return "https://" + CydetroStorageUrl + "/publicfiles/SoftwareAgentModules/net40/"; }
        }

        public static string BlobEndpoint
        {
            get { return "https://" + CydetroStorageUrl + "/"; }
        }

        /// <summary>
        /// Per-container signature cache, refreshed by GetStorageAccessSignature when an entry is
        /// missing or within 15 minutes of expiry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, StorageAccessSignature> storageAccessSignatures = new ConcurrentDictionary<string, StorageAccessSignature>();

        /// <summary>
        /// A storage signature plus the UTC time it stops being valid, computed from the local
        /// clock when it was obtained.
        /// </summary>
        sealed class StorageAccessSignature
        {
            public DateTime expiration;
            public string signature;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, then flushes the destination; the
        /// source is read from its current position and neither stream is closed.
        /// </summary>
        public static void CopyStream(Stream src, Stream dst)
        {
            byte[] buffer = new byte[4096];
            int read;

            while ((read = src.Read(buffer, 0, 4096)) > 0)
            {
                dst.Write(buffer, 0, read);
            }

            dst.Flush();
        }

        /// <summary>
        /// Logs as the agent itself, which uses child process id 0 in the "(pid) - message" prefix.
        /// </summary>
        private static void DebugLog(string msg)
        {
            DebugLog(msg, 0);
        }

        /// <summary>
        /// The child pid lets plugin output forwarded through this log be told apart from the
        /// agent's own lines.
        /// </summary>
        private static void DebugLog(string msg, int childPid)
        {
            traceSource.TraceEvent(TraceEventType.Information, 0, "({0}) - {1}", childPid, msg);
        }

        private static void EventLog(string msg)
        {
            EventLog(EventLogEntryType.Error, msg);
        }

        /// <summary>
        /// Opens a fresh event log handle per call and disposes it; the source name must already be
        /// registered on the machine for WriteEntry to succeed.
        /// </summary>
        private static void EventLog(EventLogEntryType type, string msg)
        {
            using (EventLog eventLog = new EventLog("AgentService2.Program"))
            {
                eventLog.Source = "AgentService2.Program";
                eventLog.WriteEntry(msg, type, 0, 1);
            }
        }

        /// <summary>
        /// Replaces all configured listeners with the given one and raises the level to Verbose, so
        /// debug mode sees every message regardless of App.config.
        /// </summary>
        private static void DebugTraceSource(TraceSource src, TraceListener tl)
        {
            src.Listeners.Clear();
            src.Listeners.Add(tl);
            src.Switch.Level = SourceLevels.Verbose;
        }

        private static void DebugAllTraceSources()
        {
            var consoleListener = new ConsoleTraceListener();
            DebugTraceSource(traceSource, consoleListener);
        }

        /// <summary>
        /// Reads the installed framework release number from the registry; when the value is absent
        /// the default 0 is returned, fails the range check, and the protocol setting is left
        /// alone.
        /// </summary>
        private static void ConfigureSecurityProtocol()
        {
            try
            {
                object version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0);
                if (version is int)
                {
                    var releaseCode = (int)version;
                    if (releaseCode >= 378389 && releaseCode < 393295)
                    {
                        // .NET 4.5 - 4.5.2 do not enable Tls11 and Tls12 by default, so enable them explicitly.
                        //   It will fail externally if not supported.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures only affect which TLS versions are offered, so they are logged and
                // startup continues.
                DebugLog(ex.ToString());
            }
        }

        /// <summary>
        /// Dispatches on the first argument: "diagnostics" prints a report, "diagnosticsport" runs
        /// only the diagnostics listener, "agentscript" runs one script by name, "debug" runs
        /// interactively, and anything else starts as a Windows service.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                // Ensure that the agent is more resilient to failures -- log unhandled exceptions to event log
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                // Raises the per-host connection limit to 12 so the long-held notification
                // connection, task polls, status updates and blob uploads to the same hosts do not
                // queue behind each other.
                ServicePointManager.DefaultConnectionLimit = 12;

                ConfigureSecurityProtocol();

                // Must be set before any plugin runs, since plugin folders are resolved under it.
                DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CydetroAgentService");

                // Both limits are read once at startup; the cast to int requires
                // ConcurrentTaskLimit to be stored as a DWORD, while MaxMemoryUsage may be any
                // convertible type and defaults to 256 MB.
                using (RegistryKey keyAgent = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cydetro\Agent"))
                {
                    concurrentTaskLimit = (int)keyAgent.GetValue("ConcurrentTaskLimit", 1);
                    maxMemoryUsage = Convert.ToInt64(keyAgent.GetValue("MaxMemoryUsage", maxMemoryUsage));
                };

                if (args.Length > 0 && args[0] == "diagnostics")
                {
                    var reportJson = AgentDiagnostics.RunDiagnostics();
                    reportJson.Serialize(Console.OpenStandardOutput());
                    Console.ReadLine();
                }
                else if (args.Length > 0 && args[0] == "diagnosticsport")
                {
                    AgentDiagnostics.StartDiagnosticsListener();
                    Console.ReadLine();
                }
                else if (args.Length > 0 && args[0] == "agentscript")
                {
                    // direct script execution for testing
                    var script = ComponentManager<IAgentScript>.Find(args[1]);
                    // Passes null parameters, so only scripts that tolerate no input can be tested
                    // this way.
                    script.Run(null);
                }
                else if (args.Length > 0 && args[0] == "debug")
                {
                    RunDebug();
                }
                else
                {
                    ServiceBase.Run(new AgentService());
                }

                // Reached after the service or console mode returns, so buffered trace output is
                // written before the process ends.
                traceSource.Flush();
            }
            catch (Exception ex)
            {
                // Replaces CRLF with tabs so the whole exception lands on one line of stderr.
                Console.Error.WriteLine(ex.ToString().Replace("\r\n", "\t"));
            }
        }

        /// <summary>
        /// Only records the exception and flushes the trace; the process still terminates as the
        /// runtime decides.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            traceSource.TraceData(TraceEventType.Critical, 0, e.ExceptionObject);
            traceSource.Flush();
        }

        /// <summary>
        /// Console mode: starts the same timers as the service, then reads commands until "quit";
        /// "stoprt" sends a shutdown message to two named realtime plugin services.
        /// </summary>
        private static void RunDebug()
        {
            debugging = true;
            DebugAllTraceSources();

            Run();

            string r;
            do
            {
                r = Console.ReadLine();
                if (r == "stoprt")
                {
                    try
                    {
                        WriteToPluginService("shoretelRealtime", "shutdown", null);
                        WriteToPluginService("miccRealtime", "shutdown", null);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            } while (r != "quit");

            Shutdown();
        }

        /// <summary>
        /// Starts three timers: task checks at 15 s then every 30 s, the notification loop once at
        /// 5 s (it reschedules itself), and performance logging at 15 s then every 5 minutes.
        /// </summary>
        public static void Run()
        {
            running = true;

            DebugLog(string.Format(invariantCulture, "Running as agent {0} ({1})", AgentGuid, GetRegistryString("username")));
            TaskCheckTimer = new Timer(new TimerCallback(CheckTimerCallback), null, 15000, 30000);
            NotificationErrorRestartTimer = new Timer(new TimerCallback(CheckForNotifications), null, 5000, -1);
            LogMemoryStatsTimer = new Timer(new TimerCallback(LogPerformanceStatsCallback), null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(5));
            // The diagnostics listener and orphan cleanup are best effort; a failure is written to
            // the event log without stopping the timers already started.
            try
            {
                AgentDiagnostics.StartDiagnosticsListener();
                // Kills plugin service processes left from an earlier agent run so that new
                // services do not run alongside old ones.
                CleanOrphanedPlugins();
            }
            catch (Exception ex)
            {
                EventLog(ex.ToString());
            }
        }

        /// <summary>
        /// Stops work in order: modules, timers, task processes, then plugin services, so no new
        /// tasks or services start while the old ones are being killed.
        /// </summary>
        public static void Shutdown()
        {
            running = false;
            // Watchdog that exits the process with code 100 if shutdown is still running after 45
            // seconds.
            var watchdog = new Timer(_ => Environment.Exit(100), null, 45000, Timeout.Infinite);

            DebugLog("Shutdown requested -- shutting down modules");
            ShutdownModules();
            DebugLog("Disposing timers");
            TaskCheckTimer.Dispose();
            NotificationErrorRestartTimer.Dispose();
            LogMemoryStatsTimer.Dispose();
            DebugLog("Terminating plugin tasks");
            TerminateTasks();
            DebugLog("Terminating plugin services");
            TerminatePluginServices();
            DebugLog("Shutdown complete");
            // Joining the current thread never completes, so this just pauses three seconds before
            // the watchdog is pushed back to 15 seconds from now.
            Thread.CurrentThread.Join(TimeSpan.FromSeconds(3));
            watchdog.Change(15000, Timeout.Infinite);
        }

        private static string NotificationURL
        {
            get { return GetRegistryString("notificationUrl") ?? "https://agentnotifications.vendor.example/"; }
        }

        /// <summary>
        /// Doubles the event stream back-off per failure, capped at 2^7: one failure avoids the
        /// stream for 2 minutes, three for 8, and seven or more for 128 minutes.
        /// </summary>
        private static void UpdateSSEFailure(string context)
        {
            DebugLog("Maybe we shouldn't be using SSE (" + context + ")");
            ++SSEFailures;
            avoidSSEUntil = DateTime.UtcNow.AddMinutes(Math.Pow(2, Math.Min(SSEFailures, 7)));
        }

        /// <summary>
        /// Callback for the 45-second wait on the notification request; it only acts on timeout,
        /// and a timeout while an event stream was requested counts as a stream failure before the
        /// request is aborted.
        /// </summary>
        private static void AbortRequest(object state, bool timedOut)
        {
            if (timedOut)
            {
                try
                {
                    HttpWebRequest request = state as HttpWebRequest;
                    if (request != null)
                    {
                        // Accept holds the value set in CheckForNotifications, so this tells
                        // whether the timed-out request asked for an event stream.
                        if (request.Accept.Contains("text/event-stream"))
                        {
                            UpdateSSEFailure("timeout waiting for response");
                        }
                        request.Abort();
                    }
                }
                catch (Exception ex)
                {
                    DebugLog(ex.Message);
                }
            }
        }

        /// <summary>
        /// Starts one asynchronous notification request; the loop continues from
        /// EndNotificationCheck, which calls back here immediately on success or schedules the
        /// restart timer on error.
        /// </summary>
        private static void CheckForNotifications(object state)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(NotificationURL + "?action=checkfortriggers&agentid=" + AgentGuid);
                request.Proxy = GetConfiguredProxy() ?? request.Proxy;
                // While the back-off window is open only plain text is accepted, so the server
                // answers with a single response instead of holding a stream open.
                if (avoidSSEUntil < DateTime.UtcNow)
                {
                    request.Accept = "text/event-stream, text/plain";
                }
                else
                {
                    request.Accept = "text/plain";
                }
                // Lengthen this a bit to allow for network connection establishment
                ThreadPool.RegisterWaitForSingleObject(request.BeginGetResponse(new AsyncCallback(EndNotificationCheck), request).AsyncWaitHandle, AbortRequest, request, 45000, true);
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                NotificationErrorRestartTimer.Change(30000, -1); // Call back in 30 seconds and re-check
            }
        }

        /// <summary>
        /// Read timeouts on an established stream count as a stream failure and return normally so
        /// the caller reconnects at once; any other web error propagates to the 30-second retry.
        /// </summary>
        private static void HandleEventStream(WebResponse res)
        {
            DebugLog("event stream connection established");
            try
            {
                ReadEventStream(res);
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    UpdateSSEFailure("timeout receiving");
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Parses the event stream: "data:" lines are appended (dropping one optional space after
        /// the colon) until a blank line ends the event, then the joined text is dispatched; other
        /// field lines are ignored.
        /// </summary>
        private static void ReadEventStream(WebResponse res)
        {
            using (res)
            {
                var stream = res.GetResponseStream();
                // A 30-second read limit against a server heartbeat of about 15 seconds means one
                // missed heartbeat is tolerated and two are treated as a dead stream.
                stream.ReadTimeout = 30000; // Server should be sending new lines every 15 seconds
                var reader = new StreamReader(stream);
                String line = reader.ReadLine();
                // Receiving any first line proves the stream works, which clears the failure count
                // and so shortens the next back-off.
                SSEFailures = 0;
                while (line != null)
                {
                    var data = new StringBuilder();
                    while (!String.IsNullOrEmpty(line))
                    {
                        if (line.StartsWith("data:"))
                        {
                            // For "data: runtask:42" the index is 6 and "runtask:42" is appended;
                            // for "data:x" it is 5; successive data lines are concatenated with no
                            // separator.
                            data.Append(line.Substring(line.Length > 5 && line[5] == ' ' ? 6 : 5));
                        }
                        line = reader.ReadLine();
                    }

                    if (data.Length != 0)
                    {
                        DispatchNotificationCommand(data.ToString());
                    }

                    // Skips the blank separator line; a null here ends the outer loop when the
                    // server closes the stream.
                    line = reader.ReadLine();
                }
            }
        }

        /// <summary>
        /// Understands exactly three commands: "checkfortasks" drains the queue,
        /// "runtask:&lt;id&gt;" fetches and runs one task, "canceltask:&lt;id&gt;" kills that
        /// task's process; anything else, including an empty plain-text reply, is ignored.
        /// </summary>
        private static void DispatchNotificationCommand(String command)
        {
            if (command == "checkfortasks")
            {
                DebugLog("Immediate check triggered");
                // Runs on the thread pool so the stream reader is not blocked, and goes through
                // the same concurrency limit as the timer.
                ThreadPool.QueueUserWorkItem(new WaitCallback(CheckTimerCallback));
            }
            else if (command != null && command.StartsWith("runtask:"))
            {
                var taskid = command.Substring("runtask:".Length);
                DebugLog("Immediate check triggered for task " + taskid);
                // Bypasses the concurrent task limit, since GetAndRunTask does not touch the
                // running task counter.
                ThreadPool.QueueUserWorkItem(state => GetAndRunTask(state as string), taskid);
            }
            else if (command != null && command.StartsWith("canceltask:"))
            {
                var taskid = command.Substring("canceltask:".Length);
                DebugLog("Cancellation requested for task " + taskid);
                TerminateTask(taskid);
            }
        }

        /// <summary>
        /// Completes the notification request; reaching the end without an exception restarts the
        /// loop immediately, so the connection is always reissued once a stream ends or a
        /// plain-text reply is handled.
        /// </summary>
        private static void EndNotificationCheck(IAsyncResult iasync)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)iasync.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(iasync);
                // An exact content type match is required; a type with parameters falls into the
                // plain-text branch.
                if (response.ContentType == "text/event-stream")
                {
                    HandleEventStream(response);
                }
                else
                {
                    string responseText = "";
                    using (Stream stream = response.GetResponseStream())
                    {
                        stream.ReadTimeout = 5000;
                        responseText = new StreamReader(stream).ReadToEnd();
                    }

                    DispatchNotificationCommand(responseText);
                }

                CheckForNotifications(null); // Call back immediately to check again
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                NotificationErrorRestartTimer.Change(30000, -1); // Call back in 30 seconds and re-check
            }
        }

        /// <summary>
        /// Snapshots the table under the lock and kills outside it, so RunPlugin can still take the
        /// lock to remove its entry as each process exits.
        /// </summary>
        private static void TerminateTasks()
        {
            Process[] tasks;
            lock (TaskTable)
            {
                tasks = new Process[TaskTable.Values.Count];
                TaskTable.Values.CopyTo(tasks, 0);
            }

            foreach (var process in tasks)
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Cancels one task by killing its plugin process; unknown or finished task ids do nothing,
        /// and script tasks are never in the table.
        /// </summary>
        private static void TerminateTask(string taskid)
        {
            Process process;
            lock (TaskTable)
            {
                if (!TaskTable.TryGetValue(taskid, out process))
                {
                    process = null;
                }
            }

            if (process != null && !process.HasExited)
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Exceptions are only logged; unlike the queue loop, a failed fetch here is not retried.
        /// </summary>
        private static void GetAndRunTask(string taskid)
        {
            try
            {
                XmlDocument taskdef = GetAgentTask(taskid);
                // An empty server reply yields a document with no child nodes, meaning there is no
                // task to run.
                if (taskdef != null && taskdef.HasChildNodes)
                {
                    RunTask(taskdef);
                }
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
        }

        // This is binary
        public static string HumanReadableBytes(long bytes)
        {
            // unit's number
            int unitNumber = 0;

            // Divides by 1024 only while the value is at least 1,000,000, so numbers keep up to
            // six digits: 999,999 stays "999,999B", 5,000,000 becomes 4,882 KB, and 2,000,000,000
            // becomes 1,953,125 KB then 1,907 MB; GB is the cap.
            for (; bytes >= 1000000 && unitNumber < units.Length - 1; ++unitNumber)
            {
                bytes /= 1024;
            }

            return string.Concat(bytes.ToString("N0"), units[unitNumber]);
        }

        /// <summary>
        /// Samples the agent and plugin services with limits enforced and task processes without,
        /// then prunes timings for processes not seen in this pass.
        /// </summary>
        private static void LogPerformanceStatsCallback(object state)
        {
            var handledProcesses = new HashSet<int>();

            var current = Process.GetCurrentProcess();
            LogPerformanceStats(current, true);
            handledProcesses.Add(current.Id);

            foreach (var process in PluginServiceTable.Values.Select(p => p.Process))
            {
                LogPerformanceStats(process, true);
                handledProcesses.Add(process.Id);
            }

            // Task processes are read under the lock because RunPlugin adds and removes entries
            // concurrently.
            lock (TaskTable)
            {
                foreach (var process in TaskTable.Values)
                {
                    LogPerformanceStats(process, false);
                    handledProcesses.Add(process.Id);
                }
            }

            // for clean up processUsageTimings
            foreach (KeyValuePair<int, ProcessTiming> t in processUsageTimings.Where(t => !handledProcesses.Contains(t.Key)))
            {
                ProcessTiming unused;
                processUsageTimings.TryRemove(t.Key, out unused);
            }
        }

        private static void LogPerformanceStats(Process process, bool enforceLimits)
        {
            LogCpuStats(process);
            LogMemoryStats(process, enforceLimits);
        }

        /// <summary>
        /// Logs the process's memory counters; the last figure comes from the agent's own managed
        /// heap (after a forced collection) whichever process is being logged.
        /// </summary>
        private static void LogMemoryStats(Process process, bool enforceLimits)
        {
            DebugLog(string.Format(
                "Memory usage for [{0}] {1}: {2} Working Set; {3} Private, {4} Paged; {5} PagedSystem; {6} NonpagedSystem; {7} Virtual; {8} .Net Allocated",
                process.Id,
                process.ProcessName,
                HumanReadableBytes(process.WorkingSet64),
                HumanReadableBytes(process.PrivateMemorySize64),
                HumanReadableBytes(process.PagedMemorySize64),
                HumanReadableBytes(process.PagedSystemMemorySize64),
                HumanReadableBytes(process.NonpagedSystemMemorySize64),
                HumanReadableBytes(process.VirtualMemorySize64),
                HumanReadableBytes(GC.GetTotalMemory(true))
            ));

            // Only Private Bytes is compared with the limit; working set and virtual size are
            // logged but never enforced.
            if (enforceLimits && process.PrivateMemorySize64 > maxMemoryUsage)
            {
                // The agent cannot kill itself cleanly, so it runs the restart script instead;
                // other processes are dumped first so the cause can be examined after the kill.
                if (process.Id == Process.GetCurrentProcess().Id)
                {
                    DebugLog("Restarting agent due to exceeding memory limit");
                    (new AgentScriptRestart()).Run(null);
                }
                else
                {
                    DebugLog("Terminating process due to high memory utilization");
                    DumpProcessMemory(process);
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// The first call for a process only records its CPU time and starts a stopwatch; each
        /// later call reports CPU time used since the previous call as a share of wall time over
        /// all cores.
        /// </summary>
        private static void LogCpuStats(Process process)
        {
            var currentTiming = process.TotalProcessorTime;
            ProcessTiming timing;

            if (!processUsageTimings.TryGetValue(process.Id, out timing))
            {
                timing = new ProcessTiming();
            }

            if (timing.Stopwatch == null)
            {
                timing.Stopwatch = Stopwatch.StartNew();
            }
            else
            {
                // With 4 cores, 60 s of CPU over 300 s elapsed gives 60*100/(300*4) = 5%; the
                // integer division truncates, so 2 s over 300 s shows 0%.
                var cpu = currentTiming.Subtract(timing.LastTiming);
                var elapsed = timing.Stopwatch.Elapsed;
                timing.Stopwatch.Restart();
                DebugLog(string.Format("CPU usage for [{0}] {1}: {2} over {3} on {4} CPUs ({5}%)",
                    process.Id,
                    process.ProcessName,
                    cpu,
                    elapsed,
                    Environment.ProcessorCount,
                    (cpu.Ticks * 100) / (elapsed.Ticks * Environment.ProcessorCount)
                ));
            }

            timing.LastTiming = currentTiming;
            // Written back because a new ProcessTiming created above is not yet in the map.
            processUsageTimings[process.Id] = timing;
        }

        /// <summary>
        /// Writes a full-memory minidump to the temp folder named after the process, so a later
        /// dump of the same process name reuses the same path.
        /// </summary>
        private static void DumpProcessMemory(Process process)
        {
            string file = Path.Combine(Path.GetTempPath(), process.ProcessName + ".dmp");
            bool success;
            using (var dumpStream = File.OpenWrite(file))
            {
                success = MiniDumpNativeMethods.MiniDumpWriteDump(process.Handle, (uint)process.Id, dumpStream.SafeFileHandle, MINIDUMP_TYPE.WithFullMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }

            if (success)
            {
                DebugLog("Memory dump captured to file " + file);
            }
            else
            {
                // The Win32 error is read immediately after the failed call, before other calls
                // could change it, and logged in hex.
                int errCode = Marshal.GetLastWin32Error();
                DebugLog(string.Format("Failed to capture memory dump file: {0:x}", errCode));
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs the task queue when fewer than the configured number of checks are active: with a
        /// limit of 1, a second overlapping callback increments to 2, skips the work and decrements
        /// again.
        /// </summary>
        private static void CheckTimerCallback(object state)
        {
            int current = Interlocked.Increment(ref runningTasks);
            try
            {
                if (current <= concurrentTaskLimit)
                {
                    try
                    {
                        // Keeps asking for "next" until the server returns an empty document, so
                        // one callback can run many tasks back to back.
                        for (XmlDocument taskdef = GetNextAgentTask(); taskdef != null && taskdef.HasChildNodes; taskdef = GetNextAgentTask())
                        {
                            RunTask(taskdef);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugLog(ex.ToString());
                    }
                }
            }
            finally
            {
                // Always undone in finally, even when the limit was exceeded, so the counter
                // returns to its previous value.
                Interlocked.Decrement(ref runningTasks);
            }
        }

        /// <summary>
        /// Reads a string value from the agent key once and serves later calls from the cache; a
        /// non-string registry value makes the cast throw.
        /// </summary>
        public static string GetRegistryString(string valueName)
        {
            string value;
            lock (registryCache)
            {
                if (!registryCache.TryGetValue(valueName, out value))
                {
                    using (RegistryKey agentKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cydetro\Agent"))
                    {
                        value = (string)agentKey.GetValue(valueName);
                    }
                    registryCache[valueName] = value;
                }
            }
            return value;
        }

        public static string GetCredentials()
        {
            // Builds "username:password" once; a missing value becomes an empty part, e.g.
            // ":secret" when only the password is set.
            return _credentials ?? (_credentials = string.Format(invariantCulture, "{0}:{1}", GetRegistryString("username"), GetRegistryString("password")));
        }

        public static string RESTEndpoint
        {
            get { return GetRegistryString("RESTEndpoint") ?? "https://webapp.vendor.example/REST"; }
        }

        public static string AgentGuid
        {
            get { return _agentGuid ?? (_agentGuid = GetRegistryString("AgentGuid")); }
        }

        public static string AgentVersion
        {
            get { return _agentVersion; }
        }

        /// <summary>
        /// Returns null when no proxy URL is set, letting callers keep the default proxy;
        /// credentials are attached when either the user or the password is present, with the other
        /// treated as empty.
        /// </summary>
        public static IWebProxy GetConfiguredProxy()
        {
            string proxyUrl = GetRegistryString("proxyUrl");
            string proxyUser = GetRegistryString("proxyUser");
            string proxyPassword = GetRegistryString("proxyPassword");

            if (!string.IsNullOrEmpty(proxyUrl))
            {
                var proxy = new WebProxy(proxyUrl);
                if (!(string.IsNullOrEmpty(proxyUser) && string.IsNullOrEmpty(proxyPassword)))
                {
                    proxy.Credentials = new NetworkCredential(proxyUser ?? "", proxyPassword ?? "");
                }
                return proxy;
            }

            return null;
        }

        /// <summary>
        /// Reports the full runtime version if that subkey exists, otherwise the client profile
        /// version marked "(Client)"; any failure, including a missing version value, reports the
        /// running runtime version with the error text.
        /// </summary>
        private static string ClrVersion
        {
            get
            {
                if (_clrVersion == null)
                {
                    // Retrieve /NET setup information from registry
                    //   https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed#to-determine-whether-the-clr-is-installed
                    try
                    {
                        using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4"))
                        {
                            string subKeyName = ndpKey.GetSubKeyNames().Contains("Full") ? "Full" : "Client";
                            using (RegistryKey lowerKey = ndpKey.OpenSubKey(subKeyName))
                            {
                                _clrVersion = (string)lowerKey.GetValue("Version") ?? throw new Exception("No version key");
                            }

                            if (subKeyName == "Client")
                            {
                                _clrVersion += " (Client)";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _clrVersion = (Environment.Version?.ToString()) + " (" + ex.Message + ")";
                    }
                }
                return _clrVersion;
            }
        }

        /// <summary>
        /// Fetches one task as XML; taskId is "next" for the queue or a specific id, and the query
        /// string reports agent version, machine name, telephony status and runtime version on
        /// every call.
        /// </summary>
        private static XmlDocument GetAgentTask(string taskId)
        {
            if (!connectionResetTime.IsRunning)
            {
                connectionResetTime.Start();
            }

            // With no resolver, external entities and DTDs in the reply cannot cause further
            // downloads.
            var xmldoc = new XmlDocument { XmlResolver = null };
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RESTEndpoint + "/Agents/" + AgentGuid + "/Tasks/" + taskId +
                "?agentVersion=" + Uri.EscapeDataString(AgentVersion) +
                "&machineName=" + Uri.EscapeDataString(MachineName.Value) +
                "&isTAPIServer=" + (IsTAPIServer.Value ? "yes" : "no") +
                "&clrVersion=" + Uri.EscapeDataString(ClrVersion));

            IWebProxy proxy = GetConfiguredProxy();
            if (proxy != null)
            {
                request.Proxy = proxy;
            }

            request.Headers[XHDR_Credentials] = GetCredentials();

            if (connectionResetTime.Elapsed > TimeSpan.FromMinutes(10))
            {
                connectionResetTime.Restart();
                request.KeepAlive = false;
            }

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    // An empty body leaves the document without child nodes, which callers treat
                    // as no task.
                    string responseText = (new StreamReader(response.GetResponseStream())).ReadToEnd();
                    if (!string.IsNullOrEmpty(responseText))
                    {
                        xmldoc.LoadXml(responseText);
                    }
                }
            }
            catch (WebException ex)
            {
                DebugLog(ex.Status.ToString());
                if (ex.Response != null)
                {
                    DebugLog(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                }

                // Slow down if we are blocked from checking for tasks
                if (TaskCheckTimer != null && ex.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.Forbidden)
                {
                    TaskCheckTimer.Change(1200000, 30000);
                }

                ex.Response?.Close();
                // The error is rethrown after logging, so CheckTimerCallback stops draining and
                // waits for the next tick.
                throw;
            }

            return xmldoc;
        }

        private static XmlDocument GetNextAgentTask()
        {
            return GetAgentTask("next");
        }

        private static void RunScript(string scriptName, string scriptParameters)
        {
            DebugLog("Script name: " + scriptName);

            var script = ComponentManager<IAgentScript>.Find(scriptName);
            script.Run(scriptParameters);
        }

        /// <summary>
        /// Expects a root &lt;task&gt; with name and id attributes; a &lt;connection&gt; child
        /// selects a plugin run, otherwise the task is treated as a script.
        /// </summary>
        private static void RunTask(XmlNode taskdef)
        {
            if (taskdef.HasChildNodes)
            {
                var taskName = taskdef.SelectSingleNode("/task/@name").Value;
                var taskid = taskdef.SelectSingleNode("/task/@id").Value;
                DebugLog("Running task " + taskid + ": " + taskName);

                XmlNode connectionNode = taskdef.SelectSingleNode("/task/connection");
                if (connectionNode != null)
                {
                    RunTaskPlugin(taskdef, taskid, connectionNode);
                }
                else
                {
                    RunTaskScript(taskdef, taskid);
                }
            }
        }

        /// <summary>
        /// Reads plugin module and class from the connection attributes, the connection string from
        /// its text, and passes the datasource id and its inner XML to the plugin; the exit code
        /// decides complete or failed.
        /// </summary>
        private static void RunTaskPlugin(XmlNode taskdef, string taskid, XmlNode connectionNode)
        {
            var pluginName = connectionNode.Attributes["plugin"].Value;
            var pluginClass = connectionNode.Attributes["pluginClass"].Value;
            var connectionInfo = connectionNode.InnerText;
            var datasourceId = taskdef.SelectSingleNode("/task/datasource/@id").Value;
            var datasourceInfo = taskdef.SelectSingleNode("/task/datasource").InnerXml;
            bool result = RunPlugin(taskid, pluginName, pluginClass, connectionInfo, datasourceId, datasourceInfo);
            if (result)
            {
                MarkTaskDone(taskid);
                DebugLog("Completed");
            }
            else
            {
                MarkTaskFailed(taskid);
                DebugLog("Failed");
            }
        }

        /// <summary>
        /// A task with neither a connection nor a script node is skipped without any status being
        /// reported.
        /// </summary>
        private static void RunTaskScript(XmlNode taskdef, string taskid)
        {
            XmlNode scriptNode = taskdef.SelectSingleNode("/task/script");
            if (scriptNode != null)
            {
                var scriptName = scriptNode.InnerText;
                bool success;
                try
                {
                    // A task without a parameters node throws here and is reported as failed.
                    RunScript(scriptName, taskdef.SelectSingleNode("/task/parameters").InnerText);
                    success = true;
                }
                catch (Exception e)
                {
                    DebugLog(e.ToString());
                    success = false;
                }

                if (success)
                {
                    MarkTaskDone(taskid);
                }
                else
                {
                    MarkTaskFailed(taskid);
                }
            }
        }

        /// <summary>
        /// Runs the system expand tool with "-F:*" to unpack every file from the cabinet into dest,
        /// blocking until it exits; the exit code is not checked.
        /// </summary>
        public static void Extract(string cabfile, string dest)
        {
            var info = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe"),
                Arguments = string.Format(invariantCulture, "\"{0}\" -F:* \"{1}\"", cabfile, dest),
                CreateNoWindow = true,
                UseShellExecute = false
            };

            using (var expand = Process.Start(info))
            {
                expand.WaitForExit();
            }
        }

        /// <summary>
        /// Resolves the module folder under Modules and rejects any name whose full path is not a
        /// direct child: "Foo" is accepted, while "", "..\Foo" and "a\b" all throw.
        /// </summary>
        private static string GetPluginDirectory(string pluginModule)
        {
            var modulesRoot = Path.GetFullPath(Path.Combine(DataFolder, "Modules"));
            var pluginDirectory = string.IsNullOrEmpty(pluginModule) ? null : Path.GetFullPath(Path.Combine(modulesRoot, pluginModule));
            // Comparing the parent of the resolved path with the root catches ".." segments and
            // nested names; the root's trailing separator is trimmed because GetDirectoryName
            // returns none.
            if (pluginDirectory == null || !string.Equals(Path.GetDirectoryName(pluginDirectory), modulesRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid plugin module name: " + pluginModule, "pluginModule");
            }

            return pluginDirectory;
        }

        /// <summary>
        /// Runs one task in a plugin executable, downloading and unpacking the module first if its
        /// exe is missing, and returns true only for exit code 0.
        /// </summary>
        public static bool RunPlugin(string taskId, string pluginModule, string pluginClass, string connectionInfo, string datasourceId, string parameters)
        {
            var pluginDirectory = GetPluginDirectory(pluginModule);
            var pluginLocation = Path.Combine(pluginDirectory, pluginModule + ".exe");
            if (!File.Exists(pluginLocation))
            {
                DebugLog("Module version does not exist, downloading " + pluginModule);
                // Downloads to a random temp name so concurrent downloads cannot collide; the
                // archive is deleted after extraction.
                var downloadFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                using (WebClient wc = new WebClient())
                {
                    wc.Proxy = GetConfiguredProxy() ?? wc.Proxy;
                    wc.DownloadFile(ModulePath + pluginModule + ".cab", downloadFile);
                }

                Directory.CreateDirectory(pluginDirectory);
                Extract(downloadFile, pluginDirectory);
                File.Delete(downloadFile);
            }

            // Both stdin and stdout use UTF-8 without a byte order mark so the plugin does not
            // receive or emit a leading BOM.
            var utf8WithoutBOM = new UTF8Encoding(false);
            using (var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = pluginLocation,
                    Arguments = datasourceId + " " + pluginClass,
                    WorkingDirectory = pluginDirectory,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = utf8WithoutBOM
                }
            })
            {
                // Everything the plugin needs to call back to the server is handed over in
                // environment variables, including credentials and storage signatures for two
                // containers, which may trigger signature requests before the process starts.
                process.StartInfo.EnvironmentVariables.Add("TaskId", taskId);
                process.StartInfo.EnvironmentVariables.Add("AgentGuid", AgentGuid);
                process.StartInfo.EnvironmentVariables.Add("RESTEndpoint", RESTEndpoint);
                process.StartInfo.EnvironmentVariables.Add("Credentials", GetCredentials());
                process.StartInfo.EnvironmentVariables.Add("ConnectionInfo", connectionInfo);
                process.StartInfo.EnvironmentVariables.Add("ProxyUrl", GetRegistryString("proxyUrl"));
                process.StartInfo.EnvironmentVariables.Add("ProxyUser", GetRegistryString("proxyUser"));
                process.StartInfo.EnvironmentVariables.Add("ProxyPassword", GetRegistryString("proxyPassword"));
                process.StartInfo.EnvironmentVariables.Add("AgentDataSignature", GetStorageAccessSignature("agentdata"));
                process.StartInfo.EnvironmentVariables.Add("AgentLogsSignature", GetStorageAccessSignature("agentlogs"));
                process.Start();
                DebugLog("Running task " + taskId + " with PID " + process.Id);

                // Registered only after the process starts, so cancel requests and memory sampling
                // can find it by task id.
                lock (TaskTable) { TaskTable[taskId] = process; }
                // Closing stdin after writing the parameters signals end of input to the plugin.
                using (var processStdin = new StreamWriter(process.StandardInput.BaseStream, utf8WithoutBOM))
                {
                    processStdin.Write(parameters);
                    processStdin.Flush();
                    processStdin.Close();
                }

                // While the plugin runs, the task is marked "inprogress" every 60 seconds, first
                // one minute after start; disposing the timer stops this once stdout closes.
                using (var taskStatusUpdater = new Timer(UpdateTaskStatus, taskId, 60000, 60000))
                {
                    string l;
                    while ((l = process.StandardOutput.ReadLine()) != null)
                    {
                        // Only lines with this exact prefix are kept; the 18 characters of the
                        // prefix are stripped and the rest is URL-unescaped and logged under the
                        // plugin's pid, and all other output is discarded.
                        if (l.StartsWith("debuglogurlescape ", StringComparison.Ordinal))
                        {
                            DebugLog(Uri.UnescapeDataString(l.Substring(18)), process.Id);
                        }
                    }
                }

                // Output reaching end of stream does not mean the process has exited, so this wait
                // is needed before ExitCode can be read.
                process.WaitForExit();

                lock (TaskTable) { TaskTable.Remove(taskId); }
                DebugLog("Process " + process.Id + " exited with code " + process.ExitCode);

                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Starts a long-lived plugin service once; a second call for the same id and module reuses
        /// the running entry, and nothing starts after Shutdown has cleared the running flag.
        /// </summary>
        public static void RunPluginService(string pluginId, string pluginModule)
        {
            var p = CreateOrGetPluginProcess(pluginId, pluginModule);
            if (running && !p.Started)
            {
                p.Start();
                // Async output reading routes each stdout line to ProcessOutputReceivedHandler for
                // that plugin id.
                p.Process.BeginOutputReadLine();
                DebugLog("Running task " + pluginId + " as service with PID " + p.ProcessId);
            }
        }

        /// <summary>
        /// Sends one JSON message per line on the service's stdin; if the id is unknown or the
        /// process is not running the call does nothing, and write errors are only traced.
        /// </summary>
        public static void WriteToPluginService(string pluginId, string command, string data = null)
        {
            PluginServiceProcess plugin;
            if (PluginServiceTable.TryGetValue(pluginId, out plugin) && plugin.IsRunning)
            {
                try
                {
                    var message = JsonConvert.SerializeObject(new PluginMessage(command, data));
                    DebugLog(string.Format("Sending message to plugin service {0} [{1}]: {2}", plugin.Name, plugin.ProcessId, message));
                    plugin.ProcessStream.WriteLine(message);
                    plugin.ProcessStream.Flush();
                }
                catch (Exception ex)
                {
                    traceSource.TraceData(TraceEventType.Warning, 0, string.Format("Exception writing to plugin service {0}: {1}", plugin.Name, ex));
                }
            }
        }

        /// <summary>
        /// Same escaped debug line convention as task plugins, but fed by asynchronous output
        /// events instead of a read loop.
        /// </summary>
        private static void ProcessOutputReceivedHandler(string pluginId, DataReceivedEventArgs e)
        {
            PluginServiceProcess plugin;
            if (!string.IsNullOrEmpty(e.Data) && e.Data.StartsWith("debuglogurlescape ", StringComparison.Ordinal) && PluginServiceTable.TryGetValue(pluginId, out plugin))
            {
                try
                {
                    DebugLog(Uri.UnescapeDataString(e.Data.Substring(18)), plugin.ProcessId);
                }
                catch (Exception ex)
                {
                    traceSource.TraceData(TraceEventType.Warning, 0, string.Format("Exception handling plugin service {0} output: {1}", plugin.Name, ex));
                }
            }
        }

        /// <summary>
        /// Runs on the process's Exited event and disposes the entry only if it still belongs to
        /// the exited process.
        /// </summary>
        private static void ProcessExitHandler(string pluginId, Process exited)
        {
            PluginServiceProcess plugin;
            // Only the entry of the process that exited; a replacement may already stand under its id
            if (PluginServiceTable.TryGetValue(pluginId, out plugin) && plugin.Process == exited
                && ((ICollection<KeyValuePair<string, PluginServiceProcess>>)PluginServiceTable).Remove(new KeyValuePair<string, PluginServiceProcess>(pluginId, plugin)))
            {
                try
                {
                    DebugLog(string.Format("Plugin Process {0} [{1}] exited with code {2}", plugin.Name, plugin.ProcessId, plugin.Process.ExitCode));
                }
                catch (Exception ex)
                {
                    traceSource.TraceData(TraceEventType.Warning, 0, string.Format("Exception handling plugin service {0} exit: {1}", plugin.Name, ex));
                }
                finally
                {
                    plugin.Dispose();
                }
            }
        }

        private static PluginServiceProcess CreateOrGetPluginProcess(string pluginId, string pluginModule)
        {
            return CreateOrGetPluginProcess(pluginId, pluginModule, null);
        }

        /// <summary>
        /// Returns the existing service when it was started from the same module; otherwise creates
        /// a new one and replaces the table entry, all under the lock so two callers cannot create
        /// services for the same id together.
        /// </summary>
        private static PluginServiceProcess CreateOrGetPluginProcess(string pluginId, string pluginModule, Dictionary<string, string> envVars)
        {
            lock (pluginServiceCreationLock)
            {
                PluginServiceProcess process;
                if (PluginServiceTable.TryGetValue(pluginId, out process) && process.Plugin == pluginModule)
                {
                    DebugLog("Found existing plugin service " + process.Name);
                    return process;
                }

                process = CreatePluginService(pluginId, pluginModule, envVars);
                PluginServiceTable[pluginId] = process;

                return process;
            }
        }

        /// <summary>
        /// Builds, but does not start, the new process, then stops any old service under the same
        /// id before returning, so the old and new processes do not run together.
        /// </summary>
        private static PluginServiceProcess CreatePluginService(string pluginId, string pluginModule, Dictionary<string, string> envVars)
        {
            var process = CreatePluginProcess(GetPluginFile(pluginModule), envVars);

            process.EnableRaisingEvents = true;
            process.OutputDataReceived += (s, e) => ProcessOutputReceivedHandler(pluginId, e);
            // Captures the new process so ProcessExitHandler can tell this exit apart from one of
            // a replacement under the same id.
            process.Exited += (s, e) => ProcessExitHandler(pluginId, process);

            // Kill an existing process
            PluginServiceProcess old;
            if (PluginServiceTable.TryGetValue(pluginId, out old))
            {
                DebugLog(string.Format("Forcing shutdown of existing Plugin Process {0} [{1}]", old.Name, old.ProcessId));
                // The table still holds the old entry here, so this shutdown message reaches the
                // old process.
                WriteToPluginService(pluginId, "shutdown");
                // The old process gets ten seconds to exit on its own before it is killed.
                if (!old.Process.WaitForExit(10000))
                {
                    old.Process.Kill();
                }
                old.Dispose();
            }

            return new PluginServiceProcess(process)
            {
                Name = pluginId,
                Plugin = pluginModule
            };
        }

        /// <summary>
        /// Item1 of the module tuple is the working directory and Item2 the executable path, as
        /// returned by GetPluginFile.
        /// </summary>
        private static Process CreatePluginProcess(Tuple<string, string> module, Dictionary<string, string> envVars)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = module.Item2,
                    WorkingDirectory = module.Item1,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = new UTF8Encoding(false)
                }
            };

            if (envVars != null)
            {
                foreach (var envVar in envVars)
                {
                    process.StartInfo.EnvironmentVariables.Add(envVar.Key, envVar.Value);
                }
            }

            return process;
        }

        /// <summary>
        /// Takes the creation lock so no service is created or replaced while the table is emptied;
        /// each service is killed if still running and disposed.
        /// </summary>
        private static void TerminatePluginServices()
        {
            lock (pluginServiceCreationLock)
            {
                var processes = PluginServiceTable.Values;
                PluginServiceTable.Clear();
                foreach (var process in processes)
                {
                    if (process.IsRunning)
                    {
                        process.Process.Kill();
                    }
                    process.Dispose();
                }
            }
        }

        private static bool IsPluginProcess(Process process)
        {
            return pluginProcessRegex.IsMatch(process.ProcessName);
        }

        /// <summary>
        /// Runs at startup, before any plugin service exists in this agent, so every matching
        /// process belongs to an earlier run and is killed.
        /// </summary>
        private static void CleanOrphanedPlugins()
        {
            foreach (var p in Process.GetProcesses().Where(IsPluginProcess))
            {
                DebugLog(string.Format("Plugin Service already running, killing orphaned process: [{0}] {1}", p.Id, p.ProcessName));
                p.Kill();
            }
        }

        /// <summary>
        /// Same download-and-extract step as RunPlugin, returning the module folder and exe path
        /// for a service process.
        /// </summary>
        private static Tuple<string, string> GetPluginFile(string pluginModule)
        {
            var pluginDirectory = GetPluginDirectory(pluginModule);

            var pluginLocation = Path.Combine(pluginDirectory, pluginModule + ".exe");
            if (!File.Exists(pluginLocation))
            {
                DebugLog("Module version does not exist, downloading " + pluginModule);
                var downloadFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                using (WebClient wc = new WebClient())
                {
                    wc.Proxy = GetConfiguredProxy() ?? wc.Proxy;
                    wc.DownloadFile(ModulePath + pluginModule + ".cab", downloadFile);
                }

                Directory.CreateDirectory(pluginDirectory);
                Extract(downloadFile, pluginDirectory);
                File.Delete(downloadFile);
            }

            return new Tuple<string, string>(pluginDirectory, pluginLocation);
        }

        /// <summary>
        /// Timer callback from RunPlugin; status update failures are logged so the heartbeat keeps
        /// firing.
        /// </summary>
        private static void UpdateTaskStatus(object oTaskId)
        {
            try
            {
                MarkTaskStatus((string)oTaskId, "inprogress");
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
            }
        }

        /// <summary>
        /// Posts a form body "status=&lt;value&gt;" to the task's URL with the agent credentials
        /// header; web errors propagate to the caller.
        /// </summary>
        public static void MarkTaskStatus(string TaskId, string Status)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Proxy = GetConfiguredProxy() ?? wc.Proxy;
                wc.Headers[XHDR_Credentials] = GetCredentials();
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                wc.UploadString(RESTEndpoint + "/Agents/" + AgentGuid + "/Tasks/" + TaskId, "status=" + Status);
            }
        }

        public static void MarkTaskDone(string TaskId)
        {
            MarkTaskStatus(TaskId, "complete");
        }

        public static void MarkTaskFailed(string TaskId)
        {
            MarkTaskStatus(TaskId, "failed");
        }

        /// <summary>
        /// Shuts down each running module created so far, tracing failures so one bad module does
        /// not stop the rest, then disposes the module registry.
        /// </summary>
        public static void ShutdownModules()
        {
            foreach (var module in ComponentManager<IServiceModule>.AllCreated)
            {
                if (module.IsRunning)
                {
                    try
                    {
                        module.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        traceSource.TraceData(TraceEventType.Warning, 0, ex);
                    }
                }
            }
            ComponentManager<IServiceModule>.DisposeInstance();
        }

        /// <summary>
        /// Refreshes when no entry exists or it expires within 15 minutes; if the refresh fails, an
        /// entry that has not yet expired is still returned, e.g. expiry 10:20 at 10:10 returns the
        /// old signature, while expiry 10:05 rethrows.
        /// </summary>
        private static string GetStorageAccessSignature(string container)
        {
            bool found = storageAccessSignatures.TryGetValue(container, out StorageAccessSignature sas);
            if (!found || sas.expiration < DateTime.UtcNow.AddMinutes(15))
            {
                try
                {
                    sas = RequestStorageAccessSignature(container);
                    storageAccessSignatures[container] = sas;
                }
                catch (WebException ex)
                {
                    // Allow use of expired entry for 15 minutes after expiration
                    if (!found || sas.expiration < DateTime.UtcNow)
                    {
                        throw;
                    }
                    DebugLog(ex.ToString());
                }
            }

            return sas.signature;
        }

        /// <summary>
        /// Posts a JSON request naming the container and turns the returned duration into an
        /// absolute UTC expiry using the local clock.
        /// </summary>
        private static StorageAccessSignature RequestStorageAccessSignature(string container)
        {
            using (WebClient wc = new WebClient ())
            {
                wc.Proxy = GetConfiguredProxy() ?? wc.Proxy;
                wc.Headers[XHDR_Credentials] = GetCredentials();
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Headers[HttpRequestHeader.Accept] = "application/json";
                var response = StorageAccessTokenResponse.Deserialize(wc.UploadData(RESTEndpoint + "/Agents/" + AgentGuid + "/StorageAccessTokens", new StorageAccessTokenRequest() { Container = container }.Serialize()));
                return new StorageAccessSignature() { expiration = DateTime.UtcNow.Add(response.Duration), signature = response.Signature };
            }
        }

        /// <summary>
        /// PUTs the stream as a block blob; the signature is appended directly to the URL, metadata
        /// entries become "x-ms-meta-" headers, and an If-None-Match value is sent only when given.
        /// </summary>
        public static void UploadBlob(string container, string uri, Stream data, string contentType, IDictionary<string, string> metadata = null, string ifNoneMatchHeader = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BlobEndpoint + container + "/" + uri + GetStorageAccessSignature(container));
            request.Proxy = GetConfiguredProxy() ?? request.Proxy;
            request.ContentType = contentType;
            // ContentLength is taken from the stream's length, so the stream must support Length
            // and be positioned at its start.
            request.ContentLength = data.Length;
            request.Method = "PUT";
            request.Headers["x-ms-blob-type"] = "BlockBlob";
            if (!string.IsNullOrEmpty(ifNoneMatchHeader))
            {
                request.Headers["If-None-Match"] = ifNoneMatchHeader;
            }
            if (metadata != null)
            {
                foreach (var md in metadata)
                {
                    request.Headers["x-ms-meta-" + md.Key] = md.Value;
                }
            }

            using (Stream stream = request.GetRequestStream())
            {
                CopyStream(data, stream);
            }

            // Error statuses throw from GetResponse; only non-error replies other than 201 Created
            // reach the failure log.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                string responseText = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    DebugLog("Created " + uri);
                }
                else
                {
                    DebugLog("Failed to create " + uri + ": " + response.StatusCode + " " + response.StatusDescription);
                    DebugLog(responseText);
                }
            }
        }

        /// <summary>
        /// Returns the path of a new temp file holding the download; the caller owns the file and
        /// must delete it.
        /// </summary>
        public static string DownloadFileToTmpFile(string url)
        {
            string tempFilePath = Path.GetTempFileName();
            using (WebClient wc = new WebClient())
            {
                wc.Proxy = GetConfiguredProxy() ?? wc.Proxy;
                wc.DownloadFile(url, tempFilePath);
            }

            return tempFilePath;
        }

        internal static void TaskDiagnostic()
        {
            // Requests task id "0" only to exercise the task endpoint, its credentials and proxy;
            // the result is discarded and failures propagate.
            GetAgentTask("0");
        }

        internal static void BlobDiagnostic()
        {
            // Uploads 1024 bytes to a fixed per-agent name in the logs container, testing the
            // signature request and the blob endpoint together.
            UploadBlob("agentlogs", AgentGuid + "/diagtest", new MemoryStream(new byte[1024]), "application/octet-stream");
        }
    }
}
