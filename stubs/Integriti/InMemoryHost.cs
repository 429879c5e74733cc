// Stand-in for the host: an in-memory host program that loads the plug-in, holds its data and prints what it is told.
using System;
using System.Collections.Generic;
using System.Linq;
using IR.Integration.Util;
using IR.Integriti.Common;
using IR.Integriti.DbObjects;
using IR.Integriti.DbObjects.Messages;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using IR.Integriti.Integration.IntegritiInterface;
using IR.ORM;

namespace IR.Integriti
{
    public class InMemoryHost : IHostInterface, IApi
    {
        private readonly object _lock = new object();
        private readonly List<Entity> _entities = new List<Entity>();
        private long _lastRowVersion;
        private long _lastId;

        public List<(Guid Device, DeviceState State, string Message)> DeviceStates { get; } = new List<(Guid, DeviceState, string)>();
        public Dictionary<Guid, string> CustomValues { get; } = new Dictionary<Guid, string>();
        public List<string> Review { get; } = new List<string>();
        public List<string> Log { get; } = new List<string>();
        public List<string> CustomFieldDefinitions { get; } = new List<string>();
        public List<Guid> RegisteredDevices { get; } = new List<Guid>();

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Every version check here, and every feature check below, throws
        /// UnauthorizedAccessException whatever is asked, while the real host throws only when the
        /// licence is missing.
        /// </summary>
        public void CheckVersionLicense(int version, bool allowTrial)
        {
            throw new UnauthorizedAccessException("No licence for version " + version);
        }

        public void CheckFeatureLicense(DeviceInfo device, int feature, string featureName)
        {
            throw new UnauthorizedAccessException("No licence for feature " + feature + " (" + featureName + ")");
        }

        public void UpdateDeviceState(Guid deviceId, DeviceState state, string message)
        {
            Keep(DeviceStates, (deviceId, state, message), "[state] ");
        }

        public string GetDeviceCustomValue(Guid deviceId)
        {
            lock (_lock)
                return CustomValues.TryGetValue(deviceId, out var value) ? value : null;
        }

        public void SetDeviceCustomValue(Guid deviceId, string value)
        {
            lock (_lock)
                CustomValues[deviceId] = value;
            Console.WriteLine($"[custom value] {deviceId}: {value}");
        }

        public void UploadDeviceEvents(string text, List<DeviceInfo> devices, EventCategory category)
        {
            Keep(Review, $"{category}: {text}", "[review] ");
        }

        public void LogMessage(LogSeverity severity, string message)
        {
            Keep(Log, $"{severity}: {message}", "[log] ");
        }

        public void WriteReview(string text, ReviewBase.Levels level)
        {
            Keep(Review, $"{level}: {text}", "[review] ");
        }

        public void DefineCustomFieldDescriptor(DeviceInfo device, string keyName, Type type,
            CustomFieldDescriptors.CustomFieldEditorType editorType, string name, string description)
        {
            Keep(CustomFieldDefinitions, $"{type.Name}.{keyName} ({editorType}, {name})", "[custom field] ");
        }

        public void RegisterDevice(DeviceInfo device)
        {
            Keep(RegisteredDevices, device.Id, "[registered] ");
        }

        public void UnregisterDevice(DeviceInfo device)
        {
            lock (RegisteredDevices)
                RegisteredDevices.Remove(device.Id);
            Console.WriteLine($"[unregistered] {device.Id}");
        }

        public object GetSession()
        {
            return new object();
        }

        public void EndSession(object session)
        {
        }

        public IEnumerable<T> Query<T>(object session) where T : Entity
        {
            lock (_lock)
                return _entities.OfType<T>().ToList();
        }

        // A new entity gets an id (its type in the high 32 bits); each save gets a new row version.
        public void Save(Entity entity, object session)
        {
            lock (_lock)
            {
                if (entity.ID == 0)
                    entity.ID = ((long)(EntityType)Enum.Parse(typeof(EntityType), entity.GetType().Name) << 32) | ++_lastId;
                if (!_entities.Contains(entity))
                    _entities.Add(entity);
                entity.RowVersion = ++_lastRowVersion;
            }
            Console.WriteLine($"[saved] {entity.GetType().Name} {entity.ID} (row version {entity.RowVersion})");
            Send(ChangeType.Update, entity.ID, entity.GetType());
        }

        // The host's own delete of a user: it is recorded as a deleted entity.
        public void Delete(long id)
        {
            var user = Query<User>(null).Single(u => u.ID == id);
            lock (_lock)
            {
                _entities.Remove(user);
                _entities.Add(new DeletedEntity { ID = id, RowVersion = ++_lastRowVersion });
            }
            Console.WriteLine($"[deleted] User {id}");
            Send(ChangeType.Delete, id, typeof(User));
        }

        private void Send(ChangeType changeType, long id, Type type)
        {
            MessageReceived?.Invoke(this, new MessageReceivedEventArgs
            {
                Message = new DataChangedMessage { ChangeType = changeType, ChangedObjects = new List<long> { id }, Type = type }
            });
        }

        // Each list is locked on itself, so a reader can take a copy under the same lock.
        private void Keep<T>(List<T> list, T item, string label)
        {
            lock (list)
                list.Add(item);
            Console.WriteLine(label + item);
        }
    }
}
