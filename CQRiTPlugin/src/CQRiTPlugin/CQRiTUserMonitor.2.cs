using VelreLix.CQReXchange.GenericInterface.Contracts;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using User = IXLAVO.Integriti.DbObjects.User;
using System.Collections.Generic;
using System.ServiceModel;
using Entity = IXLAVO.Integriti.DbObjects.Entity;
using IXLAVO.Integriti.DbObjects.Messages;
using IXLAVO.Integriti.DbObjects.CustomFieldDescriptors;
using IXLAVO.Integriti.Integration.Interface;
using IXLAVO.Integriti.Common;
using IXLAVO.Integriti.Integration.Interface.InterfaceTypes;
using IXLAVO.Integration.Util;
using System.ServiceModel.Channels;
using System.Net.Security;
using IXLAVO.Integriti.DbObjects;

namespace CQRiTPlugin
{
    public class CQRiTUserMonitor
    {
        #region "Members"

        Guid deviceId;
        CQRiTGenericDeviceData deviceData;
        IApi Api;
        IHostInterface hostInterface;
        CQRiTPluginDescription.ConnectionStatus status;
        

        volatile bool ExitMonitor;
        Thread monitorThread;

        AutoResetEvent databaseConnection;
        AutoResetEvent queueUpdates;

        const int CMaxQueueReadCount = 20;

        /// <summary>
        ///  Used to monitor the user updates in the database
        ///  the queue is a blocking queue so it will wait until an entry is added to the queue
        ///  It will then treat like a buffer and process them to CQRiT
        /// </summary>
        long lastStateRowVersion;
        ConcurrentQueue<QueuedChange> databaseUpdateQueue = new ConcurrentQueue<QueuedChange>();

        /// <summary>
        /// A tracking of known groups and their associated ID's
        /// </summary>
        ConcurrentDictionary<string, ulong> groupTracking = new ConcurrentDictionary<string, ulong>();

        /// <summary>
        /// Track user id's that we have updated in the database incase someone runs AutoAssignUser's and we get a flood of UPDATE
        /// </summary>
        ConcurrentDictionary<long, byte> userIdTracking = new ConcurrentDictionary<long, byte>();

        #endregion

        #region "Construction"

        /// <summary>
        /// Create a user monitor object
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="deviceData"></param>
        /// <param name="api"></param>
        /// <param name="hostInterface"></param>
        /// <param name="status"></param>
        public CQRiTUserMonitor(Guid deviceId, CQRiTGenericDeviceData deviceData, IApi api, IHostInterface hostInterface, CQRiTPluginDescription.ConnectionStatus status)
        {
            this.status = status;
            this.deviceId = deviceId;
            this.deviceData = deviceData;
            Api = api;
            this.hostInterface = hostInterface;

            Api.LogTrace("CQRiTUserMonitor : GetProperties");
            if (!VerifyCustomFieldProperty())
            {
                // Error verifying and setting up the custom fields that are used to configure this interface
                return;
            }

            Api.LogTrace("CQRiTUserMonitor : GetCQRiTState");
            LookForUnupdatedUsers();

            // Setup the state tracker
            Interface.Helpers.DeviceStatus.SetState(this.status, DeviceState.Ok, "");

            // Get the last row version that was processed
            lastStateRowVersion = GetCQRiTState().LastRowVersion;

            Api.LogTrace($"CQRiTUserMonitor : lastRowVersion = {lastStateRowVersion}");

            // Create the sync object  this is a blocking object that will signal when there are users to update
            queueUpdates = new AutoResetEvent(false);
            databaseConnection = new AutoResetEvent(false);

            // Create a thread to monitor the database for user updates and send them across to CQRiT as required
            monitorThread = new Thread(MonitorUserUpdates);
            monitorThread.IsBackground = true;

            Api.LogTrace("CQRiTUserMonitor : start monitoring thread");
            monitorThread.Start();

            // Subscribe to api events, so we can get updated users programmed into the interface
            // that are not createded thru a DB save
            Api.MessageReceived += Api_MessageReceived;
        }

