/*
 * Covers how persisted connections survive a failed start and how StopPersistedConnection tears
 * them down. The first test starts with no server, then launches one on the same port and waits
 * for the retry to sync a flagged user and bring the event log online before stopping. The second
 * checks that Stop ignores unknown ids, acts once per device, handles a device without attributes,
 * and reaches a connection still waiting to be retried.
 */
using System;
using System.Linq;
using IR.Integriti;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Xunit;

namespace CQRiTPlugin.Tests
{
    public class PersistedConnectionTests
    {
        [Fact]
        public void A_failed_start_is_retried_once_the_server_answers_and_stop_shuts_it_down()
        {
            var host = new InMemoryHost();
            var plugin = Plugin.Load(host);
            var port = CQRiTServer.FreePort();
            // Sync settings give the retry visible work: the flagged user must turn up on the
            // server.
            var device = Plugin.Device(plugin, Plugin.SyncSettings(port));
            var user = new User { FirstName = "Ann" };
            user.CustomFields["IsCQRiTUser"] = true;
            host.Save(user, null);

            var connection = new CQRiTPluginDescription.ConnectionDetails(device, host);
            // No server yet, so Start returns false and reports a connection error as Offline,
            // with no later state replacing it.
            Assert.False(connection.Start());
            Assert.Contains(host.DeviceStates.Copy(), s => s.State == DeviceState.Offline && s.Message.StartsWith("Failed: Connection Error: ("));
            Assert.Equal(DeviceState.Offline, host.DeviceStates.Copy().Last().State);

            // Same port as the failed start, so the retry finds this server.
            using (var server = new CQRiTServer(port).Start())
            {
                // The longer 40 s limit covers both the retry and the user sync that follows it.
                Plugin.WaitUntil(() => server.Client().GetUserByID((uint)user.ID) != null
                    && host.DeviceStates.Copy().Any(s => s.Message.StartsWith("EventLogState: Online")), 40);

                host.RegisterDevice(device); // as BeginPersistedConnection does behind the licence check
                plugin.StopPersistedConnection(device.Id);
                // Both monitors are cleared on the test's own connection object, so Stop acted on
                // the very instance that was retried.
                Assert.Null(connection.EventLogMonitor);
                Assert.Null(connection.UserMonitor);
                Assert.Empty(host.RegisteredDevices);
                Assert.Equal((device.Id, DeviceState.Offline, "Persisted Connection Stopped"), host.DeviceStates.Last());
            }
        }

        [Fact]
        public void Stop_acts_only_on_a_connection_the_plugin_holds()
        {
            var host = new InMemoryHost();
            var plugin = Plugin.Load(host);
            var device = Plugin.Device(plugin, Plugin.Settings(CQRiTServer.FreePort()));
            plugin.AssignDeviceIntegritiAPI(device, host);
            host.RegisterDevice(device);

            // An id the plug-in does not hold changes neither the states nor the registrations.
            plugin.StopPersistedConnection(Guid.NewGuid());
            Assert.Empty(host.DeviceStates);
            Assert.Equal(new[] { device.Id }, host.RegisteredDevices);

            plugin.StopPersistedConnection(device.Id);
            Assert.Empty(host.RegisteredDevices);
            Assert.Equal((device.Id, DeviceState.Offline, "Persisted Connection Stopped"), host.DeviceStates.Single());

            // A second stop of the same id adds no state.
            plugin.StopPersistedConnection(device.Id);
            Assert.Single(host.DeviceStates);

            // Without stored attributes the device still stops once assigned.
            var bare = new DeviceInfo { Id = Guid.NewGuid() }; // no stored attributes
            plugin.AssignDeviceIntegritiAPI(bare, host);
            plugin.StopPersistedConnection(bare.Id);
            Assert.Equal((bare.Id, DeviceState.Offline, "Persisted Connection Stopped"), host.DeviceStates.Last());

            // A connection whose start failed waits on the retry list, and stops from there.
            var waiting = Plugin.Device(plugin, Plugin.SyncSettings(CQRiTServer.FreePort()));
            host.RegisterDevice(waiting);
            // The failed start leaves this connection only on the retry list, yet Stop still finds
            // it.
            Assert.False(new CQRiTPluginDescription.ConnectionDetails(waiting, host).Start());
            plugin.StopPersistedConnection(waiting.Id);
            Assert.Empty(host.RegisteredDevices);
            Assert.Equal((waiting.Id, DeviceState.Offline, "Persisted Connection Stopped"), host.DeviceStates.Last());
        }
    }
}
