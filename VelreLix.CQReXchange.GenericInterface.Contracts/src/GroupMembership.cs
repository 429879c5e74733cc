/*
 * Pairs a group ID with a user ID, both nullable, plus an active flag and an error text. No member
 * checks that either ID is set.
 */
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class GroupMembership
    {
        #region Public Properties

        [DefaultValue(null)]
        public ulong? ThirdPartyGroupID { get; set; }

        [DefaultValue(null)]
        public ulong? ThirdPartyUserID { get; set; }

        [DefaultValue(true)]
        public bool Active { get; set; }

        [DefaultValue(null)]
        public string Error { get; set; }
        #endregion
    }
}
