/*
 * Tests AgentCommon's helpers: ActionQueue's ordering, error handover and bounded enqueueing, the
 * phone-number country and region matchers, TimingTracker's statistics, the escaped and plain
 * Logger outputs and TraceLogger, and CommonUtil's time, address, clone and registry helpers.
 * LoggerTests sit in their own collection because they swap the process-wide Console.Out and
 * Console.Error. The registry test needs TestAgent.Init, which sets up the agent's settings and
 * the local server first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AgentCommon;
using Xunit;

namespace AgentTests
{
    public class ActionQueueTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RunsActionsInOrderUntilComplete(bool useThreadPool)
        {
            // Both modes must run the 50 actions one at a time in enqueue order. The sleeps of 0
            // to 2 ms would expose any overlap or reordering.
            var queue = new ActionQueue(useThreadPool);
            var seen = new List<int>();
            for (var i = 0; i < 50; i++)
            {
                var n = i;
                queue.Enqueue(() => { Thread.Sleep(n % 3); seen.Add(n); });
            }

            // Complete waits until every queued action has run. After it returns, Enqueue throws
            // InvalidOperationException.
            queue.Complete();

            Assert.True(queue.IsComplete);
            Assert.Equal(Enumerable.Range(0, 50), seen);
            Assert.Throws<InvalidOperationException>(() => queue.Enqueue(() => { }));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnErrorDropsPendingActionsAndIsHandedOver(bool useThreadPool)
        {
            var queue = new ActionQueue(useThreadPool);
            var gate = new ManualResetEventSlim();
            var ranAfter = false;
            // The gate keeps the first action from throwing until the second is queued, so the
            // test can check that a failure drops pending actions.
            queue.Enqueue(() => { gate.Wait(); throw new ApplicationException("boom"); });
            queue.Enqueue(() => ranAfter = true);
            gate.Set();

            // The action's exception comes back from Complete as the InnerException of an
            // InvalidOperationException.
            var ex = Assert.Throws<InvalidOperationException>(() => queue.Complete());
            Assert.Equal("boom", ex.InnerException.Message);
            Assert.False(ranAfter);
        }

        [Fact]
        public void EnqueueWaitsWhileTheQueueIsFull()
        {
            // A bound of one pending action. The first action runs and blocks on the gate, and the
            // second fills the only slot.
            var queue = new ActionQueue(false, 1);
            var gate = new ManualResetEventSlim();
            var started = new ManualResetEventSlim();
            queue.Enqueue(() => { started.Set(); gate.Wait(); });
            started.Wait();
            queue.Enqueue(() => { });

            var third = new Thread(() => queue.Enqueue(() => { }));
            third.Start();
            // The third Enqueue must still be blocked after 300 ms because the queue is full.
            Assert.False(third.Join(300));

            gate.Set();
            // Releasing the gate lets the first action finish and the slot drain, so the blocked
            // Enqueue returns.
            Assert.True(third.Join(5000));
            queue.Complete();
        }
    }

    public class PhoneNumberTests
    {
        [Theory]
        [InlineData("390612345678", "Italy")]
        [InlineData("379123456", "Vatican City State")]
        [InlineData("12125551234", "US/Canada/Caribbean")]
        [InlineData("+4930123456", "Malformatted")]
        [InlineData("35", "Malformatted")]
        public void MatchesTheCountryOfANumber(string phone, string country)
        {
            Assert.Equal(country, PhoneNumberCountryMatchers.Match(phone).CountryName);
        }

        [Theory]
        [InlineData("390612345678", "Europe")]
        [InlineData("", "Malformatted")]
        [InlineData("0123", "Malformatted")]
        public void GivesTheRegionOfANumber(string phone, string region)
        {
            Assert.Equal(region, PhoneNumberCountryMatchers.GetRegion(phone));
        }
    }

    public class TimingTrackerTests
    {
        [Fact]
        public void AccumulatesCountAverageMaxAndMedian()
        {
            var tracker = new TimingTracker();
            // Three samples of about 0, 60 and 400 ms. The median is the middle one, bucketed, so
            // it lands between 60 and 399 ms.
            foreach (var ms in new[] { 0, 60, 400 })
            {
                using (tracker.Track()) Thread.Sleep(ms);
            }

            Assert.Equal(3, tracker.SampleCount);
            Assert.True(tracker.Max >= TimeSpan.FromMilliseconds(400));
            Assert.InRange(tracker.Median.TotalMilliseconds, 60, 399);
            // Average is the integer division of Elapsed ticks by SampleCount.
            Assert.Equal(tracker.Elapsed.Ticks / 3, tracker.Average.Ticks);
        }

        [Fact]
        public void AnEvenCountAveragesTheTwoMiddleBuckets()
        {
            var tracker = new TimingTracker();
            // With no samples, the median is zero and nothing throws.
            Assert.Equal(TimeSpan.Zero, tracker.Median);
            using (tracker.Track()) { }
            using (tracker.Track()) Thread.Sleep(200);

            var high = tracker.Distribution.Last().Key;
            // Two samples fall into bucket 0 and the highest bucket, whose key is in milliseconds.
            // With an even count the median averages the two middle buckets: (0 + high) / 2.
            Assert.Equal(TimeSpan.FromMilliseconds(high / 2), tracker.Median);
        }
    }

    [Collection("Console")]
    public class LoggerTests
    {
        [Fact]
        public void EscapesToStdoutAndDropsLevelsBelowLogLevel()
        {
            var output = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                // LogLevel 1 drops Debug. Each kept line goes to standard output prefixed with
                // debuglogurlescape, with spaces, newlines and ampersands URL-escaped as %20, %0A
                // and %26.
                var log = new Logger { LogLevel = 1 };
                log.Debug("hidden");
                log.InfoFormat("two {0}\nlines", "x");
                log.Error("bad & worse");
            }
            finally
            {
                Console.SetOut(stdout);
            }

            // \r\n is replaced so the comparison holds on platforms whose newline is two
            // characters.
            Assert.Equal("debuglogurlescape two%20x%0Alines\ndebuglogurlescape bad%20%26%20worse\n", output.ToString().Replace("\r\n", "\n"));
        }

        [Fact]
        public void UnescapedGoesToStderrWithATimestamp()
        {
            var output = new StringWriter();
            var stderr = Console.Error;
            Console.SetError(output);
            try
            {
                // The false argument turns off escaping. The line then goes to standard error as
                // "<timestamp> - message".
                new Logger(false).Warn("careful");
            }
            finally
            {
                Console.SetError(stderr);
            }

            var line = output.ToString().TrimEnd();
            Assert.EndsWith(" - careful", line);
            // Throws if the text in front of " - careful" isn't a parseable time.
            DateTime.Parse(line.Substring(0, line.Length - " - careful".Length));
        }

        [Fact]
        public void TraceLoggerWritesEachLevelToItsSource()
        {
            var source = new TraceSource("test", SourceLevels.All);
            var events = new List<string>();
            source.Listeners.Clear();
            source.Listeners.Add(new RecordingListener(events));
            // RecordingListener stores each event as its type and message, which shows the level
            // mapping, for example Debug to Verbose.
            var log = new TraceLogger(source);

            log.DebugFormat("d{0}", "1");
            log.Info("i");
            log.Warn("w");
            log.ErrorFormat("e{0}", "2");

            Assert.Equal(new[] { "Verbose d1", "Information i", "Warning w", "Error e2" }, events);
            // A format string that refers to a missing argument throws FormatException instead of
            // being logged.
            Assert.Throws<FormatException>(() => log.InfoFormat("{1}", "only one"));
        }

        class RecordingListener : TraceListener
        {
            readonly List<string> events;
            public RecordingListener(List<string> events) { this.events = events; }
            public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string message) { events.Add(type + " " + message); }
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }
    }

    public class CommonUtilTests
    {
        class Settings : ICloneable
        {
            public string name;
            public int size;
            public object Clone() { return MemberwiseClone(); }
        }

        [Fact]
        public void ConvertsTimes()
        {
            var utc = new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc);
            // One second after the Unix epoch in UTC gives 1000 ms. The local-time variant gives
            // the same 1000 for the same wall-clock time in local time.
            Assert.Equal(1000, utc.ToJsTimestamp());
            Assert.Equal(1000, new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Local).ToLocalTimestamp());
            Assert.Equal(utc, 1000L.JSTimestampToDateTime().ToUniversalTime());
            Assert.Equal(utc, "1970-01-01T00:00:01.0000000Z".ParseSerializedTime());
            // ParseSerializedTime needs the full round-trip form, so a date alone throws
            // FormatException.
            Assert.Throws<FormatException>(() => "1970-01-01".ParseSerializedTime());
            // ParseECCLocaltime reads its text as local time and returns it converted to UTC.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Local).ToUniversalTime(), "1970-01-01 00:00:01".ParseECCLocaltime());
            Assert.Equal(utc, default(DateTime).ValueWhenDefault(utc));
        }

        [Fact]
        public void ChecksEmailAndIPAddresses()
        {
            Assert.True(CommonUtil.IsEmailAddress("a.b@example.com"));
            Assert.False(CommonUtil.IsEmailAddress("not an address"));
            Assert.False(CommonUtil.IsEmailAddress(null));
            Assert.True(CommonUtil.IsIPAddress("10.1.2.3"));
            Assert.False(CommonUtil.IsIPAddress("10.1.2"));
        }

        [Fact]
        public void ClonesWithChangesLeavingTheSourceAlone()
        {
            var source = new Settings { name = "a", size = 1 };

            // ButWith copies matching field values from an anonymous object onto a
            // MemberwiseClone. The lambda overload computes them from the source first: size 1 +
            // 10 gives 11.
            var changed = source.ButWith(new { size = 2 });
            var cloned = source.CloneWith(s => s.name = "b");
            var computed = source.ButWith(s => new { size = s.size + 10 });

            Assert.Equal(new object[] { "a", 2, "b", 1, 11 }, new object[] { changed.name, changed.size, cloned.name, cloned.size, computed.size });
            Assert.Equal(1, source.size);
            Assert.Equal("a", source.name);
            // A property with no field of the same name on the target throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => source.ButWith(new { color = "red" }));
        }

        [Fact]
        public void SmallHelpers()
        {
            Assert.Equal("b", CommonUtil.StringCoalesce(null, "", "b", "c"));
            // StringCoalesce skips null and empty strings. When every argument is empty, it
            // returns "" rather than null.
            Assert.Equal("", CommonUtil.StringCoalesce(null, ""));
            Assert.Equal(0, CommonUtil.ProtectFromNaN(double.NaN));
            // Both NaN and negative infinity become 0, while a finite value passes through
            // unchanged.
            Assert.Equal(0, CommonUtil.ProtectFromNaN(double.NegativeInfinity));
            Assert.Equal(2.5, CommonUtil.ProtectFromNaN(2.5));
            Assert.Equal(999999.ToString("N0") + "B", CommonUtil.HumanReadableBytes(999999));
            // 999999 still shows in bytes. 5000000 / 1024 = 4882.8 shows as 4882, so the fraction
            // is dropped.
            Assert.Equal(4882.ToString("N0") + "KB", CommonUtil.HumanReadableBytes(5000000));
            // Push on a null array starts a new one-element array.
            Assert.Equal(new[] { 1 }, ((int[])null).Push(1));
            var arr = new[] { 1, 2 };
            Assert.Equal(new[] { 1, 2, 3 }, arr.Push(3));
            // Push returns a new array and leaves the original two-element array untouched.
            Assert.Equal(2, arr.Length);
        }

        [Fact]
        public void TryGetStringFallsBackOnNull()
        {
            var table = new DataTable();
            table.Columns.Add("a", typeof(string));
            table.Rows.Add("x");
            table.Rows.Add(DBNull.Value);
            using (var rdr = table.CreateDataReader())
            {
                rdr.Read();
                Assert.Equal("x", rdr.TryGetString(0, "none"));
                rdr.Read();
                // A DBNull cell gives the fallback value instead of throwing.
                Assert.Equal("none", rdr.TryGetString(0, "none"));
            }
        }

        [Fact]
        public void LockHelpersReleaseOnException()
        {
            var lck = new ReaderWriterLockSlim();
            Assert.Throws<ApplicationException>(() => lck.WithWriteLock(() => throw new ApplicationException()));
            Assert.Throws<ApplicationException>(() => lck.WithReadLock(() => throw new ApplicationException()));
            Assert.False(lck.IsReadLockHeld || lck.IsWriteLockHeld);
        }

        [Fact]
        public void ReadsTheAgentsRegistrySettings()
        {
            TestAgent.Init();

            // The endpoint points at the local test server that Init set up, with /REST appended.
            Assert.Equal("http://127.0.0.1:" + TestAgent.Server.Port + "/REST", CommonUtil.RESTEndpoint);
            Assert.True(Guid.TryParse(CommonUtil.AgentGuid, out _));
            // GetCredentials joins the user name and the stored password with a colon.
            Assert.Equal(TestAgent.User + ":" + CommonUtil.GetRegistryString("password"), CommonUtil.GetCredentials());
        }
    }
}
