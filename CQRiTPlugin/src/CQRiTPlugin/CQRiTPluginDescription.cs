/*
 * Connects the plugin to the Integriti host, describing the plugin and managing one persisted
 * connection per device. AssignDeviceIntegritiAPI stores a ConnectionDetails in the static
 * ConnectionDictionary, and BeginPersistedConnection checks licences, registers the device and
 * starts it. Start replaces the device's event log monitor and, when Sync Users is set, its user
 * monitor. A failed start marks the device offline and moves it to RetryList, where a timer
 * retries it and moves it back on success. StopPersistedConnection shuts a connection down from
 * either collection and unregisters the device.
 */
using System;
using System.Collections.Generic;
using IR.Integration.Util;
using IR.Integriti;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using IR.Integriti.Integration.IntegritiInterface;
using System.Linq;
using System.Reflection;
using IR.Integriti.DbObjects;
using IR.Integriti.Common;
using System.Threading;

namespace CQRiTPlugin
{
    /// <summary>
    /// Most host hooks here return null or fixed values, so device settings are edited through the
    /// default editor as CQRiTGenericDeviceData, and each new device is created as a server.
    /// </summary>
    public class CQRiTPluginDescription : IPluginDescription, IIntegritiPluginDescription, IPersistedConnection, IUseDefaultConfigurationEditor, ISpecifyLicenseRequirements, ISpecifySupportedTransitions, ISpecifyTargetProcessorType
    {
        public const string CQRIT_CARD_TEMPLATE_RANKING = "CQRiT Card Template Ranking";
        public const string IS_CQRIT_USER_FIELD_NAME = "IsCQRiTUser";
        public const string CQRIT_USER_ID_FIELD_NAME = "CQRiTUserID";
        public const string CQRIT_USER_GROUP_FIELD_NAME = "CQRiTUserGroup";
        /// <summary>
        /// Passed to CheckVersionLicense on every BeginPersistedConnection and reported again by
        /// the obsolete RequiredVersionLicense property.
        /// </summary>
        public const int  REQUIRED_VERSION_NUMBER = 20;
        /// <summary>
        /// Feature licence checked per device in BeginPersistedConnection and listed by
        /// RequiredFeatureLicenses.
        /// </summary>
        public const int  FEATURE_NUMBER = 31;
        
       

        /// <summary>
        /// A new Guid is built on each call, but its value is always the same, so the plugin keeps
        /// one identity.
        /// </summary>
        public Guid PluginId
        {
            get { return new Guid("ba9c22b9-9310-4f81-956d-b1361e1afd54"); }
        }

        public static string IntegrationName
        {
            get
            {
                return CQRiT.CQRiT.CQRiTIntegrationLang.CQRiTIntegrationLang.CQRiT_Integration_Name;
            }
        }

        public string PluginName
        {
            get
            {
                // Appends the version read from the executing assembly's file to the integration
                // name, so the name shown changes with each build.
                return CQRiT.CQRiT.CQRiTIntegrationLang.CQRiTIntegrationLang.CQRiT_Integration_Name + CQRiT.CQRiT.ResourceLib.ResourceLib.RetrieveVersionNumberInDLLFile(Assembly.GetExecutingAssembly().Location);
            }
        }
        /// <summary>
        /// Set only by Initialize and static, so the nested classes and the static timer callback
        /// can reach the host; connection methods need Initialize to have run first.
        /// </summary>
        public static IHostInterface HostInterface { get; private set; }

        public object RetrieveAttributesForDefaultEditor(DeviceInfo context)
        {
            // Falls back to fresh default settings when deserializing the stored attributes yields
            // null.
            return IntegrationSerializeHelper.DeserializeItem<CQRiTGenericDeviceData>(context.Attributes) ?? new CQRiTGenericDeviceData();
        }

        public string SerializeDeviceAttributes(DeviceInfo context, object attributes)
        {
            var editor = attributes as CQRiTGenericDeviceData;
            // Anything other than CQRiTGenericDeviceData serializes to null.
            if (editor == null) return null;
            return IntegrationSerializeHelper.SerializeItem(editor);
        }

