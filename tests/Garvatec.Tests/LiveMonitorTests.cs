/*
 * Tests for the live-monitoring path from the agent's Log, through a LiveMonitorServer, to
 * viewers, and for reading session files back with Session.Load. xUnit builds a new instance for
 * each test, so each test gets its own temporary session folder and a freshly started server.
 * Dispose ends the Log's session, stops the server and deletes that folder. Message delivery over
 * the server is asynchronous, so the network tests poll with WaitFor rather than asserting at
 * once. The file tests write a session, then load either the finished file or a truncated copy of
 * one still being written.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Garvatec.Agent.Metrics;
using Garvatec.Analyst.Data;
using Garvatec.Data;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;
using Garvatec.Server.Client;
using Garvatec.Server.Messaging.Net;
using Xunit;

// the agent's Log is one per process: the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garvatec.Tests
{
    public sealed class LiveMonitorTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets a fresh
        /// folder name.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "garvatec-tests-" + Guid.NewGuid().ToString("N"));
        private readonly LiveMonitorServer m_Server = new LiveMonitorServer();

        public LiveMonitorTests()
        {
            // Set before any test calls StartSession, so every session in this class uses this
            // instance's folder.
            Log.SessionFolder = m_Folder;
            m_Server.Start();
        }

        /// <summary>
        /// Runs after each test. It removes the folder with its contents, including the truncated
        /// copy the crash test writes there.
        /// </summary>
        public void Dispose()
        {
            Log.EndSession();
            m_Server.Stop();
            if (Directory.Exists(m_Folder))
                Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// A message written before the live stream starts must reach the viewer as backlog. A
        /// later one must arrive live. Ending the session must then clear it from both the viewer's
        /// list and the server.
        /// </summary>
        [Fact]
        public void Server_pairs_an_agent_with_a_viewer_and_relays_its_messages()
        {
            Log.StartSession("Tests", "Agent", new Version(1, 2));
            Log.Write(LogMessageSeverity.Warning, "Tests", "before the viewer", null);
            Log.StartLiveStream(m_Server.AgentConnectionOptions);
            // The id is read after the stream starts and is the only key used to find the session
            // from the viewer side.
            Guid sessionId = Log.SessionSummary.Id;

            LiveSessionsClient sessions = new LiveSessionsClient(m_Server.ClientConnectionOptions, Guid.NewGuid(), new UserDataPreferences());
            sessions.Start();
            try
            {
                // Refresh is called on every poll, so a listing fetched before the agent
                // registered is not what gets checked.
                Assert.True(WaitFor(() => { sessions.Refresh(); return sessions.Sessions.Contains(sessionId); }), "the viewer never saw the agent's session");
                LiveSession session = sessions.FindLiveSession(sessionId);

                ConcurrentQueue<string> received = new ConcurrentQueue<string>();
                // The handler is attached before Connect, so backlog messages raised right after
                // connecting are not missed.
                session.MessageAvailable += (sender, e) => received.Enqueue(e.Message.Caption);
                session.Connect();
                Assert.True(WaitFor(() => received.Contains("before the viewer")), "the backlog was not relayed");

                Log.Write(LogMessageSeverity.Error, "Tests", "after the viewer", "details {0}", 42);
                Assert.True(WaitFor(() => received.Contains("after the viewer")), "a new message was not relayed");
                Assert.Equal(LogMessageSeverity.Error, session.GetMessageBuffer().Last().Severity);

                Log.EndSession();
                Assert.True(WaitFor(() => { sessions.Refresh(); return !sessions.Sessions.Contains(sessionId); }), "the ended session stayed listed");
                // Reads the server's private m_Conversations field by reflection. If that field is
                // renamed, GetField returns null and the lambda throws instead of timing out.
                Assert.True(WaitFor(() => ((ICollection)typeof(LiveMonitorServer).GetField("m_Conversations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Server)).Count == 0), "the ended conversation stayed with the server");
            }
            finally
            {
                // Closing in finally keeps a failed assertion from leaving a client running into
                // the next test.
                sessions.Close();
            }
        }

        [Fact]
        public void A_restarted_server_still_tells_a_viewer_of_new_sessions()
        {
            // Stop then Start on the same instance, before any viewer or agent connects, checks
            // that a restarted server still announces new sessions.
            m_Server.Stop();
            m_Server.Start();
            LiveSessionsClient sessions = new LiveSessionsClient(m_Server.ClientConnectionOptions, Guid.NewGuid(), new UserDataPreferences());
            sessions.Start();
            try
            {
                Log.StartSession("Tests", "Restarted", new Version(1, 0));
                Log.StartLiveStream(m_Server.AgentConnectionOptions);
                Guid sessionId = Log.SessionSummary.Id;

                Assert.True(WaitFor(() => { sessions.Refresh(); return sessions.Sessions.Contains(sessionId); }), "the viewer never saw the agent's session");
            }
            finally
            {
                sessions.Close();
            }
        }

        [Fact]
        public void A_viewer_asking_for_an_unknown_session_is_refused()
        {
            int messages = 0;
            // Every id is a new random Guid, so no session can match and the server is expected to
            // close the subscriber.
            LiveSessionSubscriber viewer = new LiveSessionSubscriber(m_Server.ClientConnectionOptions, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 0);
            viewer.MessageAvailable += (sender, e) => Interlocked.Increment(ref messages);
            viewer.Start();

            Assert.True(WaitFor(() => viewer.IsClosed), "the server kept the viewer");
            Assert.False(viewer.IsStreaming);
            Assert.Equal(0, messages);
        }

        [Fact]
        public void A_live_session_list_takes_its_source_changes_under_its_lock()
        {
            BindingListEx<LiveSession> source = new BindingListEx<LiveSession>();
            LiveSessionCollection sessions = new LiveSessionCollection(source, null, true);
            LiveSession session = new LiveSession(new SessionHeader { Id = Guid.NewGuid() });
            // Adding to the source list on another thread must block while the collection's
            // SyncLock is held.
            Thread adder = new Thread(() => source.Add(session));

            lock (sessions.SyncLock)
            {
                adder.Start();
                // Join(500) returns false when the thread is still running after 500 ms, which
                // means the Add is waiting on the lock.
                Assert.False(adder.Join(500), "the list changed while its lock was held");
            }

            // Once the lock is released the Add can finish, and the collection then finds the same
            // instance by its Id.
            adder.Join();
            Assert.Same(session, sessions[session.Id]);
        }

        [Fact]
        public void An_event_metric_is_read_back_from_the_session_file()
        {
            Log.StartSession("Tests", "Metrics", new Version(2, 0));
            string fileName = Log.SessionFileName;
            // 125000 ticks at 10000 ticks per millisecond is 12.5 ms, which the unit "ms" gives as
            // "12.5". The tab in Url checks that it survives the file round trip.
            EventMetric.Write(new RequestMetric { Url = "/a\tb", Duration = TimeSpan.FromTicks(125000), Error = new InvalidOperationException("bad") });
            Log.EndSession();

            Session session = Session.Load(fileName);

            MetricSample sample = Assert.Single(session.MetricSamples);
            // The key joins the attribute's three parts with dots.
            Assert.Equal("Tests.Web.Request", sample.Key);
            Assert.Equal("/a\tb", sample.Values["Url"]);
            Assert.Equal("12.5", sample.Values["Duration"]);
            Assert.Equal("System.InvalidOperationException: bad", sample.Values["Error"]);
            Assert.Equal(SessionStatus.Normal, session.Status);
            Assert.Equal("Metrics", session.Summary.Application);
            Assert.False(session.HasCorruptData);
        }

        [Fact]
        public void A_session_file_cut_off_while_running_reads_as_running_with_its_whole_messages()
        {
            Log.StartSession("Tests", "Crash", new Version(1, 0));
            string fileName = Log.SessionFileName;
            // Written as queued with an inner exception, so the loaded message must carry both
            // exceptions in order, outer first.
            Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, new ArgumentException("outer", new FormatException("inner")), "Tests", "failed", null);
            Log.Write(LogMessageSeverity.Warning, "Tests", "second", null);

            // a crash leaves the last line half written
            byte[] bytes;
            // FileShare.ReadWrite lets this read the file while the running session still has it
            // open for writing.
            using (FileStream running = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MemoryStream copied = new MemoryStream())
            {
                running.CopyTo(copied);
                bytes = copied.ToArray();
            }
            string copy = Path.Combine(m_Folder, "cut.gsf");
            // Cutting 20 bytes leaves the second message incomplete, so only the first loads and
            // the file is marked corrupt.
            File.WriteAllBytes(copy, bytes.Take(bytes.Length - 20).ToArray());

            Session session = Session.Load(copy);

            Assert.Equal(SessionStatus.Running, session.Status);
            Assert.True(session.HasCorruptData);
            LogMessage failed = Assert.Single(session.Messages);
            Assert.Equal(new[] { "outer", "inner" }, failed.Exceptions.Select(e => e.Message));
            Assert.Equal(1, session.ErrorCount);
        }

        /// <summary>
        /// Polls every 50 ms, returning true as soon as the condition holds and false once 15
        /// seconds pass. UtcNow keeps the deadline unaffected by local clock changes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// The three attribute strings form the metric key checked above. Each property is one
        /// value column, with a summary function and an optional unit.
        /// </summary>
        [EventMetric("Tests", "Web", "Request")]
        private sealed class RequestMetric
        {
            [EventMetricValue("Url", SummaryFunction.Count, null, Caption = "URL")]
            public string Url { get; set; }

            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration { get; set; }

            [EventMetricValue("Error", SummaryFunction.Info)]
            public Exception Error { get; set; }
        }
    }
}
