/*
 * Declares the CQRiT device's connection and custom-field settings as attributed properties,
 * grouped into Connection and Custom Fields sections for a property editor. Category, DisplayName,
 * Description and Display(GroupName) supply the labels and grouping. DefaultValue only marks which
 * value counts as the default, so the constructor assigns the address and port itself. Properties
 * without an assigned default stay null or false until set.
 */
using CQRiTPlugin;
using System.Linq;
using System.ComponentModel;

namespace CQRiTPlugin
{
    public partial class CQRiTGenericDeviceData
    {
        /// <summary>
        /// The address is kept as a plain string; nothing here checks that it is a valid host name
        /// or IP.
        /// </summary>
        [DisplayName("Address"), Category("Connection"), DefaultValue("127.0.0.1")]
        [System.ComponentModel.Description("The address to connect to")]
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Connection/")]
        public string Address { get; set; }
        
        /// <summary>
        /// Any int is stored as given, including zero or negative values, since no range check is
        /// applied.
        /// </summary>
        [Category("Connection"), DefaultValue(5001), DisplayName("Port")]
        [System.ComponentModel.Description("The port to connect to. This is 5001 by default.")]
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Connection/")]
        public int Port { get; set; }
        
        /// <summary>
        /// No default is declared or assigned, so the token is null until configured.
        /// </summary>
        [Category("Connection")]
        [System.ComponentModel.Description("The security token used to connect to CQReXchange")]
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Connection/")]
        [DisplayName("Security Token")]
        public string SecurityToken { get; set; }
        
        /// <summary>
        /// This flag and the two below default to false, leaving monitoring and user sync off until
        /// enabled.
        /// </summary>
        [Category("Connection")]
        [System.ComponentModel.Description("If set, alarms from the CQRiT system will appear in Integriti Review")]
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Connection/")]
        [DisplayName("Monitor Alarms")]
        public bool MonitorAlarms { get; set; }
        
        [Category("Connection")]
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Connection/")]
        [System.ComponentModel.Description("If set, events (other than alarms) from the CQRiT system will appear in Integriti Review")]
        [DisplayName("Monitor Event Log")]
        public bool MonitorEventLog { get; set; }
        
        [Category("Connection")]
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Connection/")]
        [System.ComponentModel.Description("If set, users will be synced from Integriti to the CQRiT system")]
        [DisplayName("Sync Users")]
        public bool SyncUsers { get; set; }
        
        /// <summary>
        /// These properties hold custom field key names rather than field values, and stay null
        /// unless configured.
        /// </summary>
        [Category("Custom Fields")]
        [System.ComponentModel.DataAnnotations.Display(GroupName = "Custom Fields/")]
        [System.ComponentModel.Description("The name of the custom checkbox field that determines which users to sync with the CQRiT system")]
        [DisplayName("IsCQRiTUser Custom Field Key Name")]
        public string CustomFieldIsCQRiTUser { get; set; }
        
        [Category("Custom Fields"), DisplayName("CQRiTUserID Custom Field Key Name"), System.ComponentModel.DataAnnotations.Display(GroupName = "Custom Fields/")]
        [System.ComponentModel.Description("The name of the custom integer field to set the user ID from the CQRiT system")]
        public string CustomFieldCQRiTUserID { get; set; }
        
        [Category("Custom Fields"), System.ComponentModel.DataAnnotations.Display(GroupName = "Custom Fields/"), DisplayName("CQRiTUserPIN Custom Field Key Name")]
        [System.ComponentModel.Description("The name of the custom integer field to set the user PIN in the CQRiT system")]
        public string CustomFieldCQRiTUserPIN { get; set; }

        [Category("Custom Fields"), DisplayName("CQRiTUserGroup Custom Field Key Name"), System.ComponentModel.DataAnnotations.Display(GroupName = "Custom Fields/")]
        [System.ComponentModel.Description("The name of the custom field to set the user's group in the CQRiT system")]
        public string CustomFieldCQRiTUserGroup { get; set; }
        
        public CQRiTGenericDeviceData()
        {
            this.Address = "127.0.0.1";
            this.Port = 5001;
        }
    }
}
