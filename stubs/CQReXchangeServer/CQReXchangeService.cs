// Stand-in for the CQRiT server: the CQReXchange members the plug-in calls, on data held in memory.
// Errors are reported in each record's Error field, not as faults.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using VelreLix.CQReXchange.GenericInterface.Contracts;

namespace CQReXchangeServer
{
    // An instance per call; the data and the per-connection state are static.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CQReXchangeService : ICQReXchange
    {
        private static readonly object Lock = new object();
        private static readonly List<User> Users = new List<User>();
        private static readonly List<Group> Groups = new List<Group>();
        private static readonly List<GroupMembership> Memberships = new List<GroupMembership>();
        private static readonly List<LogEvent> LogEvents = new List<LogEvent>();
        private static uint _lastLogId;

        private static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();

        // Kept per connection.
        private class Connection
        {
            public string ClientToken;
            public bool AutoGenerateId;
        }

        private static Connection Current => Connections.GetOrAdd(OperationContext.Current.SessionId, id => new Connection());

        public static void AddLogEvent(string text, bool isAlarm)
        {
            lock (Lock)
            {
                LogEvents.Add(new LogEvent { LogID = ++_lastLogId, LogDateTime = DateTime.Now, LogData = text, IsAlarm = isAlarm });
                Console.WriteLine($"log event {_lastLogId}{(isAlarm ? " (alarm)" : "")}: {text}");
            }
        }

        public void SetClientToken(string clientToken) => Current.ClientToken = clientToken;

        public void SetAutoGenerateCQRiTID(bool autoGenerateID) => Current.AutoGenerateId = autoGenerateID;

        // Upsert by ThirdPartyUserID. With auto-generate on, an active user sent without a CQRiT id
        // keeps the one it has here or gets the next free one; an inactive one gives its id up.
        public IList<User> SetUsers(IList<User> userList)
        {
            var autoGenerateId = Current.AutoGenerateId;
            lock (Lock)
            {
                foreach (var user in userList)
                {
                    var stored = Users.FirstOrDefault(x => x.ThirdPartyUserID == user.ThirdPartyUserID);
                    if (user.CQRiTUserID == null && user.Active && autoGenerateId)
                        user.CQRiTUserID = stored?.CQRiTUserID ?? (Users.Max(x => x.CQRiTUserID) ?? 0) + 1;

                    if (user.CQRiTUserID == null && !autoGenerateId)
                        user.Error = "No CQRiTUserID given and auto-generation is off";
                    else if (user.CQRiTUserID != null && Users.Any(x => x.CQRiTUserID == user.CQRiTUserID && x.ThirdPartyUserID != user.ThirdPartyUserID))
                        user.Error = $"CQRiTUserID {user.CQRiTUserID} belongs to another user";
                    else
                    {
                        Users.Remove(stored);
                        Users.Add(user);
                    }
                    Console.WriteLine($"user {user.ThirdPartyUserID} {user.FirstName} {user.LastName}: CQRiT id {user.CQRiTUserID}, active {user.Active}, card {user.FacilityCode}/{user.CardID}, PIN {user.CQRiTUserPIN}, group {user.Extra1}{(user.Error == null ? "" : ", error: " + user.Error)}");
                }
                return userList;
            }
        }

        public IList<User> GetUsers(bool thirdPartyUsersOnly)
        {
            lock (Lock)
                return Users.Where(x => !thirdPartyUsersOnly || x.ThirdPartyUserID.HasValue).ToList();
        }

        public User GetUserByID(ulong thirdPartyUserID)
        {
            lock (Lock)
                return Users.FirstOrDefault(x => x.ThirdPartyUserID == thirdPartyUserID);
        }

        public IList<Group> SetUserGroups(IList<Group> groups)
        {
            lock (Lock)
            {
                foreach (var group in groups)
                {
                    Groups.RemoveAll(x => x.ThirdPartyGroupID == group.ThirdPartyGroupID);
                    Groups.Add(group);
                    Console.WriteLine($"group {group.ThirdPartyGroupID} {group.GroupName}: active {group.Active}");
                }
                return groups;
            }
        }

        public IList<Group> GetAllUserGroups(bool thirdPartyGroupsOnly)
        {
            lock (Lock)
                return Groups.Where(x => !thirdPartyGroupsOnly || x.ThirdPartyGroupID.HasValue).ToList();
        }

        public IList<GroupMembership> SetUserGroupMemberships(IList<GroupMembership> groupMemberList)
        {
            lock (Lock)
            {
                foreach (var membership in groupMemberList)
                {
                    Memberships.RemoveAll(x => x.ThirdPartyGroupID == membership.ThirdPartyGroupID && x.ThirdPartyUserID == membership.ThirdPartyUserID);
                    Memberships.Add(membership);
                    Console.WriteLine($"membership of user {membership.ThirdPartyUserID} in group {membership.ThirdPartyGroupID}: active {membership.Active}");
                }
                return groupMemberList;
            }
        }

        public IList<GroupMembership> GetUserGroupMemberships()
        {
            lock (Lock)
                return Memberships.ToList();
        }

        public bool HasLogEvents()
        {
            lock (Lock)
                return LogEvents.Count > 0;
        }

        public IList<LogEvent> GetLogEvents()
        {
            lock (Lock)
                return LogEvents.OrderBy(x => x.LogID).ToList();
        }

        public void AcknowledgeLogEvents(uint lastLogID)
        {
            lock (Lock)
            {
                LogEvents.RemoveAll(x => x.LogID <= lastLogID);
                Console.WriteLine($"log events up to {lastLogID} acknowledged");
            }
        }

        /// <summary>
        /// Each operation from here to the end throws NotSupportedException in this stub, while the
        /// real server answers them; only the user, group, membership and log-event calls above
        /// hold and return data.
        /// </summary>
        public Group GetUserGroupByID(ulong thirdPartyGroupID) => throw new NotSupportedException();
        public IList<GroupMembership> GetMembersByUserGroupID(ulong thirdPartyGroupID) => throw new NotSupportedException();
        public IList<Cabinet> GetCabinets() => throw new NotSupportedException();
        public IList<CabinetItem> GetItemsByCabinet(ushort cabinetID) => throw new NotSupportedException();
        public IList<ItemGroup> SetItemGroups(IList<ItemGroup> itemGroups) => throw new NotSupportedException();
        public IList<ItemGroup> GetAllItemGroups(bool thirdPartyItemGroupsOnly) => throw new NotSupportedException();
        public ItemGroup GetItemGroupByID(ulong thirdPartyItemGroupID) => throw new NotSupportedException();
        public IList<ItemAllocation> SetItemAllocationByItemGroup(IList<ItemAllocation> itemAllocationsList) => throw new NotSupportedException();
        public IList<ItemAllocation> GetItemAllocationByID(ulong thirdPartyItemGroupID) => throw new NotSupportedException();
        public IList<TimeProfile> GetAllTimeProfiles(bool thirdPartyTimeProfilesOnly) => throw new NotSupportedException();
        public TimeProfile GetTimeProfileByID(ulong thirdPartyTimeProfileID) => throw new NotSupportedException();
        public IList<TimeProfile> SetTimeProfiles(IList<TimeProfile> timeProfileList) => throw new NotSupportedException();
        public IList<AccessProfile> SetAccessProfileAllocationByUser(IList<AccessProfile> accessProfilesList) => throw new NotSupportedException();
        public IList<AccessProfile> SetAccessProfileAllocationByGroup(IList<AccessProfile> accessProfilesList) => throw new NotSupportedException();
        public IList<AccessProfile> SetTimeProfileByGroup(IList<AccessProfile> timeProfileAllocationList) => throw new NotSupportedException();
        public IList<AccessProfile> GetAllAccessProfilesByUsers(bool thirdPartyAllocationsOnly) => throw new NotSupportedException();
        public IList<AccessProfile> GetAccessProfilesByUserID(ulong thirdPartyUserID, bool thirdPartyAllocationsOnly) => throw new NotSupportedException();
        public IList<AccessProfile> GetAllAccessProfilesByUserGroups(bool thirdPartyAllocationsOnly) => throw new NotSupportedException();
        public IList<AccessProfile> GetAccessProfilesByUserGroupID(ulong thirdPartyUserGroupID, bool thirdPartyAllocationsOnly) => throw new NotSupportedException();
        public IList<AccessProfile> GetTimeProfileAllocationByUserGroupID(ulong thirdPartyUserGroupID) => throw new NotSupportedException();
        public IList<AccessProfile> GetTimeProfileAllocationByAllUserGroups() => throw new NotSupportedException();
        public IList<AccessProfile> GetItemGroupAllocationByCabinetID(ushort cabinetID, bool isThirdPartyOnly) => throw new NotSupportedException();
        public IList<AccessProfile> GetItemGroupAllocationByAllCabinets(bool isThirdPartyOnly) => throw new NotSupportedException();
        public string Echo(string message) => throw new NotSupportedException();
        public void SubscribeForCallback() => throw new NotSupportedException();
        public void UnsubscribeForCallback() => throw new NotSupportedException();
    }
}
