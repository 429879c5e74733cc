/*
 * Holds one access record as settable properties for user, group, cabinet, position, item group
 * and time-profile fields, a date window, two flags and an error text. All but the two flags are
 * nullable, so null marks a value as not supplied, and nothing here validates the values or
 * relates them to each other.
 */
using System;
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class AccessProfile
    {
        #region Public Properties

        [DefaultValue(null)]
        public ulong? ThirdPartyUserID { get; set; }

        [DefaultValue(null)]
        public ulong? ThirdPartyGroupID { get; set; }

        [DefaultValue(null)]
        public ushort? CabinetID { get; set; }

        [DefaultValue(null)]
        public ushort? PositionNo { get; set; }

        [DefaultValue(null)]
        public ulong? ThirdPartyItemGroupID { get; set; }

        [DefaultValue(null)]
        public string ItemGroupName { get; set; }

        [DefaultValue(null)]
        public ulong? ThirdPartyTimeProfileID { get; set; }

        [DefaultValue(null)]
        public string TimeProfileName { get; set; }

        [DefaultValue(null)]
        public DateTime? EffectciveFromDate { get; set; }

        [DefaultValue(null)]
        public DateTime? ExpiresOnDate { get; set; }

        /// <summary>
        /// DefaultValue is only metadata for serializers and tools, so a newly constructed instance
        /// holds false until this is set.
        /// </summary>
        [DefaultValue(true)]
        public bool Active { get; set; }

        [DefaultValue(null)]
        public string CQReXchangeInstanceID { get; set; }

        [DefaultValue(false)]
        public bool IsThirdPartyAllocation { get; set; }

        [DefaultValue(null)]
        public string Error { get; set; }
        #endregion
    }
}
