/*
 * Tests the copy-on-write Atom helpers, the FindCalls JSON types, ComponentManager's lookup by
 * name, and Program's behaviour against a local TestServer that TestAgent sets up and reaches
 * into, often calling private members by name. Each AgentProgramTests case scripts the server
 * through its Answer delegate, which maps a request line and body to a status, content type and
 * body. It then checks the request lines the server recorded. Program's static state is shared
 * across these cases, so each one resets the server before and after it runs and restores any
 * field it overrides.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using AgentService2;
using Microsoft.Win32;
using Xunit;

namespace AgentTests
{
    public class AtomTests
    {
        class Counter : ICloneable
        {
            public int count;
            public object Clone() { return MemberwiseClone(); }
        }

        [Fact]
        public void CloneSwapKeepsEveryConcurrentChange()
        {
            var start = new Counter();
            // Atom.Create is given the starting Counter. Each CloneSwap works on a clone of the
            // current value and returns the new value.
            var atom = Atom.Create(start);

            // The 2000 parallel increments must all survive: a count below 2000 would mean
            // concurrent swaps overwrote each other.
            Parallel.For(0, 2000, _ => atom.CloneSwap(c => c.count++));

            Assert.Equal(2000, atom.CloneSwap(c => { }).count);
            // start stays at 0, which shows that CloneSwap changed clones and never the object
            // handed to Create.
            Assert.Equal(0, start.count);
        }

        [Fact]
        public void CopyOnWriteHelpersLeaveTheirInputAlone()
        {
            var arr = new[] { 1, 2, 3, 2 };
            // Only the first matching element is removed: {1,2,3,2} without 2 gives {1,3,2}. When
            // nothing matches, the same array instance comes back.
            Assert.Equal(new[] { 1, 3, 2 }, Atom.ArrayRemove(arr, 2));
            Assert.Same(arr, Atom.ArrayRemove(arr, 9));
            Assert.Equal(new[] { 1, 9, 3, 2 }, Atom.ArrayReplace(arr, 2, 9));
            // With no match the value is appended. With x > 2 the element 3 at index 2 matches and
            // is replaced, giving {1,2,7,2}.
            Assert.Equal(new[] { 1, 2, 3, 2, 7 }, Atom.ArrayReplaceOrAddBy(arr, x => x > 5, 7));
            Assert.Equal(new[] { 1, 2, 7, 2 }, Atom.ArrayReplaceOrAddBy(arr, x => x > 2, 7));
            Assert.Equal(new[] { 1, 3 }, Atom.ArrayRemoveAll(arr, x => x == 2));
            Assert.Same(arr, Atom.ArrayRemoveAll(arr, x => x == 9));
            Assert.Equal(new[] { 1, 2, 3, 2, 4 }, Atom.ArrayAppend(arr, 4));
            // After every helper above, arr still holds its original four elements.
            Assert.Equal(new[] { 1, 2, 3, 2 }, arr);

            var dict = new Dictionary<string, int> { { "a", 1 } };
            Assert.Equal(2, Atom.DictionarySet(dict, "b", 2).Count);
            // Both dictionary helpers return new dictionaries, so dict keeps its single entry.
            Assert.Empty(Atom.DictionaryRemove(dict, "a"));
            Assert.Single(dict);

            var list = new List<int> { 1, 2, 1 };
            // Removing by value drops only the first 1: {1,2,1} gives {2,1}. The predicate
            // overload drops every match, giving {2}.
            Assert.Equal(new[] { 2, 1 }, Atom.ListRemove(list, 1));
            Assert.Equal(new[] { 2 }, Atom.ListRemove(list, x => x == 1));
            Assert.Equal(new[] { 1, 2, 1, 3 }, Atom.ListAppend(list, 3));
            Assert.Equal(3, list.Count);

            var coll = new ReadOnlyCollection<int>(new[] { 1, 2, 1 });
            Assert.Equal(new[] { 1, 2, 1, 5 }, coll.AddReadOnly(5));
            // RemoveReadOnly also drops only the first match, and coll keeps its three items.
            Assert.Equal(new[] { 2, 1 }, coll.RemoveReadOnly(1));
            Assert.Equal(3, coll.Count);
        }
    }

    public class FindCallsTests
    {
        [Fact]
        public void RequestReadsItsJsonAndLeavesMissingFieldsAtDefaults()
        {
            // Fields absent from the JSON, such as voiceAnalytics and conversationId, come back
            // null.
            var request = FindCallsRequest.DeserializeJson("{\"commandId\":\"c1\",\"extensions\":[\"100\",\"101\"],\"startTime\":\"2020-01-02\"}");

            Assert.Equal("c1", request.commandId);
            Assert.Equal(new[] { "100", "101" }, request.extensions);
            Assert.Null(request.voiceAnalytics);
            Assert.Null(request.conversationId);
            // Malformed JSON must throw rather than yield a half-filled request.
            Assert.ThrowsAny<Exception>(() => FindCallsRequest.DeserializeJson("{not json"));
        }

        [Fact]
        public void CallUrlInfoRoundTripsThroughAResponse()
        {
            var stream = new MemoryStream();
            CallUrlInfo.JsonSerialize(new List<CallUrlInfo> { new CallUrlInfo { url = "rec/1.wav", recordingId = "1" } }, stream);
            var json = Encoding.UTF8.GetString(stream.ToArray());
            Assert.StartsWith("[{", json);

            var response = FindCallsResponse.DeserializeJson(new MemoryStream(Encoding.UTF8.GetBytes("{\"recordings\":" + json + "}")));

            Assert.Equal("rec/1.wav", response.recordings.Single().url);
            Assert.Equal("1", response.recordings.Single().recordingId);
            // error is absent from the JSON, so it stays null.
            Assert.Null(response.recordings.Single().error);
        }
    }

    public class ComponentManagerTests
    {
        [Fact]
        public void FindsTheScriptByNameIgnoringCaseCreatesItOnceAndForgetsItOnDispose()
        {
            // Find builds the type name "AgentScript" + "restart" and compares it to the type
            // names ignoring case, which matches AgentScriptRestart.
            var script = ComponentManager<IAgentScript>.Find("restart");

            Assert.IsType<AgentScriptRestart>(script);
            // The cache dictionary also ignores case, so "Restart" returns the instance that
            // "restart" created.
            Assert.Same(script, ComponentManager<IAgentScript>.Find("Restart"));
            Assert.Contains(script, ComponentManager<IAgentScript>.AllCreated);

            ComponentManager<IAgentScript>.DisposeInstance();

            Assert.Empty(ComponentManager<IAgentScript>.AllCreated);
            // DisposeInstance cleared the cache, so this Find creates a new instance.
            Assert.NotSame(script, ComponentManager<IAgentScript>.Find("Restart"));
        }

        [Fact]
        public void AnUnknownNameThrows()
        {
            Assert.Throws<ArgumentException>(() => ComponentManager<IAgentScript>.Find("Nothing"));
            // The name becomes ServiceModuleRestart. AgentScriptRestart doesn't implement
            // IServiceModule, so this Find throws as well.
            Assert.Throws<ArgumentException>(() => ComponentManager<IServiceModule>.Find("Restart"));
        }
    }

    /// <summary>
    /// The shared collection keeps these tests from running in parallel with each other, because
    /// they share Program's statics, the registry key and the server.
    /// </summary>
    [Collection("Agent")]
    public class AgentProgramTests : IDisposable
    {
        readonly TestServer server;

        public AgentProgramTests()
        {
            TestAgent.Init();
            server = TestAgent.Server;
            server.Reset();
        }

        public void Dispose()
        {
            server.Reset();
        }

        [Fact]
        public void SetCredentialsStoresTheGuidUserAndPasswordHash()
        {
            // The guid is read before SetCredentials, to show that the call keeps the existing
            // guid.
            var guid = (string)Registry.GetValue(TestAgent.AgentKey, "AgentGuid", null);

            TestAgent.SetCredentials("only one");

            Assert.True(Guid.TryParse(guid, out _));
            Assert.Equal(guid, Registry.GetValue(TestAgent.AgentKey, "AgentGuid", null));
            Assert.Equal(TestAgent.User, Registry.GetValue(TestAgent.AgentKey, "username", null));
            // The stored password must equal the Base64 SHA-256 of this fixed UTF-8 string.
            var hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("011 pass")));
            Assert.Equal(hash, Registry.GetValue(TestAgent.AgentKey, "password", null));
        }

        [Fact]
        public void DiagnosticsReadOKAgainstTheBackEnd()
        {
            // Both checks talk to the test server. The task check GETs Tasks/0, and the blob check
            // PUTs a diagtest blob whose URL carries a sig query.
            var report = AgentDiagnostics.RunDiagnostics();
            var stream = new MemoryStream();
            report.Serialize(stream);
            var json = Encoding.UTF8.GetString(stream.ToArray());

            Assert.Contains("\"agentGuid\":\"" + Program.AgentGuid + "\"", json);
            Assert.Contains("\"blobStorage\":\"OK\"", json);
            Assert.Contains("\"taskEndpoint\":\"OK\"", json);
            Assert.Contains(server.Requests, r => r.StartsWith("GET /REST/Agents/" + Program.AgentGuid + "/Tasks/0"));
            Assert.Contains(server.Requests, r => r.StartsWith("PUT /agentlogs/" + Program.AgentGuid + "/diagtest?sig="));
        }

        [Fact]
        public void DiagnosticsReportTheFailureOfEachCheck()
        {
            // Every request is answered 403, so both checks throw, and each field holds an
            // exception message that contains the status code.
            server.Answer = (request, body) => (403, "text/plain", "");

            var report = AgentDiagnostics.RunDiagnostics();

            Assert.Contains("403", report.taskEndpoint);
            Assert.Contains("403", report.blobStorage);
        }

        [Fact]
        public void APolledRestartTaskEndsTheAgentWithCode100()
        {
            var sent = 0;
            // Interlocked.Exchange returns 0 only on the first call. Only the first /notify poll
            // therefore says checkfortasks, and every later poll gets an empty body. Tasks/next
            // hands out a task whose script is Restart.
            server.Answer = (request, body) =>
                request.StartsWith("GET /notify") ? (200, "text/plain", Interlocked.Exchange(ref sent, 1) == 0 ? "checkfortasks" : "") :
                request.EndsWith("/Tasks/next") ? (200, "application/xml", "<task id=\"5\" name=\"restart\"><script>Restart</script><parameters/></task>") :
                (200, "text/plain", "");

            // RunAgent returns the agent's exit code. The value 100 is the one that
            // AgentScriptRestart passes to Environment.Exit.
            Assert.Equal(100, TestAgent.RunAgent("debug"));
            Assert.Contains(server.Requests, r => r.StartsWith("GET /REST/Agents/" + Program.AgentGuid + "/Tasks/next"));
        }

        [Fact]
        public void AnUnknownScriptTaskIsMarkedFailed()
        {
            var handedOut = 0;
            server.Answer = (request, body) =>
                request.EndsWith("/Tasks/next") && Interlocked.Exchange(ref handedOut, 1) == 0
                    ? (200, "application/xml", "<task id=\"7\" name=\"x\"><script>Nothing</script><parameters>p</parameters></task>")
                    : (200, "text/plain", "");

            TestAgent.Call("CheckTimerCallback", (object)null);

            Assert.Contains("POST /REST/Agents/" + Program.AgentGuid + "/Tasks/7 status=failed", server.Requests);
        }

        [Fact]
        public void AForbiddenTaskCheckSlowsTheCheckTimer()
        {
            server.Answer = (request, body) => (403, "text/plain", "");
            var ticks = 0;
            // A 20 ms timer that counts its ticks is put into the private TaskCheckTimer field, so
            // the test can see how GetAgentTask reschedules it.
            var field = typeof(Program).GetField("TaskCheckTimer", BindingFlags.NonPublic | BindingFlags.Static);
            using (var timer = new Timer(_ => Interlocked.Increment(ref ticks), null, 0, 20))
            {
                field.SetValue(null, timer);
                try
                {
                    Assert.Throws<WebException>(() => TestAgent.Call("GetAgentTask", "next"));
                    var before = Volatile.Read(ref ticks);
                    Thread.Sleep(300);
                    // Over 300 ms the counter may move by at most one, which allows for a tick
                    // already in flight. A 20 ms period would have ticked about 15 times.
                    Assert.InRange(Volatile.Read(ref ticks), before, before + 1);
                }
                finally
                {
                    // Cleared before the using block disposes the timer, so Program never holds a
                    // disposed timer.
                    field.SetValue(null, null);
                }
            }
        }

        [Fact]
        public void TheEventStreamDispatchesDataLinesAndSkipsComments()
        {
            // The stream holds a comment line, ": runtask:22", which must be ignored. It also
            // holds a data line for task 21, and a checkfortasks data line with no space after the
            // colon that follows an event line.
            server.Answer = (request, body) => request.StartsWith("GET /events")
                ? (200, "text/event-stream", ": runtask:22\n\ndata: runtask:21\n\nevent: x\ndata:checkfortasks\n\n")
                : (200, "text/plain", "");

            TestAgent.Call("ReadEventStream", WebRequest.Create("http://127.0.0.1:" + server.Port + "/events").GetResponse());

            // WaitFor is needed because dispatching happens off the reading thread, so the
            // requests may land after ReadEventStream returns.
            Assert.True(server.WaitFor(r => r.Contains("/Tasks/21 ")));
            Assert.True(server.WaitFor(r => r.Contains("/Tasks/next ")));
            Assert.DoesNotContain(server.Requests, r => r.Contains("/Tasks/22"));
        }

        [Fact]
        public void AStorageSignatureIsReusedUntil15MinutesBeforeItExpires()
        {
            var tokens = 0;
            // Each token call gets the next sig number. A body that names the short container gets
            // a 14-minute duration, and any other gets 16 minutes.
            server.Answer = (request, body) => (200, "application/json",
                "{\"Signature\":\"?sig=" + Interlocked.Increment(ref tokens) + "\",\"Duration\":\"" + (body.Contains("short") ? "PT14M" : "PT16M") + "\"}");

            Assert.Equal("?sig=1", TestAgent.Call("GetStorageAccessSignature", "long"));
            // A 16-minute token outlasts the 15-minute margin, so the second call reuses ?sig=1
            // without a request.
            Assert.Equal("?sig=1", TestAgent.Call("GetStorageAccessSignature", "long"));
            Assert.Equal("?sig=2", TestAgent.Call("GetStorageAccessSignature", "short"));
            // A 14-minute token is already inside the margin, so each call fetches a new one:
            // ?sig=2 and then ?sig=3.
            Assert.Equal("?sig=3", TestAgent.Call("GetStorageAccessSignature", "short"));
            Assert.Contains("POST /REST/Agents/" + Program.AgentGuid + "/StorageAccessTokens {\"Container\":\"short\"}", server.Requests);
        }

        [Fact]
        public void APluginTaskRunsItsModuleWithTheTasksEnvironmentAndExitCodeDecides()
        {
            Program.DataFolder = Path.Combine(TestAgent.Folder, "data");
            // The module must sit at DataFolder/Modules/<plugin>/<plugin>.exe.
            var module = Path.Combine(Program.DataFolder, "Modules", "Cydetro.TestPlugin-1.0", "Cydetro.TestPlugin-1.0.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(module));
            // The module is a shell script. It writes its arguments, TaskId, ConnectionInfo and
            // AgentDataSignature, followed by its standard input, to "$0.$TaskId". It prints one
            // escaped log line and exits with its first argument, the datasource id.
            File.WriteAllText(module, "#!/bin/sh\n{ echo \"$* $TaskId $ConnectionInfo $AgentDataSignature\"; cat; } > \"$0.$TaskId\"\necho debuglogurlescape relayed%20line\nexit \"$1\"\n");
            Process.Start("chmod", "+x \"" + module + "\"").WaitForExit();
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Program.traceSource.Listeners.Add(listener);
            // At Information level, lines relayed from the plugin's output reach the StringWriter
            // listener.
            Program.traceSource.Switch.Level = SourceLevels.Information;
            try
            {
                foreach (var exitCode in new[] { "0", "3" })
                {
                    var task = new XmlDocument();
                    // Task ids become 40 and 43. The datasource id, 0 or 3, becomes the script's
                    // exit code, and the datasource text is fed to its standard input.
                    task.LoadXml("<task id=\"4" + exitCode + "\" name=\"p\"><connection plugin=\"Cydetro.TestPlugin-1.0\" pluginClass=\"TestClass\">conn</connection><datasource id=\"" + exitCode + "\">line1\nline2</datasource></task>");
                    TestAgent.Call("RunTask", task);
                }
            }
            finally
            {
                Program.traceSource.Listeners.Remove(listener);
            }

            // Traced: the arguments are "0 TestClass", then TaskId 40, ConnectionInfo conn and the
            // signature, followed by the two input lines.
            Assert.Equal("0 TestClass 40 conn ?sig=1\nline1\nline2", File.ReadAllText(module + ".40"));
            Assert.Contains("POST /REST/Agents/" + Program.AgentGuid + "/Tasks/40 status=complete", server.Requests);
            Assert.Contains("POST /REST/Agents/" + Program.AgentGuid + "/Tasks/43 status=failed", server.Requests);
            // Exit 0 gave complete and exit 3 gave failed. The relayed line arrives unescaped,
            // with %20 turned into a space.
            Assert.Contains("relayed line", log.ToString());
        }

        [Fact]
        public void APluginModuleOutsideTheModulesFolderIsRefused()
        {
            Program.DataFolder = Path.Combine(TestAgent.Folder, "data");
            var task = new XmlDocument();
            // The plugin path climbs out of the Modules folder with "..", so RunTask must throw
            // before it sends any request about task 44.
            task.LoadXml("<task id=\"44\" name=\"p\"><connection plugin=\"../Cydetro.TestPlugin-1.0\" pluginClass=\"C\"></connection><datasource id=\"0\"></datasource></task>");

            Assert.Throws<ArgumentException>(() => TestAgent.Call("RunTask", task));
            Assert.DoesNotContain(server.Requests, r => r.Contains("/Tasks/44"));
        }

        [Fact]
        public void PerformanceStatsAreLoggedWhileTasksComeAndGo()
        {
            // The private TaskTable is read through reflection. A thread removes and re-adds the
            // current process under the table's lock while the stats callback runs five times.
            var tasks = (Dictionary<string, Process>)typeof(Program).GetField("TaskTable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var limit = typeof(Program).GetField("maxMemoryUsage", BindingFlags.NonPublic | BindingFlags.Static);
            var setLimit = limit.GetValue(null);
            var current = Process.GetCurrentProcess();
            var done = false;
            var churn = new Thread(() => { while (!Volatile.Read(ref done)) { lock (tasks) { tasks.Remove("t"); tasks["t"] = current; } Thread.Sleep(1); } });
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Program.traceSource.Listeners.Add(listener);
            Program.traceSource.Switch.Level = SourceLevels.Information;
            // maxMemoryUsage is raised to long.MaxValue for the run and restored in the finally
            // block.
            limit.SetValue(null, long.MaxValue);
            churn.Start();
            try
            {
                for (var i = 0; i < 5; i++)
                    TestAgent.Call("LogPerformanceStatsCallback", (object)null);
            }
            finally
            {
                Volatile.Write(ref done, true);
                churn.Join();
                lock (tasks) { tasks.Remove("t"); }
                limit.SetValue(null, setLimit);
                Program.traceSource.Listeners.Remove(listener);
            }

            // The log lines carry the pid of the process that was placed in the table.
            Assert.Contains("Memory usage for [" + current.Id + "]", log.ToString());
            Assert.Contains("CPU usage for [" + current.Id + "]", log.ToString());
        }

        [Fact]
        public void ARecreatedPluginServiceIsToldToShutDownAndItsExitLeavesTheNewOne()
        {
            Program.DataFolder = Path.Combine(TestAgent.Folder, "data");
            foreach (var name in new[] { "Cydetro.OldPlugin-1.0", "Cydetro.NewPlugin-1.0" })
            {
                var module = Path.Combine(Program.DataFolder, "Modules", name, name + ".exe");
                Directory.CreateDirectory(Path.GetDirectoryName(module));
                // Each script reads one line from standard input and writes it to "$0.in", then
                // exits.
                File.WriteAllText(module, "#!/bin/sh\nread m; echo \"$m\" > \"$0.in\"\n");
                Process.Start("chmod", "+x \"" + module + "\"").WaitForExit();
            }
            var table = (System.Collections.Concurrent.ConcurrentDictionary<string, PluginServiceProcess>)typeof(Program).GetField("PluginServiceTable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Set so RunPluginService runs while the agent counts as running. It is cleared again
            // in the finally block.
            Program.running = true;
            try
            {
                Program.RunPluginService("svc", "Cydetro.OldPlugin-1.0");
                // The second service reuses the name svc. The old process must be sent a line
                // containing shutdown, and the table entry must end up pointing at the new plugin.
                Program.RunPluginService("svc", "Cydetro.NewPlugin-1.0");
                // Gives both scripts time to read their input and for the old one to exit.
                Thread.Sleep(1000);

                Assert.Contains("shutdown", File.ReadAllText(Path.Combine(Program.DataFolder, "Modules", "Cydetro.OldPlugin-1.0", "Cydetro.OldPlugin-1.0.exe.in")));
                Assert.True(table.TryGetValue("svc", out var plugin) && plugin.Plugin == "Cydetro.NewPlugin-1.0" && plugin.IsRunning);
            }
            finally
            {
                Program.running = false;
                // Stops the remaining service so that no plugin process outlives the test.
                TestAgent.Call("TerminatePluginServices");
            }
        }

        [Fact]
        public void AgentScriptRestartEndsTheAgentWithCode100()
        {
            // The agentscript command with Restart runs AgentScriptRestart directly, which exits
            // with code 100.
            Assert.Equal(100, TestAgent.RunAgent("agentscript Restart"));
        }
    }
}
