/*
 * Describes one cabinet as settable properties: ID, name, serial number, model type, item type,
 * item count and an active flag. The nullable fields use null for a value that was not supplied.
 */
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class Cabinet
    {
        #region Public Enums
        public enum CabinetModelType
        {
            CQRiTSeriesI = 1,
            CQRiTSeriesII = 2,
            CQRiTSeriesIII = 3,
            CQRiTDepositLocker = 4,
            CQRiTAssetLocker = 5,
            Unknown = 6
        }
        #endregion

        #region Public Properties
        [DefaultValue(null)]
        public ushort? CabinetID { get; set; }

        [DefaultValue(null)]
        public string CabinetName { get; set; }

        [DefaultValue(null)]
        public string SerialNo { get; set; }

        /// <summary>
        /// The property is not nullable, so it always holds a model value. DefaultValue records
        /// Unknown (6) for serializers and tools but does not assign it.
        /// </summary>
        [DefaultValue(CabinetModelType.Unknown)]
        public CabinetModelType ModelType { get; set; }

        [DefaultValue(null)]
        public string ItemType { get; set; }

        [DefaultValue(null)]
        public uint? NoOfItems { get; set; }

        [DefaultValue(true)]
        public bool Active { get; set; }
        #endregion
    }
}
