// Stand-in for the host: the SDK's plug-in interfaces, with the members the host calls.
using System;
using System.Collections.Generic;
using IR.Integration.Util;
using IR.Integriti.Common;
using IR.Integriti.Integration.Interface.InterfaceTypes;

namespace IR.Integriti.Integration.Interface
{
    public interface IPluginHost
    {
        List<IPluginDescription> GetPluginDescriptors();
    }

    public interface IPluginDescription
    {
        Guid PluginId { get; }
        string PluginName { get; }
        void Initialize(IHostInterface hostInterface);
        DeviceType RetrieveNewDeviceType();
    }

    public interface IIntegritiPluginDescription
    {
        string RetrieveIntegrationKey();
        void AssignDeviceIntegritiAPI(DeviceInfo device, IApi integritiAPI);
    }

    public interface IPersistedConnection
    {
        void BeginPersistedConnection(DeviceInfo device);
        void StopPersistedConnection(Guid deviceId);
    }

    public interface IUseDefaultConfigurationEditor
    {
        object RetrieveAttributesForDefaultEditor(DeviceInfo context);
        string SerializeDeviceAttributes(DeviceInfo context, object attributes);
    }

    public interface ISpecifyLicenseRequirements
    {
        int RequiredVersionLicense { get; }
        List<int> RequiredFeatureLicenses { get; }
    }

    public interface ISpecifySupportedTransitions
    {
        List<Transitions> GetSupportedTransitions();
    }

    public interface ISpecifyTargetProcessorType
    {
        ProcessorType GetTargetProcessorType();
    }

    public interface IDeviceConnection
    {
    }

    public interface IHostInterface
    {
        void CheckVersionLicense(int version, bool allowTrial);
        void CheckFeatureLicense(DeviceInfo device, int feature, string featureName);
        void UpdateDeviceState(Guid deviceId, DeviceState state, string message);
        string GetDeviceCustomValue(Guid deviceId);
        void SetDeviceCustomValue(Guid deviceId, string value);
        void UploadDeviceEvents(string text, List<DeviceInfo> devices, EventCategory category);
        void LogMessage(LogSeverity severity, string message);
    }
}
