/*
 * Checks that the event-log monitor carries server events into the host's review list,
 * acknowledges them on the server, and reports its state. Each test launches a server process and
 * builds a connection through Start with event-log monitoring on. It injects events by typing
 * lines into the server, then polls the host's lists, because the monitor delivers asynchronously.
 * Shutdown sits in a finally block so no monitor outlives its test. The last test aims at a port
 * where nothing listens.
 */
using System.Linq;
using System.Threading;
using IR.Integriti;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Xunit;

namespace CQRiTPlugin.Tests
{
    public class EventLogMonitorTests
    {
        /// <summary>
        /// Loads the plug-in into the given host, builds settings for the port, always turns
        /// MonitorEventLog on and sets MonitorAlarms as given, then asserts that Start succeeded;
        /// the caller owns the returned connection and must shut it down.
        /// </summary>
        private static CQRiTPluginDescription.ConnectionDetails Start(InMemoryHost host, int port, bool monitorAlarms)
        {
            var plugin = Plugin.Load(host);
            var settings = Plugin.Settings(port);
            settings.MonitorAlarms = monitorAlarms;
            settings.MonitorEventLog = true;
            var connection = new CQRiTPluginDescription.ConnectionDetails(Plugin.Device(plugin, settings), host);
            Assert.True(connection.Start());
            return connection;
        }

        [Fact]
        public void Alarms_and_events_reach_the_review_and_are_acknowledged()
        {
            using (var server = new CQRiTServer().Start())
            {
                var host = new InMemoryHost();
                var connection = Start(host, server.Port, monitorAlarms: true);
                try
                {
                    server.Type("alarm door forced");
                    server.Type("key 4 taken");
                    // Waits for both entries before comparing the whole list; a plain assertion
                    // could run before the monitor has delivered anything.
                    Plugin.WaitUntil(() => host.Review.Copy().Count >= 2);
                    Assert.Equal(new[] { "Alarm: alarm door forced", "Normal: key 4 taken" }, host.Review.Copy());
                    // HasLogEvents going false means the server's queue is empty, so both events
                    // were acknowledged, not just read.
                    Plugin.WaitUntil(() => !server.Client().HasLogEvents());
                    // These settings never enable the user monitor, so that part reads Offline
                    // while the event log's Online still makes the device Online.
                    Assert.Contains((connection.Device.Id, DeviceState.Online, "EventLogState: Online\nUserMonitorState: Offline"), host.DeviceStates.Copy());
                }
                finally
                {
                    connection.Shutdown();
                }
            }
        }

        [Fact]
        public void An_alarm_is_acknowledged_but_not_shown_while_monitor_alarms_is_off()
        {
            using (var server = new CQRiTServer().Start())
            {
                var host = new InMemoryHost();
                var connection = Start(host, server.Port, monitorAlarms: false);
                try
                {
                    server.Type("alarm door forced");
                    server.Type("key 4 taken");
                    // The alarm gives no review entry here, so the wait is for the one normal
                    // entry plus an empty server queue, which shows the alarm was acknowledged
                    // anyway.
                    Plugin.WaitUntil(() => host.Review.Copy().Count >= 1 && !server.Client().HasLogEvents());
                    Assert.Equal(new[] { "Normal: key 4 taken" }, host.Review.Copy());
                }
                finally
                {
                    connection.Shutdown();
                }
            }
        }

        [Fact]
        public void Starting_again_closes_the_monitor_of_the_first_start()
        {
            using (var server = new CQRiTServer().Start())
            {
                var host = new InMemoryHost();
                var connection = Start(host, server.Port, monitorAlarms: true);
                // A second Start on the same connection, then a single Shutdown: if the first
                // start's monitor survived, it would still poll and pick up the event typed next.
                Assert.True(connection.Start());
                connection.Shutdown();

                server.Type("key 4 taken");
                Thread.Sleep(7000); // longer than the monitor's 5 s poll
                // The event stays unacknowledged and the review stays empty, so no monitor from
                // either start is still polling.
                Assert.True(server.Client().HasLogEvents());
                Assert.Empty(host.Review);
            }
        }

        [Fact]
        public void A_port_where_nothing_listens_puts_the_event_log_offline_and_says_so_in_the_review()
        {
            var host = new InMemoryHost();
            // FreePort's listener is already stopped, so connecting fails; Start still returns
            // true (asserted inside Start), and the failure surfaces in the review, device states
            // and log.
            var connection = Start(host, CQRiTServer.FreePort(), monitorAlarms: true);
            Plugin.WaitUntil(() => host.Review.Copy().Count >= 1);
            connection.Shutdown();

            Assert.StartsWith("Alarm: CQRiT event log monitor failed: ", host.Review.Single());
            // The event-log part carries the failure text rather than the plain word Offline.
            Assert.Contains(host.DeviceStates, s => s.State == DeviceState.Offline && s.Message.StartsWith("EventLogState: ") && !s.Message.StartsWith("EventLogState: Offline"));
            Assert.Contains(host.Log, l => l.StartsWith("Error: CQRiT: Failed to start"));
        }
    }
}
