// Stand-in for the host: the SDK's interface types that the plug-in calls.
using System;

namespace IR.Integriti.Integration.Interface.InterfaceTypes
{
    public class DeviceInfo
    {
        public Guid Id { get; set; }
        public string Attributes { get; set; }
    }

    public enum DeviceType { Server }

    public enum DeviceState { Online, Offline, OfflineBadAddress }

    public enum Transitions { DeviceExternalInput_CoincidencyHappened, DeviceExternalInput_AlarmNormalised }

    public enum ProcessorType { X86 }

    public enum EventCategory { Normal, Alarm, DedicatedDevice }
}
