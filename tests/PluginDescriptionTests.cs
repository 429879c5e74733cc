/*
 * Checks what the plug-in description declares to the host (id, name, device type, integration
 * key, licence requirements, transitions and processor target) and how its settings behave:
 * defaults, a round trip through device attributes, and which custom-field keys the editor shows.
 * It also confirms the licence check refuses a persisted connection, and that ConnectionStatus
 * merges the event-log and user-monitor states into one device state.
 */
using System;
using System.Linq;
using IR.Integriti;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Newtonsoft.Json;
using Xunit;

namespace CQRiTPlugin.Tests
{
    public class PluginDescriptionTests
    {
        [Fact]
        public void Discovery_gives_one_description_with_its_requirements()
        {
            var description = new CQRiTPluginHost().GetPluginDescriptors().Single();

            Assert.Equal(new Guid("ba9c22b9-9310-4f81-956d-b1361e1afd54"), description.PluginId);
            // StartsWith allows the name to carry more after the integration name.
            Assert.StartsWith(CQRiTPluginDescription.IntegrationName, description.PluginName);
            Assert.Equal(DeviceType.Server, description.RetrieveNewDeviceType());
            Assert.Equal("cqrit", ((IIntegritiPluginDescription)description).RetrieveIntegrationKey());
            var licence = (ISpecifyLicenseRequirements)description;
            Assert.Equal(20, licence.RequiredVersionLicense);
            Assert.Equal(new[] { 31 }, licence.RequiredFeatureLicenses);
            var transitions = ((ISpecifySupportedTransitions)description).GetSupportedTransitions();
            Assert.NotEmpty(transitions);
            // Equal to its Distinct form, so no transition is listed twice.
            Assert.Equal(transitions.Distinct(), transitions);
            Assert.Equal(ProcessorType.X86, ((ISpecifyTargetProcessorType)description).GetTargetProcessorType());
        }

        [Fact]
        public void Settings_default_and_round_trip_through_the_device_attributes()
        {
            IUseDefaultConfigurationEditor editor = new CQRiTPluginDescription();
            // A DeviceInfo without attributes yields the defaults.
            var defaults = (CQRiTGenericDeviceData)editor.RetrieveAttributesForDefaultEditor(new DeviceInfo());
            Assert.Equal("127.0.0.1", defaults.Address);
            Assert.Equal(5001, defaults.Port);

            var settings = new CQRiTGenericDeviceData { Address = "localhost", Port = 6000, SecurityToken = "t", MonitorAlarms = true, SyncUsers = true, CustomFieldCQRiTUserGroup = "Group" };
            var device = new DeviceInfo { Attributes = editor.SerializeDeviceAttributes(new DeviceInfo(), settings) };
            var back = editor.RetrieveAttributesForDefaultEditor(device);
            // Comparing the JSON of both objects checks every serialized property, not only those
            // set here.
            Assert.Equal(JsonConvert.SerializeObject(settings), JsonConvert.SerializeObject(back));

            // Anything other than CQRiTGenericDeviceData gives null attributes instead of
            // throwing.
            Assert.Null(editor.SerializeDeviceAttributes(new DeviceInfo(), "not settings"));
        }

        [Fact]
        public void Custom_field_keys_are_hidden_only_while_sync_users_is_off()
        {
            var keys = new[] { "CustomFieldIsCQRiTUser", "CustomFieldCQRiTUserID", "CustomFieldCQRiTUserGroup" };
            var off = new CQRiTGenericDeviceData();
            var on = new CQRiTGenericDeviceData { SyncUsers = true };

            // The three keys follow SyncUsers, while unrelated keys such as Address stay visible.
            Assert.All(keys, k => Assert.False(off.IsPropertyVisible(k)));
            Assert.All(keys, k => Assert.True(on.IsPropertyVisible(k)));
            Assert.True(off.IsPropertyVisible("Address"));
        }

        [Fact]
        public void The_licence_check_refuses_a_persisted_connection_and_nothing_starts()
        {
            var host = new InMemoryHost();
            var plugin = Plugin.Load(host);
            var device = Plugin.Device(plugin, Plugin.Settings(CQRiTServer.FreePort()));
            plugin.AssignDeviceIntegritiAPI(device, host);

            // The licence check refuses here and throws before any device is registered or any
            // state reported.
            Assert.Throws<UnauthorizedAccessException>(() => ((IPersistedConnection)plugin).BeginPersistedConnection(device));
            Assert.Empty(host.RegisteredDevices);
            Assert.Empty(host.DeviceStates);
        }

        [Fact]
        public void Connection_status_is_online_while_either_part_is()
        {
            var host = new InMemoryHost();
            // Loading initializes the plug-in with this host, where ConnectionStatus reports; the
            // returned description is not needed.
            Plugin.Load(host);
            var id = Guid.NewGuid();
            var status = new CQRiTPluginDescription.ConnectionStatus(id);

            // An empty message is replaced by the state's name, giving "EventLogState: Online".
            status.SetEventLogState(DeviceState.Online, "");
            Assert.Equal((id, DeviceState.Online, "EventLogState: Online\nUserMonitorState: Offline"), host.DeviceStates.Last());

            status.SetUserMonitorState(DeviceState.Online, "syncing");
            status.SetEventLogState(DeviceState.OfflineBadAddress, "refused");
            // The event log is now bad-address but the user monitor is Online, so the device stays
            // Online and both non-empty messages appear as given.
            Assert.Equal((id, DeviceState.Online, "EventLogState: refused\nUserMonitorState: syncing"), host.DeviceStates.Last());

            // A null message shows as "Offline"; with neither part online the device goes plain
            // Offline, not bad-address.
            status.SetUserMonitorState(DeviceState.Offline, null);
            Assert.Equal((id, DeviceState.Offline, "EventLogState: refused\nUserMonitorState: Offline"), host.DeviceStates.Last());
        }
    }
}
