using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Forms;
using IR.Integriti.Communication;
using IR.Integriti.Community;
using IR.Integriti.Integration.Common;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Util;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using IR.Integriti.Integration.IntegritiInterface;
using IR.Integriti.LicenceHelper;
using IR.Integriti.Integration.IntegritiInterface.IntegritiEditors;
using IR.Integriti.Manager.Editors;
using IR.Integriti.Manager.IntegrationPures.DeviceEditors;
using IR.ORM.SQLCEHelpers;
using VelreLix.CQReXchange.GenericInterface.Contracts;
using IR.Integration.CQRiTPlugin;
using IR.Integriti.Common;
using IR.Integriti.DbObjects;
using System.Reflection;
using System.Threading;

namespace CQRiTPlugin
{
    /// <summary>
    /// This is the class that is used to tell Integriti what is available in this Plugin
    /// </summary>
    public class CQRiTPluginDescription : IPluginDescription, IIntegritiPluginDescription, IPersistedConnection, IUseDefaultConfigurationEditor
    {
        /// <summary>
        /// The host identifies the plugin by this value, so it must stay fixed across builds.
        /// </summary>
        public Guid PluginId
        {
            get
            {
                return new Guid("51CBE634-83FA-4380-8FAB-94E9AEAC8941");
            }
        }

