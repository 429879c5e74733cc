/*
 * Describes one user group as settable properties: a nullable ID, name and description, an
 * instance ID string, an active flag, a third-party flag and an error text. Nothing here validates
 * these values.
 */
using System.ComponentModel;


namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class Group
    {
        #region Public Properties

        [DefaultValue(null)]
        public ulong? ThirdPartyGroupID { get; set; }

        [DefaultValue(null)]
        public string GroupName { get; set; }

        [DefaultValue(null)]
        public string Description { get; set; }

        [DefaultValue(true)]
        public bool Active { get; set; }

        [DefaultValue(null)]
        public string CQReXchangeInstanceID { get; set; }

        [DefaultValue(false)]
        public bool IsThirdPartyGroup { get; set; }

        [DefaultValue(null)]
        public string Error { get; set; }
        #endregion
    }
}
