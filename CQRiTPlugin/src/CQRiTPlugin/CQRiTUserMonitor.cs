/*
 * Keeps CQRiT users in step with Integriti users. The constructor defines the user custom fields,
 * queues every user changed or deleted since the stored row version, starts a background thread
 * and then subscribes to change messages. OnMessageReceived and the start-up reconcile both feed a
 * shared concurrent queue of MonitorEvent items, and Monitor drains it in batches. It converts
 * users flagged for CQRiT into CQRiT records and sends them over a fresh net.tcp duplex channel
 * for each operation. After a batch, newly assigned CQRiT ids are written back into Integriti and
 * the highest row version seen is persisted as device state; a failed batch is kept and retried.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using CardTemplates;
using VelreLix.CQReXchange.GenericInterface.Contracts;
using IR.Integration.Util;
using IR.Integriti.Common;
using IR.Integriti.DbObjects;
using IR.Integriti.DbObjects.Messages;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.IntegritiInterface;
using IR.ORM;
using User = IR.Integriti.DbObjects.User;
using InterfaceTypes = IR.Integriti.Integration.Interface.InterfaceTypes;

namespace CQRiTPlugin
{
    public class CQRiTUserMonitor
    {
        #region Fields
        /// <summary>
        /// Notes sent to CQRiT are cut to this many characters by StringTruncate; for example a
        /// 200-character description is sent as its first 128.
        /// </summary>
        private const int MAX_PERSON_DESCRIPTION = 128;

        private Guid _deviceId;
        private CQRiTGenericDeviceData _cqRiTGenericDeviceData;
        private IApi _api;
        private IHostInterface _hostInterface;
        /// <summary>
        /// Shared connection status; the monitor reports Online after each good batch and Offline,
        /// with the exception message, after a failed one.
        /// </summary>
        private CQRiTPluginDescription.ConnectionStatus _status;
        private LoggingOracle _oracle;

        /// <summary>
        /// Set by Shutdown on the caller's thread and read by the monitor thread, hence volatile.
        /// </summary>
        private volatile bool _shutdown;
        private Thread _monitorThread;
        /// <summary>
        /// Signalled by OnMessageReceived and Shutdown to wake the monitor from its idle wait of up
        /// to 60 seconds.
        /// </summary>
        private AutoResetEvent _messageEvent;
        /// <summary>
        /// Waited on only for the short pause after a failed batch; Shutdown signals it so that
        /// pause ends at once.
        /// </summary>
        private AutoResetEvent _throttleEvent;

        /// <summary>
        /// Supplies the prioritised card templates that decide which card goes to CQRiT; it is
        /// cleared after every batch.
        /// </summary>
        private CardTemplateFieldCache _customMapping;

        /// <summary>
        /// Below this many users needing their CQRiT id written back, each one is fetched by id;
        /// from 20 upward, one full user list is fetched and filtered instead.
        /// </summary>
        private const int MAX_RECONNECT_BULK_OPERATION = 20;

        /// <summary>
        /// In-memory copy of the persisted row version, read back after each save and used in log
        /// messages.
        /// </summary>
        private long _lastKnownRowVersion;
        private Dictionary<long, CardTemplate> _cardTemplates = new Dictionary<long, CardTemplate>();

        /// <summary>
        /// Written by the message handler and the start-up reconcile, and read only by the monitor
        /// thread.
        /// </summary>
        private ConcurrentQueue<MonitorEvent> _messageQueue = new ConcurrentQueue<MonitorEvent>();
        /// <summary>
        /// Maps a group name to the ThirdPartyGroupID used in CQRiT; loaded from CQRiT's active
        /// groups at start and extended whenever a batch creates a group.
        /// </summary>
        private ConcurrentDictionary<string, ulong> _groupToCQRiTGroupId = new ConcurrentDictionary<string, ulong>();
        /// <summary>
        /// Ids whose next change message is skipped because the monitor itself saved them; only the
        /// keys matter, and the byte value is always 0.
        /// </summary>
        private ConcurrentDictionary<long, byte> _touchedOutByIntegriti = new ConcurrentDictionary<long, byte>();
        /// <summary>
        /// Most events taken into one batch; for example 800 queued events are handled as 350, 350
        /// and 100.
        /// </summary>
        private const int _updateThrottleCount = 350;
        #endregion

        /// <summary>
        /// The whole start-up runs synchronously, so an exception from the reconcile escapes to the
        /// caller and no thread is started.
        /// </summary>
        public CQRiTUserMonitor(Guid deviceId, CQRiTGenericDeviceData deviceData, IApi api,
            IHostInterface hostInterface, CQRiTPluginDescription.ConnectionStatus status,
            InterfaceTypes.DeviceInfo deviceInfo, LoggingOracle oracle)
        {
            _status = status;
            _deviceId = deviceId;
            _cqRiTGenericDeviceData = deviceData;
            _api = api;
            _hostInterface = hostInterface;
            _oracle = oracle;
            // The card template cache is loaded before any user is converted, because ConvertUser
            // picks cards by its priorities.
            _customMapping = new CardTemplateFieldCache(api, deviceInfo, oracle);
            _customMapping.Refresh();
            _oracle.LogMessage(LogSeverity.Info, "Configuring CQRiT User Monitor");

            if (!Api_Setup(deviceInfo))
                return;

            _oracle.LogMessage(LogSeverity.Info, "API CQRiT Setup");

            // Queues every change newer than the stored row version before the thread starts, so
            // the first batches cover those changes.
            ReconcileExistingUsersInCQRiT();

            //Configure the status so that we are connected

            _status.SetUserMonitorState(InterfaceTypes.DeviceState.Online, "");

            //Setup last known rw
            _lastKnownRowVersion = FetchCQRiTStateData().LastRowVersion;

            _oracle.LogMessage(LogSeverity.Info, $"CQRiT RowVersion={_lastKnownRowVersion}");


            // Both events must exist before the thread starts and before the handler is
            // subscribed, because Monitor, OnMessageReceived and Shutdown all use them. Being
            // auto-reset, one Set releases one wait and then clears.
            _messageEvent = new AutoResetEvent(false);
            _throttleEvent = new AutoResetEvent(false);

            //Start the monitor background thread
            _monitorThread = new Thread(Monitor) { IsBackground = true };
            _oracle.LogMessage(LogSeverity.Info, "Starting CQRiT User Monitor");
            
            _monitorThread.Start();

            // Subscribing only after the thread is running means every message finds the queue and
            // the event ready.
            _api.MessageReceived += OnMessageReceived;
            
        }

        /// <summary>
        /// Registers the three user custom fields this monitor reads and writes (CQRiT user id as a
        /// number, the CQRiT-user checkbox and the group field) inside one session, before any user
        /// is queried.
        /// </summary>
        private bool Api_Setup(InterfaceTypes.DeviceInfo deviceInfo)
        {
            var session = _api.GetSession();

            //Setup the field defintions
            _api.DefineCustomFieldDescriptor(deviceInfo, _cqRiTGenericDeviceData.CustomFieldCQRiTUserID,
                typeof(User), CustomFieldDescriptors.CustomFieldEditorType.Number, CQRiTPluginDescription.CQRIT_USER_ID_FIELD_NAME,
                CQRiTPluginDescription.CQRIT_USER_ID_FIELD_NAME);

            _api.DefineCustomFieldDescriptor(deviceInfo, _cqRiTGenericDeviceData.CustomFieldIsCQRiTUser,
                typeof(User), CustomFieldDescriptors.CustomFieldEditorType.CheckBox, CQRiTPluginDescription.IS_CQRIT_USER_FIELD_NAME,
                CQRiTPluginDescription.IS_CQRIT_USER_FIELD_NAME);

            _api.DefineCustomFieldDescriptor(deviceInfo, _cqRiTGenericDeviceData.CustomFieldCQRiTUserGroup,
                typeof(User), CustomFieldDescriptors.CustomFieldEditorType.Undefined, CQRiTPluginDescription.CQRIT_USER_GROUP_FIELD_NAME,
                CQRiTPluginDescription.CQRIT_USER_GROUP_FIELD_NAME);

            //End the session
            _api.EndSession(session);
            
            return true;
        }

        /// <summary>
        /// Only a stored value of true counts; a missing field, null or false leaves the user out
        /// of the sync.
        /// </summary>
        private bool Api_IsUserCQRiTMapped(Entity user)
        {
            var customFieldValue = user.CustomFields.GetFieldValue(
                CustomFieldDescriptors.GetFieldKey(_cqRiTGenericDeviceData.CustomFieldIsCQRiTUser)) as bool?;
            return customFieldValue == true;
        }
        


        #region Background Thread

        /// <summary>
        /// Background loop: takes up to 350 queued events, loads the matching users and deleted
        /// entities in one session, sends them to CQRiT, writes back new ids and then persists the
        /// highest row version. bulkMessages lives outside the loop so that after a failure the
        /// same batch is topped up and sent again.
        /// </summary>
        private void Monitor()
        {
            _oracle.LogMessage(LogSeverity.Info, "Monitor Starting");
            //The first thing we need to do is pump our write set
            List<MonitorEvent> bulkMessages = new List<MonitorEvent>();

            while (!_shutdown)
            {
                // Waits only when nothing is queued. On the 60-second timeout the loop still runs,
                // which also retries a kept batch when no new message arrives.
                if (_messageQueue.IsEmpty)
                {
                    _oracle.LogMessage(LogSeverity.Info, "Monitor Sleeping");
                    _messageEvent.WaitOne(60000);
                    // The flag is checked right after waking so Shutdown does not have to wait for
                    // another batch.
                    if (_shutdown)
                        return;
                }

                //Do a little trick to incrementally update without sleeping it all off immediately 

                while (bulkMessages.Count < _updateThrottleCount && _messageQueue.TryDequeue(out var item))
                {
                    bulkMessages.Add(item);
                }
                

                // An empty batch after a timeout goes straight back to waiting.
                if (bulkMessages.Count == 0)
                    continue;

                // Every change type other than Delete counts as active. An id queued more than
                // once is still loaded only once, since both queries filter with Contains.
                var activeUserIds = bulkMessages.Where(x => x.ChangeType != ChangeType.Delete).Select(x => x.ID).ToList();
                var deletedUserIds = bulkMessages.Where(x => x.ChangeType == ChangeType.Delete).Select(x => x.ID).ToList();

                _oracle.LogMessage(LogSeverity.Info, 
                    $"Monitor: {activeUserIds.Count} Changed, {deletedUserIds.Count} Deleted, {_messageQueue.Count} Queued");

                object session = null;

                try
                {
                    session = _api.GetSession();
                    // Only ids travel in the queue; each user's current data is read here, in this
                    // batch's session.
                    var users = _api.Query<User>(session).Where(x => activeUserIds.Contains(x.ID)).ToList();
                    var deletedEntities = _api.Query<DeletedEntity>(session).Where(x => deletedUserIds.Contains(x.ID)).ToList();
                    // Users without the CQRiT checkbox are dropped from the batch and do not count
                    // toward the stored row version.
                    var mappedUsers = users.Where(x => Api_IsUserCQRiTMapped(x)).ToList();

                    _oracle.LogMessage(LogSeverity.Info,
                        $"Monitor: {mappedUsers.Count} users to update, {deletedEntities.Count} users to remove");

                    // If nothing in the batch concerns CQRiT, the events are discarded and the
                    // stored row version is left unchanged; continue still runs the finally block,
                    // so the session is ended.
                    if (mappedUsers.Count == 0 && deletedEntities.Count == 0)
                    {
                        bulkMessages.Clear();
                        continue;
                    }

                    if (mappedUsers.Count > 0)
                    {
                        var cqRiTUsers = new List<VelreLix.CQReXchange.GenericInterface.Contracts.User>();
                        foreach (var user in mappedUsers)
                        {
                            cqRiTUsers.Add(ConvertUser(user));
                        }

                        // Sorts true before false, so users sent without card data come first; the
                        // Where splits in BulkUpdate_UsersToCQRiT keep this order within each
                        // call.
                        cqRiTUsers = cqRiTUsers.OrderByDescending(x => x.IgnoreBiometricData).ToList();

                        _oracle.LogMessage(LogSeverity.Info, $"Sending {cqRiTUsers.Count} users to CQRiT");
                        var successCount = BulkUpdate_UsersToCQRiT(cqRiTUsers);

                        _oracle.LogMessage(LogSeverity.Info, $"Updating CQRiT user ids for {mappedUsers.Count} users");
                        // Runs after the send so the CQRiT ids assigned to new users can be read
                        // back and stored in Integriti.
                        UpdateUserCustomFields(mappedUsers, session);

                        _api.WriteReview("Synchronised " + successCount + " users to CQRiT.", ReviewBase.Levels.High);
                    }

                    // Deleted users are not filtered by the CQRiT checkbox; every id for which
                    // CQRiT returns a user is deactivated.
                    var deactivatedUsers = DeactivateDeletedUsers(deletedEntities.Select(x => x.ID).ToList());
                    if (deactivatedUsers.Count > 0)
                    {
                        _oracle.LogMessage(LogSeverity.Info, "Deactivating deleted users in CQRiT");
                        // The deactivated records no longer carry a CQRiT id, so
                        // BulkUpdate_UsersToCQRiT sends them through its auto-generate call.
                        var deletedCount = BulkUpdate_UsersToCQRiT(deactivatedUsers);
                        _api.WriteReview("Synchronised " + deletedCount + " deleted users to CQRiT.", ReviewBase.Levels.High);
                    }

                    // An empty list gives 0, which Math.Max below outweighs with the stored value.
                    var maxUserRowVersion = mappedUsers.Count > 0 ? mappedUsers.Max(x => x.RowVersion) : 0L;
                    var maxDeletedRowVersion = deletedEntities.Count > 0 ? deletedEntities.Max(x => x.RowVersion) : 0L;

                    var stateData = FetchCQRiTStateData();
                    // Math.Max stops the stored row version from moving backwards; for example
                    // stored 500, users up to 480 and no deletions leave it at 500, while users up
                    // to 620 raise it to 620.
                    stateData.LastRowVersion = Math.Max(stateData.LastRowVersion, Math.Max(maxUserRowVersion, maxDeletedRowVersion));

                    _oracle.LogMessage(LogSeverity.Info,
                        $"CQRiT RowVersion {_lastKnownRowVersion} updated to {stateData.LastRowVersion}");

                    PutCQRiTStateData(stateData);
                    // Read back from the device value instead of copied from stateData, so the
                    // in-memory copy matches what was stored.
                    _lastKnownRowVersion = FetchCQRiTStateData().LastRowVersion;

                    bulkMessages.Clear();
                    _status.SetUserMonitorState(InterfaceTypes.DeviceState.Online, "");
                }
                catch (Exception e)
                {
                    // Any exception from Integriti or CQRiT ends up here. bulkMessages is not
                    // cleared, so the next pass resends the same events plus newly queued ones, up
                    // to 350 in total.
                    _oracle.LogMessage(LogSeverity.Error, $"{e.Message}\r\n{e.StackTrace}");
                    _status.SetUserMonitorState(InterfaceTypes.DeviceState.Offline, e.Message);
                    // Pauses at most 30 milliseconds before the retry; Shutdown signals this event
                    // to end the pause early.
                    _throttleEvent.WaitOne(30);
                }
                finally
                {
                    // Runs after every batch, whether it succeeded, failed or was discarded.
                    _customMapping.Clear();

                    try
                    {
                        // Errors while ending the session are swallowed so they cannot stop the
                        // thread; session is still null here if GetSession itself threw.
                        _api.EndSession(session);
                    }
                    catch (Exception) { }
                }

            }
        }

        /// <summary>
        /// Runs on the API's event thread. It only queues ids and wakes the monitor, and leaves all
        /// Integriti and CQRiT calls to the background thread.
        /// </summary>
        private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            var message = e.Message as DataChangedMessage;
            if (message == null)
                return;

            // Only changes to User or its subtypes are queued.
            if (!typeof(User).IsAssignableFrom(message.Type))
                return;

            //If we have recently updated this, doesnt need to be done again
            foreach (var id in message.ChangedObjects)
            {
                // The skip happens once: the id is removed from the set, so a later real change to
                // that user is queued normally.
                if (_touchedOutByIntegriti.TryGetValue((long)id, out var unused)) {
                    _touchedOutByIntegriti.TryRemove((long)id, out unused);
                    continue;
                }
                
                _messageQueue.Enqueue(new MonitorEvent { ID = (long)id, ChangeType = message.ChangeType });
            }

            // One signal per message, sent after all of its ids are queued.
            _messageEvent.Set();
        }

        #endregion

        private DuplexChannelFactory<ICQReXchange> CQRiTPerformOperation_DuplexClientFactory()
        {
            var address = string.Format("net.tcp://{0}:{1}/CQRexchange/", _cqRiTGenericDeviceData.Address, _cqRiTGenericDeviceData.Port);
            var callback = new CQReXchangeCallback();

            var binding = new NetTcpBinding();
            binding.TransactionFlow = false;
            binding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            binding.Security.Mode = SecurityMode.None;

            return new DuplexChannelFactory<ICQReXchange>(callback, binding, address);
        }

        /// <summary>
        /// Fetches each id from CQRiT one call at a time and returns the records marked inactive,
        /// with card data, facility and issue codes and CQRiT id cleared; ids CQRiT does not know
        /// are skipped. Nothing is sent from here, because Monitor passes the list to
        /// BulkUpdate_UsersToCQRiT.
        /// </summary>
        private List<VelreLix.CQReXchange.GenericInterface.Contracts.User> DeactivateDeletedUsers(List<long> userIds)
        {
            try
            {
                var duplexClientFactory = CQRiTPerformOperation_DuplexClientFactory();
                ICQReXchange proxy = duplexClientFactory.CreateChannel();
                proxy.SetClientToken(_cqRiTGenericDeviceData.SecurityToken);

                var deactivatedUsers = new List<VelreLix.CQReXchange.GenericInterface.Contracts.User>();
                foreach (var id in userIds)
                {
                    // The long id is cast to uint, the same narrowing ConvertUser applies to
                    // ThirdPartyUserID.
                    var u = proxy.GetUserByID((uint)id);
                    if (u == null)
                        continue;

                    u.Active = false;
                    u.IgnoreBiometricData = true;
                    u.CQRiTUserID = default(uint?);
                    u.CardID = default(long?);
                    u.FacilityCode = default(long?);
                    u.IssueCode = default(long?);
                    deactivatedUsers.Add(u);
                }

                duplexClientFactory.Close();
                return deactivatedUsers;
            }
            catch (FaultException<CQReXchangeAPIFault> e)
            {
                _oracle.LogMessage(LogSeverity.Error, $"{e.Message}\r\n{e.StackTrace}");
                // Reports Online with the message and then rethrows, so the Monitor's catch
                // replaces this state with Offline.
                _status.SetUserMonitorState(InterfaceTypes.DeviceState.Online, e.Message);
                // The monitor keeps the batch and sends it again.
                throw;
            }
        }

        /// <summary>
        /// Sends the users in two calls, then reconciles their group memberships, and returns how
        /// many records CQRiT accepted without an error; for example 10 existing users with 1 error
        /// plus 5 new users with none gives 14.
        /// </summary>
        private int BulkUpdate_UsersToCQRiT(List<VelreLix.CQReXchange.GenericInterface.Contracts.User> users)
        {
            try
            {
                int successCount = 0;
                var duplexClientFactory = CQRiTPerformOperation_DuplexClientFactory();
                ICQReXchange proxy = duplexClientFactory.CreateChannel();
                proxy.SetClientToken(_cqRiTGenericDeviceData.SecurityToken);

                var mappedUsers = users.Where(x => x.CQRiTUserID.HasValue).ToList();
                var unmappedUsers = users.Where(x => !x.CQRiTUserID.HasValue).ToList();


                // Users that already have a CQRiT id keep it, because auto-generation is off for
                // this call.
                proxy.SetAutoGenerateCQRiTID(false);
                var returnedUsers = proxy.SetUsers(mappedUsers);
                successCount += returnedUsers.Count(x => string.IsNullOrEmpty(x.Error));
                ReportErrorOnEachRecord(returnedUsers);

                // CQRiT assigns ids to users that have none; UpdateUserCustomFields reads them
                // back later.
                proxy.SetAutoGenerateCQRiTID(true);
                returnedUsers = proxy.SetUsers(unmappedUsers);
                successCount += returnedUsers.Count(x => string.IsNullOrEmpty(x.Error));
                ReportErrorOnEachRecord(returnedUsers);



                // All memberships are fetched once and then filtered for each user below.
                var userGroupMemberships = proxy.GetUserGroupMemberships();

                List<GroupMembership> membershipsToActivate = new List<GroupMembership>();
                List<Group> groupsToCreate = new List<Group>();
                List<GroupMembership> membershipsToDeactivate = new List<GroupMembership>();

                foreach (var u in users)
                {
                    // Extra1 carries the Integriti group field as set by ConvertUser; users with
                    // no group keep their memberships untouched.
                    var groupName = u.Extra1;

                    if (string.IsNullOrEmpty(groupName))
                        continue;
                    

                    // Every existing membership of the user is queued for deactivation, so a user
                    // moved to another group leaves the old one; the new membership is activated
                    // afterwards.
                    membershipsToDeactivate.AddRange(userGroupMemberships.Where(x => x.ThirdPartyUserID == u.ThirdPartyUserID));

                    // An unknown name gets an id from its hash code, the same value CreateGroup
                    // stores. The id is cached so later users with that name, in this batch or a
                    // later one, do not create the group again.
                    if (!_groupToCQRiTGroupId.TryGetValue(groupName, out ulong thirdPartyGroupId))
                    {
                        thirdPartyGroupId = (ulong)groupName.GetHashCode();
                        groupsToCreate.Add(CreateGroup(groupName));
                        _groupToCQRiTGroupId.TryAdd(groupName, thirdPartyGroupId);
                    }

                    //Add to list of members
                    if (u.Active)
                    {
                        membershipsToActivate.Add(CreateGroupMembership(thirdPartyGroupId, u.ThirdPartyUserID.Value));
                    }
                    else
                    {
                        // Both branches build an Active membership; the deactivation ones are
                        // switched off in the loop below.
                        membershipsToDeactivate.Add(CreateGroupMembership(thirdPartyGroupId, u.ThirdPartyUserID.Value));
                    }
                }

                // Clearing Error and setting Active to false on records fetched from CQRiT lets
                // them be sent back as deactivations.
                foreach (var m in membershipsToDeactivate)
                {
                    m.Error = null;
                    m.Active = false;
                }
                // Order matters: old memberships are switched off first, missing groups are
                // created next, and only then are memberships activated. A user whose group is
                // unchanged therefore ends up active in it, and new memberships point at groups
                // that exist.
                proxy.SetUserGroupMemberships(membershipsToDeactivate);
                proxy.SetUserGroups(groupsToCreate);
                proxy.SetUserGroupMemberships(membershipsToActivate);
                

                duplexClientFactory.Close();
                return successCount;
            }
            catch (FaultException<CQReXchangeAPIFault> e)
            {
                _oracle.LogMessage(LogSeverity.Error, $"{e.Message}\r\n{e.StackTrace}");
                _status.SetUserMonitorState(InterfaceTypes.DeviceState.Online, e.Message);
                // The monitor keeps the batch and its row version, and sends it again.
                throw;
            }
        }

        /// <summary>
        /// Writes one high-level review for each record that came back with error text, naming the
        /// user and the reason.
        /// </summary>
        private void ReportErrorOnEachRecord(IList<VelreLix.CQReXchange.GenericInterface.Contracts.User> users)
        {
            foreach (var user in users.Where(x => !string.IsNullOrEmpty(x.Error)))
            {
                _api.WriteReview(
                    $"Unable to import the user {user.FirstName} {user.LastName} into CQReXchange. Reason: {user.Error}",
                    ReviewBase.Levels.High);
            }
            
        }

        /// <summary>
        /// Stores, in Integriti, the CQRiT id of each user that has none yet, reading the ids back
        /// from CQRiT after BulkUpdate_UsersToCQRiT.
        /// </summary>
        private void UpdateUserCustomFields(List<User> users, object session)
        {
            try
            {
                // Users whose CQRiT id field already holds an int are skipped; this query is lazy
                // and is evaluated again by the foreach below.
                var usersToUpdate = users.Where(x => !(x.CustomFields.GetFieldValue(
                    CustomFieldDescriptors.GetFieldKey(_cqRiTGenericDeviceData.CustomFieldCQRiTUserID)) is int));
                
                var duplexClientFactory = CQRiTPerformOperation_DuplexClientFactory();
                ICQReXchange proxy = duplexClientFactory.CreateChannel();
                proxy.SetClientToken(_cqRiTGenericDeviceData.SecurityToken);

                // Same uint narrowing as ConvertUser, so these values equal the ThirdPartyUserID
                // that CQRiT holds.
                var userIds = usersToUpdate.Select(x => (uint)x.ID).ToList();

                List<VelreLix.CQReXchange.GenericInterface.Contracts.User> processedUsers;
                // For example 5 new users means 5 GetUserByID calls, while 25 means one GetUsers
                // call filtered in memory; either way the results are matched by ThirdPartyUserID.
                if (userIds.Count < MAX_RECONNECT_BULK_OPERATION)
                {
                    processedUsers = userIds.Select(x => proxy.GetUserByID(x)).Where(x => x != null).ToList();
                }
                else
                {
                    processedUsers = proxy.GetUsers(true)
                        .Where(x => x.ThirdPartyUserID.HasValue && userIds.Contains((uint)x.ThirdPartyUserID.Value)).ToList();
                }

                foreach (var iUser in usersToUpdate)
                {
                    var userId = (uint)iUser.ID;
                    var crUser = processedUsers.FirstOrDefault(x => x.ThirdPartyUserID == userId);

                    if (crUser != null)
                    {
                        // Stored as int because ConvertUser and the filter above accept only an
                        // int value.
                        var cqrid = (int)crUser.CQRiTUserID.Value;

                        iUser.CustomFields.SetFieldValue(
                            CustomFieldDescriptors.GetFieldKey(_cqRiTGenericDeviceData.CustomFieldCQRiTUserID),
                            cqrid, CustomFieldDescriptors.FieldType.Generic);

                        // Recorded before Save so that OnMessageReceived recognises the change
                        // message this Save causes and does not queue it again.
                        _touchedOutByIntegriti.TryAdd(iUser.ID, 0);

                        _api.Save(iUser, session);
                    }
                }

                duplexClientFactory.Close();
            }
            catch (FaultException<CQReXchangeAPIFault> e)
            {
                // A CQReXchangeAPIFault here is logged and not rethrown, so Monitor still treats
                // the batch as done and moves the row version on; other exceptions still reach the
                // Monitor's catch.
                _oracle.LogMessage(LogSeverity.Error, $"{e.Message}\r\n{e.StackTrace}");
                _status.SetUserMonitorState(InterfaceTypes.DeviceState.Online, e.Message);
            }

            
        }

        /// <summary>
        /// Null and empty strings come back unchanged; anything longer than 128 characters is cut
        /// to its first 128.
        /// </summary>
        private string StringTruncate(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            if (input.Length > MAX_PERSON_DESCRIPTION)
                return input.Substring(0, MAX_PERSON_DESCRIPTION);
            else
                return input;
        }

        private GroupMembership CreateGroupMembership(ulong groupId, ulong userId)
        {
            return new GroupMembership()
            {
                Active = true,
                ThirdPartyGroupID = groupId,
                ThirdPartyUserID = userId
            };
        }
        /// <summary>
        /// ThirdPartyGroupID comes from the name's hash code, matching the id
        /// BulkUpdate_UsersToCQRiT caches for that name, so new memberships refer to this group.
        /// </summary>
        private VelreLix.CQReXchange.GenericInterface.Contracts.Group CreateGroup(string name)
        {
            return new VelreLix.CQReXchange.GenericInterface.Contracts.Group()
            {
                GroupName = name,
                Active = true,
                ThirdPartyGroupID = (ulong)name.GetHashCode()
            };
        }
        /// <summary>
        /// Maps one Integriti user to a CQRiT user record: always Active, notes truncated, CQRiT id
        /// only if one is already stored, plus PIN, group and the first active card by template
        /// priority. A null user, custom field set or card list throws ArgumentException, which
        /// fails the whole batch in Monitor.
        /// </summary>
        private VelreLix.CQReXchange.GenericInterface.Contracts.User ConvertUser(User integritiUser)
        {
            if (integritiUser == null)
                throw new ArgumentException("Queried User cannot be null");

            // ThirdPartyUserID, set next, keeps only the low 32 bits of the Integriti id: an id of
            // 0x100000005 becomes 5.
            var cqRiTUser = new VelreLix.CQReXchange.GenericInterface.Contracts.User();

            //Equivalent fields

            cqRiTUser.ThirdPartyUserID = (ulong)(uint)integritiUser.ID;
            cqRiTUser.Active = true;
            cqRiTUser.FirstName = integritiUser.FirstName;
            cqRiTUser.LastName = integritiUser.LastName;
            cqRiTUser.Notes = StringTruncate(integritiUser.Description);

            //Integration specific Fields

            if (integritiUser.CustomFields == null)
                throw new ArgumentException("Queried User cannot be null");

            var customFieldValue = integritiUser.CustomFields.GetFieldValue(
                CustomFieldDescriptors.GetFieldKey(_cqRiTGenericDeviceData.CustomFieldCQRiTUserID));
            // Without an int in this field CQRiTUserID stays null, which sends the user through
            // CQRiT's auto-generate call.
            if (customFieldValue != null && customFieldValue is int)
                cqRiTUser.CQRiTUserID = (uint)(int)customFieldValue;


            // With no PIN custom field configured, the user's own PIN is used; otherwise the
            // configured field's value is used as text.
            var customFieldValueCQRiTUserPIN = string.IsNullOrEmpty(_cqRiTGenericDeviceData.CustomFieldCQRiTUserPIN) ? integritiUser.PIN
                : integritiUser.CustomFields.GetFieldValue(CustomFieldDescriptors.GetFieldKey(_cqRiTGenericDeviceData.CustomFieldCQRiTUserPIN))?.ToString();
            if (customFieldValueCQRiTUserPIN != null)
            {
                {
                    int result;
                    // Only values that parse as Int32 are sent; for example 0123 becomes 123,
                    // while 12a4 leaves the PIN unset.
                    if (Int32.TryParse(customFieldValueCQRiTUserPIN, out result))
                    {
                        cqRiTUser.CQRiTUserPIN = (ulong)result;
                    }
                }
            }
            // The group name is copied only when a group field is configured and holds non-blank
            // text; in Extra1 it drives group membership in BulkUpdate_UsersToCQRiT.
            if (!string.IsNullOrEmpty(_cqRiTGenericDeviceData.CustomFieldCQRiTUserGroup))
            {
                var extraField = (integritiUser.CustomFields.GetFieldValue(
                    CustomFieldDescriptors.GetFieldKey(_cqRiTGenericDeviceData.CustomFieldCQRiTUserGroup)) as string);

                if (!string.IsNullOrWhiteSpace(extraField))
                {
                    cqRiTUser.Extra1 = extraField;
                }
            }

            if (integritiUser.Cards == null)
                throw new ArgumentException("Queried User cannot be null");

            var card = GetFirstAvailableCardFromUser(integritiUser.Cards);
            if (card != null)
            {
                long facilityCode = 0;
                // A card without a template is still sent, with facility code 0.
                if (card.CardTemplate == null)
                {
                    _oracle.LogMessage(LogSeverity.Warning,
                        $"Card {card.CardNo} does not have a card template associated it, setting facility code to 0");
                }
                else
                {
                    facilityCode = card.CardTemplate.FacilityCode;
                }

                var cardNo = card.CardNo;
                // If the card number is not a valid long, TryParse leaves hidNumber at 0 and that
                // 0 is sent as CardID.
                if (!long.TryParse(cardNo, out var hidNumber))
                    _oracle.LogMessage(LogSeverity.Error,
                        $"Card HID Number is {cardNo} and will not parse into a long");

                cqRiTUser.FacilityCode = facilityCode;
                cqRiTUser.CardID = hidNumber;
                // IgnoreBiometricData is false only when an active card is found; without one, the
                // card fields are cleared and it is true.
                cqRiTUser.IgnoreBiometricData = false;
            }
            else
            {
                cqRiTUser.FacilityCode = default(long?);
                cqRiTUser.CardID = default(long?);
                cqRiTUser.IgnoreBiometricData = true;
            }

            return cqRiTUser;
        }

        /// <summary>
        /// Walks the templates in priority order and returns the first card of that template whose
        /// state is an active credential state; cards with no template never match. With priorities
        /// A then B, an inactive A card and an active B card, the B card is returned; null means no
        /// active card.
        /// </summary>
        private Card GetFirstAvailableCardFromUser(List<Card> cards)
        {
            foreach (var cardTemplateMap in _customMapping.GetPrioritisedCardTemplates())
            {
                foreach (var card in cards.Where(x => x.CardTemplate?.ID == cardTemplateMap.Item))
                {
                    if (CredentialBase.ActiveCredentialStates.Contains(card.EntityState))
                        return card;
                }
            }

            return null;
        }

        #region Fetching CQRiTStateData

        /// <summary>
        /// Reads the device's stored custom value; blank or unreadable data yields a new
        /// CQRiTStateData, so a corrupt value is treated like no saved state.
        /// </summary>
        private CQRiTStateData FetchCQRiTStateData()
        {
            var rawData = _hostInterface.GetDeviceCustomValue(_deviceId);

            CQRiTStateData data;

            if (string.IsNullOrWhiteSpace(rawData))
            {
                data = new CQRiTStateData();
            }
            else
            {
                try
                {
                    data = IntegrationSerializeHelper.DeserializeItem<CQRiTStateData>(rawData);
                }
                catch (Exception)
                {
                    data = new CQRiTStateData();
                }
            }

            return data;
        }

        /// <summary>
        /// Replaces the whole stored value with the serialised state; Monitor reads it back
        /// straight afterwards.
        /// </summary>
        private void PutCQRiTStateData(CQRiTStateData data)
        {
            var rawData = IntegrationSerializeHelper.SerializeItem<CQRiTStateData>(data);

            _hostInterface.SetDeviceCustomValue(_deviceId, rawData);
        }
        #endregion


        /// <summary>
        /// Returns only active groups. A CQReXchangeAPIFault gives an empty list, while other
        /// exceptions reach the caller.
        /// </summary>
        private List<Group> FetchAllGroups()
        {
            try
            {
                var duplexClientFactory = CQRiTPerformOperation_DuplexClientFactory();
                ICQReXchange proxy = duplexClientFactory.CreateChannel();
                proxy.SetClientToken(_cqRiTGenericDeviceData.SecurityToken);

                var availableGroups =
                    proxy.GetAllUserGroups(true).Where(x => x.Active).ToList();

                duplexClientFactory.Close();

                return availableGroups;
            }
            catch (FaultException<CQReXchangeAPIFault> e)
            {
                _oracle.LogMessage(LogSeverity.Error, $"{e.Message}\r\n{e.StackTrace}");
                _status.SetUserMonitorState(InterfaceTypes.DeviceState.Online, e.Message);
                return new List<Group>();
            }
            //Explicitly dont protect against commuications funk - we need to have all the cqrid so that we spread the groups corretly.
        }

        /// <summary>
        /// Sends the given groups in one call; a CQReXchangeAPIFault is logged and swallowed.
        /// </summary>
        private void AddGroups(IList<Group> groupsToAdd)
        {
            try
            {
                var duplexClientFactory = CQRiTPerformOperation_DuplexClientFactory();
                ICQReXchange proxy = duplexClientFactory.CreateChannel();
                proxy.SetClientToken(_cqRiTGenericDeviceData.SecurityToken);



                proxy.SetUserGroups(groupsToAdd);
                duplexClientFactory.Close();
            }
            catch (FaultException<CQReXchangeAPIFault> e)
            {
                _oracle.LogMessage(LogSeverity.Error, $"{e.Message}\r\n{e.StackTrace}");
                _status.SetUserMonitorState(InterfaceTypes.DeviceState.Online, e.Message);
            }
        }

        /// <summary>
        /// Rebuilds the name-to-id cache from CQRiT's active groups; when two groups share a name,
        /// the first one returned wins, because TryAdd keeps the existing key.
        /// </summary>
        private void FetchGroupMappings()
        {
            _oracle.LogMessage(LogSeverity.Info, $"Fetching group mappings");

            _groupToCQRiTGroupId.Clear();
            //Setup a dictionary
            var groups = FetchAllGroups();
            foreach (var g in groups)
            {
                _groupToCQRiTGroupId.TryAdd(g.GroupName, g.ThirdPartyGroupID.Value);
            }
        }

        /// <summary>
        /// Runs once from the constructor, before the thread starts. It queues every change newer
        /// than the stored row version rather than sending it, and Monitor filters those changes by
        /// the CQRiT checkbox later.
        /// </summary>
        private void ReconcileExistingUsersInCQRiT()
        {
            FetchGroupMappings();

            var stateData = FetchCQRiTStateData();

            object session = null;

            try
            {
                session = _api.GetSession();

                var users = _api.Query<User>(session).Where(x => x.RowVersion > stateData.LastRowVersion).OrderBy(x => x.RowVersion).ToList();
                var userLongIDs = new HashSet<long>(users.Select(x=> x.ID));

                var deletedUsers = _api.Query<DeletedEntity>(session).Where(x => x.RowVersion > stateData.LastRowVersion).OrderBy(x => x.RowVersion).ToList();
                // DeletedEntity covers all entity types, so only ids whose entity type is User are
                // kept.
                var deletedUsersLongIds = new HashSet<long>(deletedUsers.Where(x => Entity.GetEntityType(x.ID) == EntityType.User).Select(x => x.ID));

                // An id found among both live users and deletions is queued only as an update.
                deletedUsersLongIds = new HashSet<long>(deletedUsersLongIds.Where(x => !userLongIDs.Contains(x)));

                if (userLongIDs.Count > 0 || deletedUsersLongIds.Count > 0)
                {
                    //Show a warning in the device that we have lots of changes to sync
                    _api.WriteReview($"Updaing {users.Count + deletedUsersLongIds.Count} users to CQRiT.", ReviewBase.Levels.High);

                    // Updates are queued before deletions.
                    foreach (long id in userLongIDs)
                    {
                        _messageQueue.Enqueue(new MonitorEvent { ID = id, ChangeType = ChangeType.Update });
                    }

                    foreach (long id in deletedUsersLongIds)
                    {
                        _messageQueue.Enqueue(new MonitorEvent { ID = id, ChangeType = ChangeType.Delete });
                    }
                }

                

            }
            catch (Exception e)
            {
                _oracle.LogMessage(LogSeverity.Error, $"{e.Message}\r\n{e.StackTrace}");
                // The monitor does not start without the changes it missed; the connection retries.
                throw;
            }
            finally
            {
                // Ends the session even when the queries throw.
                _api.EndSession(session);
            }
            
        }

        /// <summary>
        /// Unsubscribes first so nothing new is queued, then raises the flag, signals both events
        /// so any wait returns at once, and joins the thread. The flag is checked only between
        /// batches, so Join waits for a batch in progress to finish.
        /// </summary>
        public void Shutdown()
        {
            _api.MessageReceived -= OnMessageReceived;
            _shutdown = true;

            _messageEvent.Set();
            _throttleEvent.Set();
            
            if (_monitorThread != null)
                _monitorThread.Join();
        }

        /// <summary>
        /// Queue item holding a user id and its change type; the user data itself is loaded when
        /// the batch runs.
        /// </summary>
        private class MonitorEvent
        {
            private long _id;
            private ChangeType _changeType;

            public MonitorEvent()
            {
            }

            public long ID
            {
                get => _id;
                set => _id = value;
            }

            public ChangeType ChangeType
            {
                get => _changeType;
                set => _changeType = value;
            }
        }
    }
}
