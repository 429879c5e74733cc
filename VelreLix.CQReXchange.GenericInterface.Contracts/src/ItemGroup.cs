/*
 * Describes one item group with an ID, name, cabinet, allocation type, flags, instance ID and
 * error text. The nested enum lists the allocation types that AllocationType can hold.
 */
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class ItemGroup
    {
        #region Public Enums

        public enum ItemAllocationType
        {
            AllItems = 240,
            AllocatedItems = 225,
            AllExceptAllocatedItems = 210
        }
        #endregion

        #region Public Properties

        [DefaultValue(null)]
        public ulong? ItemGroupID { get; set; }

        [DefaultValue(null)]
        public string ItemGroupName { get; set; }

        /// <summary>
        /// This is typed int? here but ushort? in Cabinet and CabinetItem, so a value copied into
        /// those types must lie in 0 to 65535.
        /// </summary>
        [DefaultValue(null)]
        public int? CabinetID { get; set; }

        [DefaultValue(ItemAllocationType.AllocatedItems)]
        public ItemAllocationType? AllocationType { get; set; }

        [DefaultValue(true)]
        public bool Active { get; set; }

        [DefaultValue(null)]
        public string CQReXchangeInstanceID { get; set; }

        [DefaultValue(false)]
        public bool IsThirdPartyItemGroup { get; set; }

        [DefaultValue(null)]
        public string Error { get; set; }
        #endregion
    }
}
