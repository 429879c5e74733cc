using System.Collections.Generic;
using IR.Integriti.Integration.Interface.InterfaceTypes;

namespace CQRiTPlugin
{
    /// <summary>
    /// The transitions the event-log monitor raises, one per place that raises it.
    /// </summary>
    public static class CQRiTTransitionsEnumeration
    {
        public static readonly List<Transitions> AllTransitions = new List<Transitions>
        {
            Transitions.DeviceExternalInput_CoincidencyHappened, // a CQRiT alarm
            Transitions.DeviceExternalInput_AlarmNormalised,     // another CQRiT event
            Transitions.DeviceExternalInput_AlarmNormalised,     // the monitor failed
        };
    }
}
