/*
 * Describes one item at a cabinet position as settable properties: names, serial number, timer,
 * count limits, feature flags, presence, alarm and the ID of the user who took it. The flags start
 * false and the other fields are nullable, with null for a value that was not supplied.
 */
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class CabinetItem
    {
        #region Public Properties

        /// <summary>
        /// This is the same ushort? CabinetID and PositionNo pair that AccessProfile carries, so
        /// values move between the two types without conversion.
        /// </summary>
        [DefaultValue(null)]
        public ushort? CabinetID { get; set; }

        [DefaultValue(null)]
        public ushort? PositionNo { get; set; }

        [DefaultValue(null)]
        public string ItemName { get; set; }

        [DefaultValue(null)]
        public string CQRiTName { get; set; }

        [DefaultValue(null)]
        public string ItemSerialNumber { get; set; }

        [DefaultValue(null)]
        public ushort? KeyTimer { get; set; }

        [DefaultValue(false)]
        public bool SUR { get; set; }

        [DefaultValue(false)]
        public bool Interlock { get; set; }

        [DefaultValue(false)]
        public bool MultiCustody { get; set; }

        [DefaultValue(null)]
        public byte? NoTake { get; set; }

        [DefaultValue(null)]
        public byte? NoReturn { get; set; }

        [DefaultValue(false)]
        public bool LBUG { get; set; }

        [DefaultValue(null)]
        public string Comments { get; set; }

        [DefaultValue(false)]
        public bool ItemPresence { get; set; }

        [DefaultValue(false)]
        public bool InAlarm { get; set; }

        [DefaultValue(null)]
        public ulong? TakenByUserID { get; set; }
        #endregion
    }
}
