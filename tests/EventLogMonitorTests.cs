using System.Linq;
using IR.Integriti;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Xunit;

namespace CQRiTPlugin.Tests
{
    public class EventLogMonitorTests
    {
        [Fact]
        public void Alarms_and_events_reach_the_review_and_are_acknowledged()
        {
            using (var server = new CQRiTServer().Start())
            {
                var host = new InMemoryHost();
                var plugin = Plugin.Load(host);
                var settings = Plugin.Settings(server.Port);
                settings.MonitorAlarms = true;
                settings.MonitorEventLog = true;
                var device = Plugin.Device(plugin, settings);
                var connection = new CQRiTPluginDescription.ConnectionDetails(device, host);
                Assert.True(connection.Start());
                try
                {
                    server.Type("alarm door forced");
                    server.Type("key 4 taken");
                    Plugin.WaitUntil(() => host.Review.Count >= 2);
                    Assert.Contains("Alarm: alarm door forced", host.Review);
                    Assert.Contains("Normal: key 4 taken", host.Review);
                    Plugin.WaitUntil(() => !server.Client().HasLogEvents());
                    Assert.Contains(host.DeviceStates, s => s.State == DeviceState.Online && s.Message.StartsWith("EventLogState: Online"));
                }
                finally
                {
                    connection.Shutdown();
                }
            }
        }
    }
}
