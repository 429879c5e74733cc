// Stand-in for the host: the SDK's data API, its messages and change types.
using System;
using System.Collections.Generic;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using IR.Integriti.Integration.IntegritiInterface;

namespace IR.Integriti.Common
{
    public interface IApi
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
        object GetSession();
        void EndSession(object session);
        IEnumerable<T> Query<T>(object session) where T : Entity;
        void Save(Entity entity, object session);
        void WriteReview(string text, ReviewBase.Levels level);
        void DefineCustomFieldDescriptor(DeviceInfo device, string keyName, Type type,
            CustomFieldDescriptors.CustomFieldEditorType editorType, string name, string description);
        void RegisterDevice(DeviceInfo device);
        void UnregisterDevice(DeviceInfo device);
    }
}

namespace IR.Integriti.Integration.IntegritiInterface
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public object Message { get; set; }
    }
}

namespace IR.Integriti.DbObjects.Messages
{
    public class DataChangedMessage
    {
        public IR.ORM.ChangeType ChangeType { get; set; }
        public List<long> ChangedObjects { get; set; }
        public Type Type { get; set; }
    }
}

namespace IR.ORM
{
    public enum ChangeType { Update, Delete }
}
