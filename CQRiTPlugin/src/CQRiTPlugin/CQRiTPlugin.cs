/*
 * Defines a serializable cache record pairing a CQRiTID with card template IDs, and hides three
 * user custom-field properties of the device settings while SyncUsers is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using IR.Integration.Util;
using IR.Integriti.DbObjects;
using CardTemplates;

namespace CQRiTPlugin
{

    [Serializable]
    public class CachedUserInfo
    {
        public CachedUserInfo()
        {
            // Starts the list empty so a newly built record never holds a null list.
            CardTemplateIDs = new List<long>();
        }

        public string CQRiTID { get; set; }


        public List<long> CardTemplateIDs { get; set; }
    }

    public partial class CQRiTGenericDeviceData : ServerConnectionDetailsBase, IDynamicPropertyVisibility
    {
        public bool IsPropertyVisible(string propertyName)
        {
            switch (propertyName)
            {
                // These three show only while SyncUsers is true; any other name, null included,
                // falls through and stays visible.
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
