using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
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
            var atom = Atom.Create(start);

            Parallel.For(0, 2000, _ => atom.CloneSwap(c => c.count++));

            Assert.Equal(2000, atom.CloneSwap(c => { }).count);
            Assert.Equal(0, start.count);
        }

        [Fact]
        public void CopyOnWriteHelpersLeaveTheirInputAlone()
        {
            var arr = new[] { 1, 2, 3, 2 };
            Assert.Equal(new[] { 1, 3, 2 }, Atom.ArrayRemove(arr, 2));
            Assert.Same(arr, Atom.ArrayRemove(arr, 9));
            Assert.Equal(new[] { 1, 9, 3, 2 }, Atom.ArrayReplace(arr, 2, 9));
            Assert.Equal(new[] { 1, 2, 3, 2, 7 }, Atom.ArrayReplaceOrAddBy(arr, x => x > 5, 7));
            Assert.Equal(new[] { 1, 2, 7, 2 }, Atom.ArrayReplaceOrAddBy(arr, x => x > 2, 7));
            Assert.Equal(new[] { 1, 3 }, Atom.ArrayRemoveAll(arr, x => x == 2));
            Assert.Same(arr, Atom.ArrayRemoveAll(arr, x => x == 9));
            Assert.Equal(new[] { 1, 2, 3, 2, 4 }, Atom.ArrayAppend(arr, 4));
            Assert.Equal(new[] { 1, 2, 3, 2 }, arr);

            var dict = new Dictionary<string, int> { { "a", 1 } };
            Assert.Equal(2, Atom.DictionarySet(dict, "b", 2).Count);
            Assert.Empty(Atom.DictionaryRemove(dict, "a"));
            Assert.Single(dict);

            var list = new List<int> { 1, 2, 1 };
            Assert.Equal(new[] { 2, 1 }, Atom.ListRemove(list, 1));
            Assert.Equal(new[] { 2 }, Atom.ListRemove(list, x => x == 1));
            Assert.Equal(new[] { 1, 2, 1, 3 }, Atom.ListAppend(list, 3));
            Assert.Equal(3, list.Count);

            var coll = new ReadOnlyCollection<int>(new[] { 1, 2, 1 });
            Assert.Equal(new[] { 1, 2, 1, 5 }, coll.AddReadOnly(5));
            Assert.Equal(new[] { 2, 1 }, coll.RemoveReadOnly(1));
            Assert.Equal(3, coll.Count);
        }
    }

    public class FindCallsTests
    {
        [Fact]
        public void RequestReadsItsJsonAndLeavesMissingFieldsAtDefaults()
        {
            var request = FindCallsRequest.DeserializeJson("{\"commandId\":\"c1\",\"extensions\":[\"100\",\"101\"],\"startTime\":\"2020-01-02\"}");

            Assert.Equal("c1", request.commandId);
            Assert.Equal(new[] { "100", "101" }, request.extensions);
            Assert.Null(request.voiceAnalytics);
            Assert.Null(request.conversationId);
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
            Assert.Null(response.recordings.Single().error);
        }
    }

    public class ComponentManagerTests
    {
        [Fact]
        public void FindsTheScriptByNameIgnoringCaseAndCreatesItOnce()
        {
            var script = ComponentManager<IAgentScript>.Find("restart");

            Assert.IsType<AgentScriptRestart>(script);
            Assert.Same(script, ComponentManager<IAgentScript>.Find("Restart"));
            Assert.Contains(script, ComponentManager<IAgentScript>.AllCreated);
        }

        [Fact]
        public void AnUnknownNameThrows()
        {
            Assert.Throws<ArgumentException>(() => ComponentManager<IAgentScript>.Find("Nothing"));
            Assert.Throws<ArgumentException>(() => ComponentManager<IServiceModule>.Find("Restart"));
        }

        [Fact]
        public void DisposeInstanceDisposesAndForgets()
        {
            ComponentManager<IServiceModule>.DisposeInstance();

            Assert.Empty(ComponentManager<IServiceModule>.AllCreated);
        }
    }

    public class AgentProgramTests
    {
        public AgentProgramTests()
        {
            TestAgent.Init();
        }

        [Fact]
        public void SetCredentialsStoresTheGuidUserAndPasswordHash()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent";
            var guid = (string)Registry.GetValue(key, "AgentGuid", null);

            TestAgent.SetCredentials("only one");

            Assert.True(Guid.TryParse(guid, out _));
            Assert.Equal(guid, Registry.GetValue(key, "AgentGuid", null));
            Assert.Equal(TestAgent.User, Registry.GetValue(key, "username", null));
            var hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("011 pass")));
            Assert.Equal(hash, Registry.GetValue(key, "password", null));
        }

        [Fact]
        public void DiagnosticsReportTheFailureOfEachCheck()
        {
            var report = AgentDiagnostics.RunDiagnostics();
            var stream = new MemoryStream();
            report.Serialize(stream);
            var json = Encoding.UTF8.GetString(stream.ToArray());

            Assert.Contains("\"agentGuid\":\"" + Program.AgentGuid + "\"", json);
            Assert.Contains("ServiceAgent v", json);
            Assert.NotEqual(AgentDiagnostics.OK, report.taskEndpoint);
            Assert.Contains("Connect", report.taskEndpoint);
            Assert.Contains("Connect", report.blobStorage);
        }

        [Fact]
        public void AgentScriptRestartEndsTheAgentWithCode100()
        {
            Assert.Equal(100, TestAgent.RunAgent("agentscript Restart"));
        }
    }
}