        public object RetrieveCustomRepositoryEditorForField(DeviceInfo context, string fieldName)
        {
            return null;
        }

        public void Initialize(IHostInterface hostInterface)
        {
            HostInterface = hostInterface;
        }

        public void Unload()
        {
            
        }

        public DeviceType RetrieveNewDeviceType()
        {
            return DeviceType.Server;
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
        {
            return null;
        }

        public Type RetrieveDeviceConnectionType(DeviceInfo deviceInfo)
        {
            return null;
        }

        #region Persisted Connection
        /// <summary>
        /// Holds connections by device id while they are not waiting for a retry; it is shared by
        /// all instances because it is static.
        /// </summary>
        private static Dictionary<Guid, ConnectionDetails> ConnectionDictionary = new Dictionary<Guid, ConnectionDetails>();
        /// <summary>
        /// Connections whose Start failed; every access in the shown code other than
        /// BeginPersistedConnection's check takes lockRetryList.
        /// </summary>
        private static List<ConnectionDetails> RetryList = new List<ConnectionDetails>();
        private static object lockRetryList = new object();
        /// <summary>
        /// The timer is created stopped (due time Timeout.Infinite) and only starts once RetryList_Enqueue calls
        /// Change. RetryInterval is a const, so it can be used here even though it is declared
        /// further down.
        /// </summary>
        private static Timer RetryTimer = new Timer(new TimerCallback(ReconnectionCallback), null, Timeout.Infinite, RetryInterval);

        public void BeginPersistedConnection(DeviceInfo device)
        {
            // Licence checks run on every begin, before the retry check, so a device waiting for a
            // retry is checked too.
            HostInterface.CheckVersionLicense(REQUIRED_VERSION_NUMBER, false);
            HostInterface.CheckFeatureLicense(device, FEATURE_NUMBER, CQRiT.CQRiT.ResourceLib.ResourceLib.GetAssemblyName() + IntegrationName);
            //Ignore devices already waiting for a reconnection
            if (RetryList.Any(c => c.Device.Id == device.Id)) return;

            ConnectionDetails existingConnection;
            // A device with no AssignDeviceIntegritiAPI entry is not started. Start's result is
            // ignored because a failure has already queued its own retry.
            if (ConnectionDictionary.TryGetValue(device.Id, out existingConnection))
            {
                existingConnection.IntegritiAPI.RegisterDevice(device);
                existingConnection.Start();
            }
        }

        /// <summary>
        /// Called only from Start's failure path. Removing the dictionary entry leaves RetryList as
        /// the only place the connection is held until a retry succeeds.
        /// </summary>
        private static void RetryList_Enqueue(ConnectionDetails connectionDetails)
        {
            lock (lockRetryList)
            {
                HostInterface.UpdateDeviceState(connectionDetails.Device.Id, DeviceState.Offline, "Connection has been put into RetryList");
                //Requeue the connection
                ConnectionDictionary.Remove(connectionDetails.Device.Id);
                // Guards against duplicates when a retry from ReconnectionCallback fails again for
                // a connection that is still listed.
                if (!RetryList.Contains(connectionDetails))
                    RetryList.Add(connectionDetails);
            }
            // Each enqueue resets the timer: the next callback runs 10000 ms later, then every
            // RetryInterval (60000 ms). A second failure 5 s after the first therefore pushes the
            // retry to 10 s after the second failure.
            RetryTimer.Change(10000, RetryInterval);
        }

        /// <summary>
        /// Runs on a timer thread. A connection whose Start fails stays listed and is tried again
        /// on the next tick.
        /// </summary>
        public static void ReconnectionCallback(object state)
        {
            // Iterate over a copy, taken under the lock, because a successful Start removes entries
            // from RetryList and a failed one may enqueue, both during the loop.
            List<ConnectionDetails> retries;
            lock (lockRetryList)
                retries = RetryList.ToList();
            foreach (var cd in retries)
            {
                if (cd.Start())
                {
                    lock (lockRetryList)
                    {
                        RetryList.Remove(cd);
                    }
                    // A connection that succeeds goes back into the dictionary so that
                    // BeginPersistedConnection and StopPersistedConnection find it there.
                    ConnectionDictionary[cd.Device.Id] = cd;
                }
            }
        }

        /// <summary>
        /// One instance is created per ConnectionDetails and given to both monitors. Each setter
        /// records one monitor's part and at once reports the combined state to the host.
        /// </summary>
        public class ConnectionStatus
        {
            private Guid _deviceId;
            private DeviceState _UserMonitorState;
            private DeviceState _EventLogState;
            private string _UserMonitorMessage;
            private string _EventLogMessage;

            public ConnectionStatus(Guid deviceId)
            {
                _deviceId = deviceId;
                _UserMonitorState = DeviceState.Offline;
                _EventLogState = DeviceState.Offline;
            }

            public void SetUserMonitorState(DeviceState state, string message)
            {
                _UserMonitorState = state;
                _UserMonitorMessage = message;
                UpdateAggregatedState();
            }

            public void SetEventLogState(DeviceState state, string message)
            {
                _EventLogState = state;
                _EventLogMessage = message;
                UpdateAggregatedState();
            }

            private void UpdateAggregatedState()
            {
                // The device counts as online if either monitor is online. For example, event log
                // Online with no message and user monitor Offline with message "timeout" reports
                // Online with "EventLogState: Online\nUserMonitorState: timeout".
                DeviceState aggregatedState = _UserMonitorState == DeviceState.Online ||
                                              _EventLogState == DeviceState.Online
                    ? DeviceState.Online
                    : DeviceState.Offline;

                // A null or empty message falls back to the enum name of that monitor's state.
                var aggregatedMessage = "EventLogState: " + (string.IsNullOrEmpty(_EventLogMessage) ? _EventLogState.ToString() : _EventLogMessage);
                aggregatedMessage += "\nUserMonitorState: " + (string.IsNullOrEmpty(_UserMonitorMessage) ? _UserMonitorState.ToString() : _UserMonitorMessage);

                HostInterface.UpdateDeviceState(_deviceId, aggregatedState, aggregatedMessage);
            }
        }

        /// <summary>
        /// Holds the per-device state: the device, its API, both monitors, the shared status and a
        /// logger.
        /// </summary>
        public class ConnectionDetails
        {
            public CQRiTEventLogMonitor EventLogMonitor { get; set; }
            public CQRiTUserMonitor UserMonitor { get; set; }
            public DeviceInfo Device { get; set; }
            public IApi IntegritiAPI { get; set; }
            public ConnectionStatus Status { get; set; }
            public IR.Integration.Util.LoggingOracle LoggingOracle { get; set; }

            public ConnectionDetails(DeviceInfo device, IR.Integriti.Common.IApi IntegritiAPI)
            {
                this.Device = device;
                this.Status = new ConnectionStatus(device.Id);
                CQRiTGenericDeviceData deviceData = IntegrationSerializeHelper.DeserializeItem<CQRiTGenericDeviceData>(Device.Attributes);
                // If the attributes deserialize to null, the logger gets a null level string
                // through the null-conditional access.
                this.LoggingOracle = new LoggingOracle(CQRiT.CQRiT.CQRiTIntegrationLang.CQRiTIntegrationLang.CQRiT_Integration_Name, CQRiTPluginDescription.HostInterface, deviceData?.LoggingLevelString);
                this.IntegritiAPI = IntegritiAPI;
            }

            /// <summary>
            /// Returns true once the monitors exist. On any exception it marks the device offline,
            /// closes any partly opened monitor and queues itself for retry before returning false.
            /// </summary>
            public bool Start()
            {
                LoggingOracle.LogTrace("Starting ConnectionDetails");
                //Update status.
                CQRiTPluginDescription.HostInterface.UpdateDeviceState(Device.Id, DeviceState.Online, "Connecting");


                try
                {
                    //Read device data
                    CQRiTGenericDeviceData deviceData = IntegrationSerializeHelper.DeserializeItem<CQRiTGenericDeviceData>(Device.Attributes);

                    // Close the monitors of an earlier start before they are replaced.
                    Shutdown();

                    //Start EventLog Monitor
                    this.EventLogMonitor = new CQRiTEventLogMonitor(Device, deviceData, CQRiTPluginDescription.HostInterface, Status, LoggingOracle);

                    // The user monitor is only created while Sync Users is set.
                    if (deviceData.SyncUsers)
                    {
                        // Only the user monitor receives the Integriti API; the event log monitor
                        // is given the device data and the host.
                        this.UserMonitor = new CQRiTUserMonitor(Device.Id, deviceData, IntegritiAPI, CQRiTPluginDescription.HostInterface, Status, Device, LoggingOracle);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    //Update status.
                    CQRiTPluginDescription.HostInterface.UpdateDeviceState(Device.Id, DeviceState.Offline, string.Format("Failed: Connection Error: ({0})", e.Message));
                    // The log gets the stack trace, while the device state shown in the host
                    // carries only the message.
                    LoggingOracle.LogError(string.Format("Failed: Connection Error: ({0}),({1})", e.Message, e.StackTrace));
                    // Close a monitor this start already opened, so the retry starts from none.
                    Shutdown();
                    CQRiTPluginDescription.RetryList_Enqueue(this);
                    return false;
                }
            }

            /// <summary>
            /// Null checks and nulling the fields mean repeated calls do nothing. Start relies on
            /// this, calling it both before creating monitors and after a failure.
            /// </summary>
            public void Shutdown()
            {
                if (EventLogMonitor != null)
                {
                    EventLogMonitor.Shutdown();
                    EventLogMonitor = null;
                }
                if (UserMonitor != null)
                {
                    UserMonitor.Shutdown();
                    UserMonitor = null;
                }
                
            }
        }


        public void StopPersistedConnection(Guid deviceId)
        {
            ConnectionDetails connectionDetails;
            // A connection waiting for a retry is stopped too, so the retry timer does not start it again.
            lock (lockRetryList)
            {
                connectionDetails = RetryList.FirstOrDefault(c => c.Device.Id == deviceId);
                RetryList.Remove(connectionDetails);
            }

            // An entry found in RetryList is used first; otherwise the dictionary is checked. An
            // unknown device id leaves everything unchanged.
            if (connectionDetails != null || ConnectionDictionary.TryGetValue(deviceId, out connectionDetails))
            {
                connectionDetails.Shutdown();
                // With the entry gone, a later BeginPersistedConnection does nothing until
                // AssignDeviceIntegritiAPI stores a new one.
                ConnectionDictionary.Remove(deviceId);
                // Pairs with RegisterDevice in BeginPersistedConnection.
                connectionDetails.IntegritiAPI.UnregisterDevice(connectionDetails.Device);
                HostInterface.UpdateDeviceState(deviceId, DeviceState.Offline, "Persisted Connection Stopped");

                return;
            }


        }
        #endregion Persisted Connection

        #region General Logic and Constants
        /// <summary>
        /// Period between retry attempts in milliseconds; the first attempt after each failure
        /// waits 10000 ms instead.
        /// </summary>
        private const uint RetryInterval = 60000;
        #endregion General Logic and Constants

        #region Obsolete
        public int RequiredVersionLicense { get { return REQUIRED_VERSION_NUMBER; } }
        public List<int> RequiredFeatureLicenses { get { return new List<int> { FEATURE_NUMBER }; } }
        /// <summary>
        /// Fixed key identifying this integration.
        /// </summary>
        public string RetrieveIntegrationKey()
        {
            return "cqrit";
        }

        /// <summary>
        /// A repeated call replaces the stored entry with a new ConnectionDetails, which has fresh
        /// status and no monitors.
        /// </summary>
        public void AssignDeviceIntegritiAPI(DeviceInfo device, IApi integritiAPI)
        {
            ConnectionDictionary[device.Id] = new ConnectionDetails(device, integritiAPI);
        }

        #endregion Obsolete

        public List<Transitions> GetSupportedTransitions()
        {
            // Distinct drops repeated transitions from the enumeration before listing them.
            return CQRiTTransitionsEnumeration.AllTransitions.Distinct().ToList();
        }

        public List<Transitions> GetEnabledTransitions(DeviceInfo device)
        {
            return null;
        }

        public ProcessorType GetTargetProcessorType()
        {
            // The host is asked to load the plugin in a 32-bit process.
            return ProcessorType.X86;
        }
    }
}