        private bool VerifyCustomFieldProperty()
        {
            var session = Api.GetSession();

            // Look up the property "CQRiTUserID"
            var property = Api.Query<CustomFieldDefinition>(session).Where(o => o.KeyIdentifier == deviceData.CustomFieldCQRiTUserID).ToList().FirstOrDefault();

            // Look up the property "CQRiTUserPIN"
            var Pin = Api.Query<CustomFieldDefinition>(session).Where(o => o.KeyIdentifier == deviceData.CustomFieldCQRiTUserPIN).ToList().FirstOrDefault();

            // Look up the property "IsCQRiTUser"
            var IsCQRiTUser = Api.Query<CustomFieldDefinition>(session).Where(o => o.KeyIdentifier == deviceData.CustomFieldIsCQRiTUser).ToList().FirstOrDefault();

            Api.EndSession(session);

            // Check the property "CQRiTUserID"
            if (property == null)
            {
                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.InError, "Property CQRiTUserID is missing");
                return false;
            }

            // Check the property "CQRiTUserPIN"
            if (Pin == null)
            {
                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.InError, "Property CQRiTUserPIN is missing");
                return false;
            }

            // Check the editor type of the property "IsCQRiTUser"
            if (IsCQRiTUser != null && IsCQRiTUser.CustomFieldEditorType != CustomFieldEditorType.CheckBox)
            {
                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.InError, "Property CQRiTUser must be boolean.");
                return false;
            }

            // Check the property "IsCQRiTUser"
            if (IsCQRiTUser == null)
            {
                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.InError, "Property CQRiTUser is missing");
                return false;
            }

            return true;
        }

        static int _userReadBuffer = 350;
        #endregion
        #region "Properties"

        private bool IsValidUser(Entity user)
        {
            bool isCqritUser = user.GetCustomField(deviceData.CustomFieldIsCQRiTUser) as Boolean? == true;
            return (isCqritUser);
        }

        /// <summary>
        /// The monitor thread function
        /// </summary>
        private void MonitorUserUpdates()
        {
            Api.LogTrace($"CQRiTUserMonitor : Start User monitor thread");

            // The thread loop, loops forever until it is told to shut down
            // this is a background thread and just watches for changes to the database

            // this is to save the number of database queries as we use a blocking concurrent queue to run the monitor
            // this acts like a buffer to save up the changes
            List<QueuedChange> databaseUpdateList = new List<QueuedChange>();

            while (ExitMonitor == false)
            {
                var updates = new
                {
                    Updates = new List<long> (),
                    Deletes = new List<long> (),
                };

                // This while loop blocks until we are told that there is an item in the queue
                // use 1 minute timout so incase something happens to the queue we don't block the monitor
                if (databaseUpdateQueue.IsEmpty)
                {
                    Api.LogTrace($"CQRiTUserMonitor : Waiting on queue ");
                    queueUpdates.WaitOne(60000);
                    if (ExitMonitor == true) break;
                }

                QueuedChange item;

                // The queue should contain items that have been removed in time order
                // we keep track of the users we have already updated so if there is a bunch of updates
                // that do nothing but incr4ement it's row version we shoudl avoid this. This only happens
                // when there are a large amount of updates to the users

                while (databaseUpdateList.Count < _userReadBuffer)
                {
                    if (!databaseUpdateQueue.TryDequeue(out item)) break;

                    databaseUpdateList.Add(item);
                }
                

                // Something is in the queue
                if( databaseUpdateList.Count != 0 )
                {
                    
                    updates = new {
                        Updates = databaseUpdateList.Where(p => p.ChangeType != ChangeType.Remove).Select(i => i.ID).ToList(),
                        Deletes = databaseUpdateList.Where(p => p.ChangeType == ChangeType.Remove).Select(i => i.ID).ToList(),
                    };

                    Api.LogTrace($"CQRiTUserMonitor : Looking at updated users ({updates.Updates.Count}/{updates.Deletes.Count})... {databaseUpdateQueue.Count} in buffer");

                    object session = null;
                    try
                    {
                        session = Api.GetSession();

                        // Get all the unprocessed users
                        var usersQuery = from h in Api.Query<User>(session) where updates.Updates.Contains(h.ID) select h;
                        var users = usersQuery.ToList();

                        // Get all deleted users
                        var deletedQuery = from h in Api.Query<DeletedEntity>(session) where updates.Deletes.Contains(h.ID) select h;
                        var deleted = deletedQuery.ToList();

                        var userUpdates = users.Where(o => IsValidUser(o)).ToList();
                        Api.LogTrace($"CQRiTUserMonitor : {userUpdates.Count} users to be updated... {deleted.Count} deleted users");

                        if( userUpdates.Count == 0 && deleted.Count == 0 )
                        {
                            // so no users were marked as CQRiT users here
                            // reset the list of stuff and jump back to the wait
                            databaseUpdateList.Clear();
                            continue;
                        }
                        
                        if( userUpdates.Count > 0)
                        {
                            List<VelreLix.CQReXchange.GenericInterface.Contracts.User> cqritUsers = new List<VelreLix.CQReXchange.GenericInterface.Contracts.User>();
                            
                            // Collect the changed users
                            foreach (var user in userUpdates)
                            {
                                var cqritUser = GetCQRiTUser(user);
                                cqritUsers.Add(cqritUser);
                            }

                            Api.LogTrace($"CQRiTUserMonitor : Converted into {cqritUsers.Count} CQRiT users...");

                            // Update users on the server
                            // we need to do this twice because the auto gen id checks for duplicates too
                            // do not modify the order in which this is done
                            cqritUsers = cqritUsers.OrderByDescending(o => o.IgnoreBiometricData).ToList();
                            var updated = UpdateUsers(cqritUsers);

                            Api.LogTrace($"CQRiTUserMonitor : Updated {userUpdates.Count} users...");

                            UpdateUsersInDatabase(userUpdates, session);

                            Api.WriteReview($"{updated} users were updated", ReviewBase.Levels.Information);
                        }

                        // Collect the deleted users
                        var deletedCQRiT = RemoveUsers(deleted.Select(o => o.ID).ToList());
                        if (deletedCQRiT.Count > 0)
                        {
                            Api.LogTrace($"CQRiTUserMonitor : Deleting CQRiT user...");

                            // Send the deactivated users
                            var updated = UpdateUsers(deletedCQRiT);
                            Api.WriteReview($"{updated} users were deleted", ReviewBase.Levels.Information);
                        }

                        var lastuser = (userUpdates.Count > 0 ? userUpdates.Max(o => o.RowVersion) : 0);
                        var lastdeleted = (deleted.Count > 0 ? deleted.Max(o => o.RowVersion) : 0);

                        var state = GetCQRiTState();
                        state.LastRowVersion = Math.Max(state.LastRowVersion, Math.Max(lastuser, lastdeleted));

                        Api.LogTrace($"CQRiTUserMonitor : Current state {lastStateRowVersion} last entity = {state.LastRowVersion}");

                        SaveCQRiTState(state);

                        lastStateRowVersion = GetCQRiTState().LastRowVersion;

                        // Clear them
                        databaseUpdateList.Clear();

                        // Update the status
                        Interface.Helpers.DeviceStatus.SetState(status, DeviceState.Ok, "");
                    }
                    catch (Exception ex)
                    {
                        Api.LogError( $"Error '{ex.Message}' calling creating user {ex.StackTrace}");
                        Interface.Helpers.DeviceStatus.SetState(status, DeviceState.InError, ex.Message);

                        // sleep for 30 secs
                        var res = databaseConnection.WaitOne(30000);
                    }
                    finally
                    {
                        try
                        {
                            Api.EndSession(session);
                        }
                        catch (Exception ) { }
                    }
                }
            }
        }
        #endregion

        #region "Public Methods"

        /// <summary>
        /// Shut down the monitor thread 
        /// </summary>
        public void Shutdown()
        {
            Api.MessageReceived -= Api_MessageReceived;

            ExitMonitor = true;
            // The events are null when the custom field check stopped the constructor
            queueUpdates?.Set();

            // release the database
            var res = databaseConnection?.Set();

            if (monitorThread != null)
            {
                // Wait for the thread to end
                monitorThread.Join();
            }
        }

        #endregion

        #region "Private Methods"

        /// <summary>
        /// Our database monitoring function, if this detects any changes
        /// it extracts the interface parameters and cards if userid, pin etc have changed
        /// These are updated on the cqrit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Api_MessageReceived(object sender, IXLAVO.ORM.MessageReceivedEventArgs e)
        {
            // Check if it's a database change messsage
            var messageBase = e.Message as DataChangedMessage;
            if (messageBase == null) return;

            // Is it a user that has changed
            if (typeof(User).IsAssignableFrom(messageBase.DbObjectTypeAllBases))
            {
                // Add the id to the queue to process on the monitor thread
                foreach (long id in messageBase.Ids)
                {
                    // Is this a user that is being processed already
                    byte b;
                    if (userIdTracking.TryGetValue(id, out b))
                    {
                        // it is remove it from the tracking as this wil be an update of a user
                        userIdTracking.TryRemove(id, out b);
                    } else
                    {
                        // Add to queue
                        databaseUpdateQueue.Enqueue(new QueuedChange() { ID = id, ChangeType = messageBase.ChangeType });
                    }
                }

                // Let the monitor thread know that there are now updates
                queueUpdates.Set();
            }
        }

        /// <summary>
        /// Get a CQReXchange Client
        /// </summary>
        /// <returns></returns>
        private DuplexChannelFactory<ICQReXchange> CreateCQReXchangeClient()
        {
            string clientAddress = $"net.tcp://{ deviceData.CustomFieldIPAddress }:{ deviceData.CustomFieldPort }/ICQReXchange/";

            // Setup the client
            var callback = new CQReXchangeCallback();
            var nettcpBinding = new NetTcpBinding();

            // Set security, these are set to true on the client implementation maybe
            // atm future update to provide a parameter control, as certificates might get a bit complicated getting going
            // but everything depends on advert policy
            nettcpBinding.TransactionFlow = false;
            nettcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            nettcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            nettcpBinding.Security.Mode = SecurityMode.None;

            return new DuplexChannelFactory<ICQReXchange>(callback, nettcpBinding, clientAddress);
        }

        /// <summary>
        /// Use the cqrit api to look up the users to remove and mark them as inactive
        /// </summary>
        /// <param name="removeIds"></param>
        private List<VelreLix.CQReXchange.GenericInterface.Contracts.User> RemoveUsers(List<long> removeIds)
        {
            try
            {

                // Create channel
                var channel = CreateCQReXchangeClient();
                var client = channel.CreateChannel();
                client.SetClientToken(deviceData.ClientToken);


                var users = new List<VelreLix.CQReXchange.GenericInterface.Contracts.User>();
                foreach ( var i in removeIds )
                {
                    var user = client.GetUserByID( (ulong)(uint)i );
                    if( user != null )
                    {
                        // Inactivate user
                        user.Active = false;
                        user.IgnoreBiometricData = true;
                        user.CQRiTUserID = null;
                        user.CardID = null;
                        user.FacilityCode = null;
                        user.IssueCode = null;
                        users.Add(user);

                    }
                }

                channel.Close();

                return users;
            }
            catch (FaultException<CQReXchangeAPIFault> ex)
            {
                Api.LogError(string.Format("CQRiTReader : Error '{0}' removing items from CQRiT {1}", ex.Message, ex.StackTrace));

                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.Ok, ex.Message);
                // The monitor thread keeps the changes and tries them again
                throw;
            }
        }

        /// <summary>
        /// Show the users that hae an error
        /// </summary>
        /// <param name="updatedUsers"></param>
        private void ShowUsersThatHasErrors(IList<VelreLix.CQReXchange.GenericInterface.Contracts.User> updatedUsers)
        {
            // Error any users here
            foreach (var item in updatedUsers.Where(o => string.IsNullOrEmpty(o.Error) == false))
            {
                Api.WriteReview(string.Format("User {0} {1} could not be updated to CQRiT server because, {2}",
                                                                                item.FirstName,
                                                                                item.LastName,
                                                                                item.Error), ReviewBase.Levels.Information);
            }
        }

        /// <summary>
        /// Update Users to the CQRiT server
        /// </summary>
        /// <param name="updateMembers"></param>
        private int UpdateUsers(List<VelreLix.CQReXchange.GenericInterface.Contracts.User> updateMembers)
        {
            try
            {
                var updated = 0;

                // Create channel
                var channelCreator = CreateCQReXchangeClient();
                var client = channelCreator.CreateChannel();
                client.SetClientToken(deviceData.ClientToken);
                
                var users = updateMembers.Where( o => o.CQRiTUserID.HasValue == true  ).ToList() ;
                var autoGen = updateMembers.Where(o => o.CQRiTUserID.HasValue == false).ToList();

                client.SetAutoGenerateCQRiTID(false);
                var updatedUsers = client.SetUsers(users);
                updated += updatedUsers.Count(o => string.IsNullOrEmpty(o.Error) == true);
                ShowUsersThatHasErrors(updatedUsers);

                client.SetAutoGenerateCQRiTID(true);
                updatedUsers = client.SetUsers(autoGen);
                updated += updatedUsers.Count(o => string.IsNullOrEmpty(o.Error) == true);
                ShowUsersThatHasErrors(updatedUsers);



                // first get all the group membership information from the server
                var serverMemberships = client.GetUserGroupMemberships();

                // These are the memebership updates we keep track of
                List<VelreLix.CQReXchange.GenericInterface.Contracts.GroupMembership> updategroups = new List<VelreLix.CQReXchange.GenericInterface.Contracts.GroupMembership>();

                var updateGroups = new List<VelreLix.CQReXchange.GenericInterface.Contracts.Group>();
                var deleteMembers = new List<VelreLix.CQReXchange.GenericInterface.Contracts.GroupMembership>();


                // Process each user to see if they are in a group
                foreach (var user in updateMembers)
                {
                    var userUpdateTracking = user.Extra1;
                    if (!string.IsNullOrEmpty(userUpdateTracking))
                    {
                        // Get the existing memberships for that user, based on the server user ID
                        deleteMembers.AddRange(serverMemberships.Where(o => o.ThirdPartyUserID == user.ThirdPartyUserID));

                        // Check if this group is one we know exists on the server
                        ulong id;

                        if (groupTracking.TryGetValue(userUpdateTracking, out id) == false)
                        {
                            // We don't know about this group

                            // Generate an ID
                            id = (ulong) userUpdateTracking.GetHashCode();

                            // add to list of groups we will upload
                            updateGroups.Add(CreateGroupForTracking(userUpdateTracking));

                            // Add the group to the group tracker ' so we know about it which means we dont hav eto check again
                            groupTracking.TryAdd(userUpdateTracking, id);
                        }

                        // Create membership if the user is active
                        if (user.Active == true)
                        {
                            updategroups.Add(CreateMembership(id, user.ThirdPartyUserID.Value));

                        }
                        else
                        {
                            deleteMembers.Add(CreateMembership(id, user.ThirdPartyUserID.Value));
                        }
                    }
                }

                // Mark the group memberships to be deleted
                foreach (var item in deleteMembers)
                {
                    item.Error = null;
                    item.Active = false;
                }

                // Ok so delete all the memberships in one go
                client.SetUserGroupMemberships(deleteMembers);

                // Set the groups on the target server
                var t1 = client.SetUserGroups(updateGroups);

                // Now the groups exits, set the new memberships
                var t2 = client.SetUserGroupMemberships(updategroups);

                channelCreator.Close();

                return updated;
            }
            catch (FaultException<CQReXchangeAPIFault> ex)
            {
                Api.LogError(string.Format("CQRiTReader : Error '{0}' adding items to the CQRiT {1}",
                                                                                                                 ex.Message, ex.StackTrace));
                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.Ok, ex.Message);
                // The monitor thread keeps the changes and their row version and tries them again
                throw;
            }
        }

        /// <summary>
        /// Write the CQRiT user ids assigned by the server back to the users that don't have one yet
        /// </summary>
        /// <param name="users"></param>
        /// <param name="session"></param>
        private void UpdateUsersInDatabase(List<User> users, object session)
        {
            try
            {
                // Only the users without a CQRiT user id
                var usersWithoutId = users.Where(o => !(o.GetCustomField(deviceData.CustomFieldCQRiTUserID) is int));

                // Create channel
                var channelCreator = CreateCQReXchangeClient();
                var client = channelCreator.CreateChannel();
                client.SetClientToken(deviceData.ClientToken);

                var userIds = usersWithoutId.Select(o => (uint)o.ID).ToList();

                // Read a few users one by one, otherwise read them all at once
                List<VelreLix.CQReXchange.GenericInterface.Contracts.User> serverUsers;
                if (userIds.Count < CMaxQueueReadCount)
                {
                    serverUsers = userIds.Select(id => client.GetUserByID((ulong)id)).Where(o => o != null).ToList();
                }
                else
                {
                    serverUsers = client.GetUsers(true).Where(o => o.ThirdPartyUserID.HasValue && userIds.Contains((uint)o.ThirdPartyUserID.Value)).ToList();
                }

                foreach (var user in usersWithoutId)
                {
                    uint userId = (uint)user.ID;
                    var serverUser = serverUsers.FirstOrDefault(o => o.ThirdPartyUserID == userId);
                    if (serverUser != null)
                    {
                        int cqritUserId = (int)serverUser.CQRiTUserID.Value;
                        user.SetCustomField(deviceData.CustomFieldCQRiTUserID, cqritUserId, default(FieldType));

                        // Remember this user so the save does not get queued again
                        userIdTracking.TryAdd(user.ID, 0);
                        Api.Save(user, session);
                    }
                }

                channelCreator.Close();
            }
            catch (FaultException<CQReXchangeAPIFault> ex)
            {
                Api.LogError(string.Format("CQRiTReader : Error '{0}' reading users from the CQRiT {1}", ex.Message, ex.StackTrace));

                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.Ok, ex.Message);
            }
        }

        private VelreLix.CQReXchange.GenericInterface.Contracts.GroupMembership CreateMembership(ulong id, ulong userId)
        {
            return new VelreLix.CQReXchange.GenericInterface.Contracts.GroupMembership()
            {
                Active = true,
                ThirdPartyGroupID = id,
                ThirdPartyUserID = userId,
            };
        }

        private VelreLix.CQReXchange.GenericInterface.Contracts.Group CreateGroupForTracking(string groupName)
        {
            return new VelreLix.CQReXchange.GenericInterface.Contracts.Group()
            {
                GroupName = groupName,
                Active = true,
                ThirdPartyGroupID = (ulong)groupName.GetHashCode(),
            };
        }
        /// <summary>
        /// Create a user to be sent to CQRiT
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private VelreLix.CQReXchange.GenericInterface.Contracts.User GetCQRiTUser(User user)
        {
            if (user == null)
            {
                throw new ArgumentException("Can not create a null user for CQRiT");
            }

            VelreLix.CQReXchange.GenericInterface.Contracts.User cqritUser = new VelreLix.CQReXchange.GenericInterface.Contracts.User();
            cqritUser.ThirdPartyUserID = (ulong)(uint)user.ID;

            cqritUser.Active = true;
            cqritUser.FirstName = user.Name;
            cqritUser.LastName = user.Hierarchy;
            cqritUser.Notes = user.Telephone;

            if (user.CustomFields == null)
            {
                throw new ArgumentException("Can not create a null user for CQRiT");
            }

            var cqritUserID = user.GetCustomField(deviceData.CustomFieldCQRiTUserID);
            if ( cqritUserID != null && cqritUserID is Int32)
            {
                cqritUser.CQRiTUserID = (uint)(Int32)cqritUserID;
            }

            var cqritUserPin = user.GetCustomField(deviceData.CustomFieldCQRiTUserPIN);
            if( cqritUserPin != null )
            {
                if( cqritUserPin is string )
                {
                    int tempPIN;
                    if( int.TryParse( cqritUserPin as String, out tempPIN ) )
                    {
                        cqritUser.CQRiTUserPIN = (ulong)tempPIN;
                    }
                }
                else
                {
                    cqritUser.CQRiTUserPIN = (ulong)(Int32)cqritUserPin;
                }
            }

            if (!string.IsNullOrEmpty(deviceData.CustomFieldOutputDetails))
            {
                // Try and put them in here
                var outputDetails = user.GetCustomField(deviceData.CustomFieldOutputDetails) as string;
                if (!string.IsNullOrWhiteSpace(outputDetails))
                {
                    cqritUser.Extra1 = outputDetails;
                }
            }

            if (user.Cards == null)
            {
                throw new ArgumentException("Can not create a null user for CQRiT");
            }
            var card = user.Cards.FirstOrDefault();
            if( card != null )
            {
                long facility = 0;
                if( card.FacilityCode == null  )
                {
                    Api.LogWarning(string.Format("CQRiT : No facility code defined for card '{0}' asuming 0", card.FullNumber));
                }
                else
                {
                    facility = card.FacilityCode.Value;
                }


                string mainNumber = card.FullNumber;
                long issueCode;

                if( !long.TryParse(mainNumber, out issueCode))
                {
                    Api.LogError("CQRiT : Could not convert card number to a long '" + mainNumber + "' asuming 0");
                }

                cqritUser.FacilityCode = facility;
                cqritUser.CardID = issueCode;
                cqritUser.IgnoreBiometricData = false;
            }
            else
            {
                cqritUser.FacilityCode = null;
                cqritUser.CardID = null;
                cqritUser.IgnoreBiometricData = true;
            }
            return cqritUser;
        }

        private CQRiTStateData GetCQRiTState()
        {
            string stateValue = hostInterface.GetCustomDataField(deviceId);
            if (string.IsNullOrWhiteSpace(stateValue))
            {
                return new CQRiTStateData();
            }
            else
            {
                try
                {
                    return IntegrationSerializeHelper.DeserializeItem<CQRiTStateData>(stateValue);
                } catch ( Exception )
                { 
                    return new CQRiTStateData();
                }
            }
        }

        private void SaveCQRiTState(CQRiTStateData state)
        {
            string stateValue = IntegrationSerializeHelper.SerializeItem(state);
            hostInterface.SetCustomDataField(deviceId, stateValue);
        }

        /// <summary>
        /// Get a list of the active groups on the server
        /// </summary>
        List<VelreLix.CQReXchange.GenericInterface.Contracts.Group> GetGroupsOnSever()
        {
            try
            {

                // Create channel
                var channelCreator = CreateCQReXchangeClient();
                var client = channelCreator.CreateChannel();
                client.SetClientToken(deviceData.ClientToken);

                var groups = client.GetAllUserGroups(true).Where(o => o.Active == true).ToList();

                channelCreator.Close();

                return groups;

            }
            catch (FaultException<CQReXchangeAPIFault> ex)
            {
                Api.LogError(String.Format("CQRiTReader : Error '{0}' looking up User Groups on the CQRiT {1}", ex.Message, ex.StackTrace));

                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.Ok, ex.Message);
                return new List<VelreLix.CQReXchange.GenericInterface.Contracts.Group>();
            }
        }

        private void SaveGroupsOnPluginToServer( IList<VelreLix.CQReXchange.GenericInterface.Contracts.Group> groupsToSave)
        {
            try
            {

                // Create channel
                var channelCreator = CreateCQReXchangeClient();
                var client = channelCreator.CreateChannel();
                client.SetClientToken(deviceData.ClientToken);

                var groups = client.SetUserGroups(groupsToSave);

                // So we send our groups
                channelCreator.Close();

            }
            catch (FaultException<CQReXchangeAPIFault> ex)
            {
                Api.LogError(String.Format("CQRiTReader : Error '{0}' adding User Groups to the CQRiT {1}", ex.Message, ex.StackTrace));

                Interface.Helpers.DeviceStatus.SetState(status, DeviceState.Ok, ex.Message);
            }
        }

        private void LookupGroupsAndSave()
        {
            Api.LogTrace("CQRiTReader : Finding user groups");

            groupTracking.Clear();

            var groups = GetGroupsOnSever();
            foreach (var group in groups)
            {
                groupTracking.TryAdd(group.GroupName, group.ThirdPartyGroupID.Value);
            }

        }

        /// <summary>
        /// Get on the users that exists that have not been updated
        /// </summary>
        private void LookForUnupdatedUsers()
        {
            // this finds unupdated users, then interogates the database for the changed users. 
            // we queue them and let the monitor thread catch them

            // first set the groups that already exist
            LookupGroupsAndSave();

            var stateData = GetCQRiTState();

            // Get the latest change
            object session = null;
            try
            {
                var ids = new
                {
                    Editted = new HashSet<long>(),
                    Deleted = new HashSet<long>(),
                };

                // The database is sequential so when a change comes into the database it will set
                // with a new row version, firstly create a filter where the last row version is greater than whats in the state
                // this method only works if we record state if there has been no changes to the database, we can get missed users
                session = Api.GetSession();

                var enumerable = Api.Query<User>(session).Where(o => o.RowVersion > stateData.LastRowVersion).OrderBy(o => o.RowVersion);

                var users = enumerable.ToList();
                var count = users.Count();

                ids = new
                {
                    Editted = new HashSet<long>(users.Select(o => o.ID)),
                    Deleted = new HashSet<long>(Api.Query<DeletedEntity>(session).Where(o => o.RowVersion > stateData.LastRowVersion ).OrderBy(o => o.RowVersion).ToList()
                        .Where(p => EntityNameRepository.GetEntityTypeFromTypeName(p.TypeName) == EntityType.User)
                        .Select(o => o.ID))
                };
                
                ids = new
                {
                    Editted = ids.Editted,
                    Deleted = new HashSet<long>(ids.Deleted.Where(p => !ids.Editted.Contains(p))),
                };

                // Only when users were updated
                if (ids.Editted.Count > 0 || ids.Deleted.Count > 0)
                {
                    Api.WriteReview($"CQRiT : Looking for unupdated Users  {count + ids.Deleted.Count } found changes ", ReviewBase.Levels.Information);

                    // populate the updates queue with those users

                    foreach (var id in ids.Editted)
                    {
                        databaseUpdateQueue.Enqueue(new QueuedChange() { ID = id, ChangeType = ChangeType.Modify });
                    }

                    foreach (var id in ids.Deleted)
                    {
                        databaseUpdateQueue.Enqueue(new QueuedChange() { ID = id, ChangeType = ChangeType.Remove });
                    }
                }

                // Don't save here as it will cause a database update to our current state
                // the thread will catch the update as it will be after the last rowversion of the
                // entities it process
            }
            catch (Exception ex)
            {
                Api.LogError(string.Format("CQRiT : Error '{0}' calling looking for unupdated items {1}", ex.Message, ex.StackTrace));
                // Don't start the monitor without the changes it missed, the connection tries again
                throw;
            }
            finally
            {
                Api.EndSession(session);
            }
           
        }


        #endregion

        /// <summary>
        /// A user change waiting to be processed by the monitor thread
        /// </summary>
        private class QueuedChange
        {
            public long ID { get; set; }

            public ChangeType ChangeType { get; set; }
        }
    }
}
