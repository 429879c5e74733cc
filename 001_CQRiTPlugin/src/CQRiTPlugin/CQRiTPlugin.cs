using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using IXLAVO.Integration.Util;
using IXLAVO.Integriti.DbObjects;
using CardTemplates;

namespace CQRiTPlugin
{

    [Serializable]
    public class CQRiTStateData
    {
        public CQRiTStateData()
        {
            LastRowVersion = 0;
        }

        public long LastRowVersion { get; set; }
    }

    [Serializable]
    public class CachedUserInfo
    {
        public CachedUserInfo()
        {
            // Starts as an empty list so entries can be added without a null check. The public
            // setter can still replace it with null.
            CardTemplateIDs = new List<long>();
        }

        public string CQRiTID { get; set; }


        public List<long> CardTemplateIDs { get; set; }
    }

    public class CQRiTGenericDeviceData : ServerConnectionDetailsBase, IDynamicPropertyVisibility
    {
        public CQRiTGenericDeviceData() : base()
        {
            // DefaultValue(5001) only marks the default and does not assign it, so the constructor
            // sets the same number. Keep the two in step.
            Port = 5001;
        }

        [Category("Connection")]
        [DefaultValue(5001)]
        [HelpText("The port to connect to. This is 5001 by default.")]
        [FieldLabel("Port")]
        [Display(GroupName = "Connection/")]
        public int Port { get; set; }


        [Category("Connection")]
        [FieldLabel("Security Token")]
        [Display(GroupName = "Connection/")]
        [HelpText("The security token used to connect to CQReXchange")]
        public string SecurityToken { get; set; }

        [Category("Connection")]
        [FieldLabel("Sync Users")]
        [Display(GroupName = "Connection/")]
        [HelpText("If set, users will be synced from Integriti to the CQRiT system")]
        public bool SyncUsers { get; set; }

        [Category("Custom Fields")]
        [FieldLabel("IsCQRiTUser Custom Field Key Name")]
        [Display(GroupName = "Custom Fields/")]
        [HelpText("The name of the custom checkbox field that determines which users to sync with the CQRiT system")]
        public string CustomFieldIsCQRiTUser { get; set; }

        [Category("Custom Fields")]
        [FieldLabel("CQRiTUserID Custom Field Key Name")]
        [Display(GroupName = "Custom Fields/")]
        [HelpText("The name of the custom integer field to set the user ID from the CQRiT system")]
        public string CustomFieldCQRiTUserID { get; set; }

        [Category("Custom Fields")]
        [FieldLabel("CQRiTUserGroup Custom Field Key Name")]
        [Display(GroupName = "Custom Fields/")]
        [HelpText("The name of the custom field to set the user's group in the CQRiT system")]
        public string CustomFieldCQRiTUserGroup { get; set; }

        /// <summary>
        /// Only the three custom field keys depend on SyncUsers. Any other name, including one that
        /// matches no property, is reported visible.
        /// </summary>
        public bool IsPropertyVisible(string propertyName)
        {
            switch (propertyName)
            {
                // These strings must match the property names exactly. A renamed property left out
                // of this list would always show.
                case "CustomFieldIsCQRiTUser":
                case "CustomFieldCQRiTUserID":
                case "CustomFieldCQRiTUserGroup":
                    if (this.SyncUsers == false)
                    {
                        return false;
                    }
                    break;
            }

            return true;
        }

    }
}
