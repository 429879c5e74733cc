/*
 * Serializable holder for a row-version counter that starts at zero.
 */
using System;

namespace CQRiTPlugin
{
    [System.Serializable()]
    public class CQRiTStateData
    {
        public CQRiTStateData()
        {
            this.LastRowVersion = 0;
        }

        public long LastRowVersion { get; set; }
    }
}
