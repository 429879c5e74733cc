/*
 * Defines the duplex WCF contract a client uses to exchange access-control data with CQRiT: users,
 * groups and memberships, cabinets and items, item groups and allocations, time profiles, access
 * profiles and the event log. Set operations take a list and return a list of the same element
 * type. Get operations either look records up by third-party ID or return everything, often with a
 * switch that limits results to third-party records. Log events are read by polling HasLogEvents
 * and GetLogEvents, or by waiting for OnHasLogEvents after SubscribeForCallback, and are then
 * confirmed with AcknowledgeLogEvents.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    /// <summary>
    /// The CallbackContract makes this a duplex contract, so it can only be hosted and consumed
    /// over a binding that supports callbacks. A client must open its channel with an
    /// ICQReXchangeCallback instance in its instance context. Every operation declares
    /// CQReXchangeAPIFault, so a fault carrying that detail reaches the client typed and can be
    /// caught by its detail type. ID parameters are ulong for third-party records, ushort for
    /// cabinets and uint for log IDs, so a LogEvent CabinetID, which is short?, has to be converted
    /// before it can be passed to GetItemsByCabinet.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ICQReXchangeCallback))]
    public interface ICQReXchange
    {
        /// <summary>
        /// Create or update users
        /// </summary>
        /// <param name="userList">List of new or updated users</param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<User> SetUsers(IList<User> userList);

        /// <summary>
        /// Returns a list of <see cref="User"/>
        /// </summary>
        /// <param name="thirdPartyUsersOnly"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<User> GetUsers(bool thirdPartyUsersOnly);

        /// <summary>
        /// Get User by User ID
        /// </summary>
        /// <param name="thirdPartyUserID"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        User GetUserByID(ulong thirdPartyUserID);

        /// <summary>
        /// Set User Groups for all users
        /// </summary>
        /// <param name="groups"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<Group> SetUserGroups(IList<Group> groups);

        /// <summary>
        /// Returns a list of <see cref="Group"/> from CQRiT
        /// </summary>
        /// <param name="thirdPartyGroupsOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<Group> GetAllUserGroups(bool thirdPartyGroupsOnly);

        /// <summary>
        /// Gets a user group record based on the third party User group ID.
        /// </summary>
        /// <param name="thirdPartyGroupID"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        Group GetUserGroupByID(ulong thirdPartyGroupID);

        /// <summary>
        /// Sets or Updates the members of all userGroups
        /// </summary>
        /// <param name="groupMemberList"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<GroupMembership> SetUserGroupMemberships(IList<GroupMembership> groupMemberList);

        /// <summary>
        /// Get the list of User Group Members
        /// </summary>
        /// <param name="thirdPartyGroupID">Group ID</param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<GroupMembership> GetMembersByUserGroupID(ulong thirdPartyGroupID);

        /// <summary>
        /// Returns all group memberships stored on CQRiT
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<GroupMembership> GetUserGroupMemberships();

        /// <summary>
        /// Fetch Events that occurred from tha last LogId
        /// </summary>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<LogEvent> GetLogEvents();

        /// <summary>
        /// Acknowledges the log events up to the given log ID
        /// </summary>
        /// <param name="lastLogID"></param>
        /// <exception cref="CQReXchangeAPIFault">Implementation specific Fault</exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        void AcknowledgeLogEvents(uint lastLogID);

        /// <summary>
        /// Returns whether there are log events to fetch.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        bool HasLogEvents();

        /// <summary>
        /// Returns a <see cref="Cabinet"/> List from CQRiT
        /// </summary>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<Cabinet> GetCabinets();

        /// <summary>
        /// Returns the list of <see cref="CabinetItem"/> from CQRiT based on the cabinet ID
        /// </summary>
        /// <param name="cabinetID"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<CabinetItem> GetItemsByCabinet(ushort cabinetID);

        /// <summary>
        /// Creates or Updates list of <see cref="ItemGroup"/>
        /// </summary>
        /// <param name="itemGroups">List of <see cref="ItemGroup"/></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<ItemGroup> SetItemGroups(IList<ItemGroup> itemGroups);

        /// <summary>
        /// Returns a list of <see cref="ItemGroup"/> from CQRiT
        /// </summary>
        /// <param name="thirdPartyItemGroupsOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<ItemGroup> GetAllItemGroups(bool thirdPartyItemGroupsOnly);

        /// <summary>
        /// Gets an item group record based on the third party item group ID.
        /// </summary>
        /// <param name="thirdPartyItemGroupID"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        ItemGroup GetItemGroupByID(ulong thirdPartyItemGroupID);

        /// <summary>
        /// Sets or updates ItemAllocationsByItemGroup
        /// </summary>
        /// <param name="itemAllocationsList"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<ItemAllocation> SetItemAllocationByItemGroup(IList<ItemAllocation> itemAllocationsList);

        /// <summary>
        /// Get the list of Item Group Allocations by GroupID
        /// </summary>
        /// <param name="thirdPartyItemGroupID"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<ItemAllocation> GetItemAllocationByID(ulong thirdPartyItemGroupID);

        /// <summary>
        /// Gets a list of time profiles from CQRiT including the protected time profiles in InTrion.
        /// </summary>
        /// <param name="thirdPartyTimeProfilesOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<TimeProfile> GetAllTimeProfiles(bool thirdPartyTimeProfilesOnly);

        /// <summary>
        /// Gets a time profile by ID from a CQRiT otherwise throws fault
        /// </summary>
        /// <param name="thirdPartyTimeProfileID"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        TimeProfile GetTimeProfileByID(ulong thirdPartyTimeProfileID);

        /// <summary>
        /// Create or update list of time profiles in CQRiT 
        /// </summary>
        /// <param name="timeProfileList"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault">Throws CQReXchangeAPIFault</exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<TimeProfile> SetTimeProfiles(IList<TimeProfile> timeProfileList);

        #region Access Sections

        /// <summary>
        /// Sets the Time Profile and Item Group access allocated to a user.
        /// </summary>
        /// <param name="accessProfilesList"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> SetAccessProfileAllocationByUser(IList<AccessProfile> accessProfilesList);

        /// <summary>
        /// Sets the Time Profile and Item Group access allocated to a user group.
        /// </summary>
        /// <param name="accessProfilesList"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> SetAccessProfileAllocationByGroup(IList<AccessProfile> accessProfilesList);


        /// <summary>
        /// Sets the time profiles allocated to user groups
        /// </summary>
        /// <param name="timeProfileAllocationList"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> SetTimeProfileByGroup(IList<AccessProfile> timeProfileAllocationList);

        /// <summary>
        /// Returns the access profiles allocated to all users
        /// </summary>
        /// <param name="thirdPartyAllocationsOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetAllAccessProfilesByUsers(bool thirdPartyAllocationsOnly);

        /// <summary>
        /// Returns the list of Access Profiles Allocated to a User by Third Party User ID.
        /// </summary>
        /// <param name="thirdPartyUserID"></param>
        /// <param name="thirdPartyAllocationsOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetAccessProfilesByUserID(ulong thirdPartyUserID, bool thirdPartyAllocationsOnly);

        /// <summary>
        /// Returns all access allocations for all user groups
        /// </summary>
        /// <param name="thirdPartyAllocationsOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetAllAccessProfilesByUserGroups(bool thirdPartyAllocationsOnly);

        /// <summary>
        /// Gets the access allocated for a user group by ID
        /// </summary>
        /// <param name="thirdPartyUserGroupID"></param>
        /// <param name="thirdPartyAllocationsOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetAccessProfilesByUserGroupID(ulong thirdPartyUserGroupID, bool thirdPartyAllocationsOnly);

        /// <summary>
        /// Gets the time profile allocated for a user group by ID
        /// </summary>
        /// <param name="thirdPartyUserGroupID"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetTimeProfileAllocationByUserGroupID(ulong thirdPartyUserGroupID);

        /// <summary>
        /// Gets the time profile allocated for all user group
        /// </summary>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetTimeProfileAllocationByAllUserGroups();

        /// <summary>
        /// Gets all Item Access Groups by a Cabinet ID
        /// </summary>
        /// <param name="cabinetID"></param>
        /// <param name="isThirdPartyOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetItemGroupAllocationByCabinetID(ushort cabinetID, bool isThirdPartyOnly);

        /// <summary>
        /// Gets all Item Access Groups
        /// </summary>
        /// <param name="isThirdPartyOnly"></param>
        /// <returns></returns>
        /// <exception cref="CQReXchangeAPIFault"></exception>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        IList<AccessProfile> GetItemGroupAllocationByAllCabinets(bool isThirdPartyOnly);

        #endregion Access Sections

        /// <summary>
        /// Echoes the string back
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        string Echo(string message);

        /// <summary>
        /// Sets the flag to control how CQRiT Server handles auto-generation of User ID fields 
        /// </summary>
        /// <param name="autoGenerateID"></param>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        void SetAutoGenerateCQRiTID(bool autoGenerateID);

        /// <summary>
        /// Every client must create a unique key, saved in their application, and provide this string to all service methods to validate that it is the same client that set the panic service switch in CQRiT. If two clients have the same key the client service switch will not be set properly, and if the service switch started from another client is not cleared all calls can and will be intentionally rejected by CQRiT.
        /// </summary>
        /// <param name="clientToken"></param>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        void SetClientToken(string clientToken);

        /// <summary>
        /// Subscribes this instance of the client to receive callbacks from the CQRiT Third Party Web Service.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        void SubscribeForCallback();

        /// <summary>
        /// Unsubscribes this instance of the client from receiving callbacks from the CQRiT Third Party Web Service.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CQReXchangeAPIFault))]
        void UnsubscribeForCallback();
    }

    /// <summary>
    /// Implemented by the client, not the service, and the instance supplied when the duplex
    /// channel is opened receives the calls. OnHasLogEvents carries no data, so on receiving it the
    /// client still has to call GetLogEvents over the main channel, process the events, and then
    /// pass the last LogID it handled to AcknowledgeLogEvents. Callbacks are tied to that channel,
    /// so they can only arrive while it stays open.
    /// </summary>
    public interface ICQReXchangeCallback
    {
        /// <summary>
        /// One-way, so the service sends the notice without waiting for a reply. For that reason
        /// the method must stay void, and an exception thrown in the client's handler does not
        /// travel back to the service. The notice carries nothing, so handling it twice only costs
        /// an extra GetLogEvents call.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnHasLogEvents();
    }
}
