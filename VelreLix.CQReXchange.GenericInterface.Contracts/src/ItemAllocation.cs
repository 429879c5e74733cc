/*
 * Ties a position number and an item name to an item group ID, with active and third-party flags,
 * an instance ID and an error text. All of these are plain settable properties.
 */
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class ItemAllocation
    {
        #region Public Properties

        [DefaultValue(null)]
        public ulong? ThirdPartyItemGroupID { get; set; }

        [DefaultValue(null)]
        public ushort? PositionNo { get; set; }

        [DefaultValue(null)]
        public string ItemName { get; set; }

        [DefaultValue(true)]
        public bool Active { get; set; }

        [DefaultValue(false)]
        public bool IsThirdPartyItemAllocation { get; set; }

        [DefaultValue(null)]
        public string CQReXchangeInstanceID { get; set; }

        [DefaultValue(null)]
        public string Error { get; set; }
        #endregion
    }
}