        /// <summary>
        /// The name carries the assembly's build timestamp, so it changes with every build.
        /// </summary>
        public string PluginName
        {
            get {
                return
                    "CQRiTPlugin " + AssemblyHelper.GetBuildTimestamp(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Passed to the licence check in BeginPersistedConnection as the minimum feature version
        /// the host must support.
        /// </summary>
        public const int REQUIRED_VERSION_NUMBER = 19;

        // We provide a static so other parts of the plugin can access the framework
        public static IHostInterface HostInterface { get; private set; }


        /// <summary>
        /// Holds the latest state of each of a device's two monitors and reports one combined state
        /// to the host on every change.
        /// </summary>
        public class ConnectionStatus
        {
            private Guid deviceId;
            private DeviceState _userState;
            private DeviceState _eventLogState;
            private string _stateUserMessage;
            private string _eventLogMessage;

            /// <summary>
            /// Both monitors start in ERROR, so the device reads as ERROR until a monitor reports
            /// OK.
            /// </summary>
            public ConnectionStatus(Guid deviceId)
            {
                this.deviceId = deviceId;
                this._userState = DeviceState.ERROR;
                this._eventLogState = DeviceState.ERROR;

            }

            public void SetUserMonitorState(DeviceState state, string message)
            {
                _userState = state;
                _stateUserMessage = message;
                PropagateState();
            }
            public void SetEventLogState(DeviceState state, string message)
            {
                _eventLogState = state;
                _eventLogMessage = message;
                PropagateState();

            }

            /// <summary>
            /// The device is OK when either monitor is OK, for example user OK and event log ERROR
            /// gives OK. Each part of the description shows its message, or the bare state when the
            /// message is null or empty.
            /// </summary>
            private void PropagateState()
            {
                var overallState = _userState == DeviceState.OK || _eventLogState == DeviceState.OK ? DeviceState.OK : DeviceState.ERROR;

                // The UMx label takes the event log values and RMx takes the user values, so keep
                // that pairing when changing the text.
                var description = "UMx: " + (String.IsNullOrEmpty(_eventLogMessage) ? _eventLogState.ToString() : _eventLogMessage);
                description += ", RMx: " + (String.IsNullOrEmpty(_stateUserMessage) ? _userState.ToString() : _stateUserMessage);

                HostInterface.UpdateDeviceState(deviceId, overallState, description);
            }
        }

        /// <summary>
        /// Per-device runtime record: the monitors, the device, its API handle and its status. The
        /// same instance moves between the running and failed collections.
        /// </summary>
        public class ConnectionDetails
        {

            private CQRiTEventLogMonitor _eventLogMonitor;
            private CQRiTUserMonitor _userMonitor;

            private DeviceInfo device;
            private IApi _IntegritiAPI;
            private ConnectionStatus _status;

            public ConnectionDetails(DeviceInfo device, IApi IntegritiAPI)
            {
                this.Device = device;
                Status = new ConnectionStatus(device.DeviceId);
                this.IntegritiAPI = IntegritiAPI;
            }

            public CQRiTEventLogMonitor EventLogMonitor { get { return _eventLogMonitor; }set { _eventLogMonitor = value; } }
            public CQRiTUserMonitor UserMonitor { get { return _userMonitor; } set { _userMonitor = value; } }
            public DeviceInfo Device { get => device; set => device = value; }
            public IApi IntegritiAPI { get => _IntegritiAPI; set => _IntegritiAPI = value; }
            public ConnectionStatus Status { get => _status; set => _status = value; }

            /// <summary>
            /// Returns false on any exception after stopping whatever monitors were created, so a
            /// retry always starts from a clean state.
            /// </summary>
            public Boolean Start()
            {
                Device.LogTrace("ConnectionDetails Start()");
                HostInterface.UpdateDeviceState(Device.DeviceId, DeviceState.OK, "The Device is establishing an Integriti Internal connection");
                try
                {
                    CQRiTGenericDeviceData deviceData = IntegrationSerializeHelper.DeserializeItem<CQRiTGenericDeviceData>(Device.Attributes); //Get the JSON from device attributes using the serialize helper
                    // Stop the monitors of an earlier start before they are replaced.
                    Shutdown();
                    // The user monitor is also created when only the event log monitor is enabled.
                    if (deviceData.EnableUserMonitor || deviceData.EnableEventLogMonitor)
                    {
                        UserMonitor = new CQRiTUserMonitor(Device.DeviceId, deviceData, HostInterface, IntegritiAPI);
                    }

                    if (deviceData.EnableEventLogMonitor)
                    {
                        EventLogMonitor = new CQRiTEventLogMonitor(Device.DeviceId, deviceData, Device, HostInterface, IntegritiAPI);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    HostInterface.UpdateDeviceState(Device.DeviceId, DeviceState.ERROR, String.Format("Failed to deserialize device details {0}", ex.Message));
                    Device.LogError(String.Format("CQRiTPluginDescription ConnectionDetails Start() {0}{1}", ex.Message, ex.StackTrace));
                    Shutdown();
                    return false;
                }
            }

            public void Shutdown()
            {
                if (UserMonitor != null)
                {
                    UserMonitor.Stop();
                    UserMonitor = null;
                }
                if (EventLogMonitor != null)
                {
                    EventLogMonitor.Stop();
                    EventLogMonitor = null;
                }
            }
        }

        /// <summary>
        /// Static so that every description instance and the timer callback share one set of
        /// devices. Only some accesses take sLock.
        /// </summary>
        private static Dictionary<Guid, ConnectionDetails> RunningPlugins = new Dictionary<Guid, ConnectionDetails>();
        private static List<ConnectionDetails> FailedIniialisation = new List<ConnectionDetails>();
        private static readonly object sLock = new object();
        /// <summary>
        /// Created idle with an infinite due time. AddConnectionToFailedReconnection arms it.
        /// </summary>
        private static System.Threading.Timer _reconnectionTimer = new System.Threading.Timer(ReconnectionCallback, null, Timeout.Infinite, 60000);

        /// <summary>
        /// Called when a device is added. Stored attributes are reused, otherwise defaults are
        /// returned, and any non-generic device gets null.
        /// </summary>
        public object RetrieveAttributesForDefaultEditor(DeviceInfo context)
        { //This is called when an instance of the plugin device is being added to Integriti and will serve as teh base values for any new instances added
            if (context.DeviceType == DeviceType.GenericInterface)
            {
                return IntegrationSerializeHelper.DeserializeItem<CQRiTGenericDeviceData>(context.Attributes) ?? new CQRiTGenericDeviceData(); //Desrialise any existing values, or return a new version for our settings
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null unless the device is a generic interface and the value is
        /// CQRiTGenericDeviceData.
        /// </summary>
        public string SerializeDeviceAttributes(DeviceInfo context, object attributes)
        { //This is called when you hit the JSON button to turn the editor collection of values into JSON
            CQRiTGenericDeviceData deviceData = attributes as CQRiTGenericDeviceData;
            if (context.DeviceType == DeviceType.GenericInterface && deviceData != null)
            {
                return IntegrationSerializeHelper.SerializeItem(deviceData);
            }
            else
            {
                return null;
            }
        }

        public object RetrieveCustomRepositoryEditorForField(DeviceInfo context, string fieldName)
        { //Not in use but could be used to create a specififc editor for a specific feild in your JSON
            return null;
        }

        /// <summary>
        /// Iterates a snapshot taken under sLock, so entries can be removed during the loop. A device
        /// that starts is moved to the running map. Devices that fail stay queued for the next tick,
        /// and the timer keeps firing every 60 seconds even when the list is empty.
        /// </summary>
        public static void ReconnectionCallback(Object state)
        {
            List<ConnectionDetails> failed;
            lock (sLock)
            {
                failed = FailedIniialisation.ToList();
            }
            foreach (var desc in failed)
            {
                if (desc.Start())
                {
                    lock (sLock)
                    {
                        //device initialized, remove from failed dictionary and add to running.
                        FailedIniialisation.Remove(desc);
                    }
                    RunningPlugins[desc.Device.DeviceId] = desc;
                }
            }
        }

        public void Initialize(IHostInterface hostInterface)
        { // This is a call to our class with the reference to the Plugin bases to access its methods
            HostInterface = hostInterface;
        }

        public void Unload()
        {
        }

        /// <summary>
        /// The licence checks run before any device lookup. A device still waiting for retry is
        /// left to the timer.
        /// </summary>
        public void BeginPersistedConnection(DeviceInfo device)
        {
            IntegritiLicenceHelper.FeatureSupported(
                HostInterface,
                REQUIRED_VERSION_NUMBER, false);
            IntegratorConnectionLicenceHelper.ValidateIntegriterConnectionLicence(
                HostInterface);

            if (FailedIniialisation.Any(d => d.Device.DeviceId.Equals(device.DeviceId)))
            {
                return;
            }

            // Only devices already registered through AssignDeviceIntegritiAPI are started.
            // Unknown ids do nothing.
            if (RunningPlugins.TryGetValue(device.DeviceId, out var deviceDetails))
            {
                HostInterface.UploadDeviceEvents("Connection re-initialized", new List<DeviceInfo>(), EventCategory.System);
                if (!RunningPlugins[device.DeviceId].Start())
                {
                    AddConnectionToFailedReconnection(deviceDetails);
                }
            }
        }

        /// <summary>
        /// Stops the monitors before removing the entry, then reports the device as ERROR. A device
        /// waiting for a retry leaves the failed list too. Unknown ids are ignored.
        /// </summary>
        public void StopPersistedConnection(Guid deviceId)
        {
            ConnectionDetails deviceDetails;
            lock (sLock)
            {
                deviceDetails = FailedIniialisation.FirstOrDefault(d => d.Device.DeviceId.Equals(deviceId));
                FailedIniialisation.Remove(deviceDetails);
            }
            if (deviceDetails != null || RunningPlugins.TryGetValue(deviceId, out deviceDetails))
            {
                deviceDetails.Shutdown();
                var removed = RunningPlugins.Remove(deviceId);
                HostInterface.UploadDeviceEvents("Connection shutdown", new List<DeviceInfo>(), EventCategory.System);
                HostInterface.UpdateDeviceState(deviceId, DeviceState.ERROR, "The Device has shut down the Integriti internal connection");
            }
        }

        /// <summary>
        /// Removes the device from the running map and queues it at most once. The first retry
        /// comes after 10 seconds, then every 60 seconds.
        /// </summary>
        private static void AddConnectionToFailedReconnection(ConnectionDetails player)
        {
            lock (sLock)
            {
                HostInterface.UpdateDeviceState(player.Device.DeviceId, DeviceState.ERROR, "The device failed to initialize and will retry again in a moment");
                RunningPlugins.Remove(player.Device.DeviceId);
                if (!FailedIniialisation.Contains(player))
                {
                    FailedIniialisation.Add(player);
                }
            }
            _reconnectionTimer.Change(10000, 60000);

        }

        public DeviceType RetrieveNewDeviceType()
        {
            return DeviceType.GenericInterface; //The master controller for very advanced integrations
        }

        public Type RetrieveEditorType(DeviceInfo context)
        {
            return null;
        }

        public string SerializePluginObject(object data)
        {
            return null;
        }

        public IDeviceConnection CreateDeviceConnection(DeviceInfo deviceInfo)
        { //This is where the editor will go for the device to do Peer to Peer operations
            return null;
        }

        public Type RetrieveDeviceConnectionType(DeviceInfo deviceInfo)
        { //This is the connection type for the Peer to Peer
            return null;
        }

        public string RetrieveIntegrationKey()
        {
            return "TranscoderCQRST";
        }

        /// <summary>
        /// Replaces any earlier record for this device without shutting down its monitors.
        /// </summary>
        public void AssignDeviceIntegritiAPI(DeviceInfo device, IApi integritiAPI)
        {
            RunningPlugins[device.DeviceId] = new ConnectionDetails(device, integritiAPI);
        }
    }
}
