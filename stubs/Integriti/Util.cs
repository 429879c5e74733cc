// Stand-in for the host: the SDK's integration helpers (logging, settings serialization, ranked custom fields).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IR.Integriti.Common;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Newtonsoft.Json;

namespace IR.Integration.Util
{
    public enum LogSeverity { Trace, Info, Warning, Error }

    public class ServerConnectionDetailsBase
    {
        public string LoggingLevelString { get; set; }
    }

    public static class IntegrationSerializeHelper
    {
        public static T DeserializeItem<T>(string text)
        {
            return string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
        }

        public static string SerializeItem<T>(T item)
        {
            return JsonConvert.SerializeObject(item);
        }
    }

    public class LoggingOracle
    {
        private readonly string _name;
        private readonly IHostInterface _host;
        private readonly LogSeverity _level;

        // Messages below the logging level (a LogSeverity name) are dropped; none is given: all are kept.
        public LoggingOracle(string name, IHostInterface host, string loggingLevel)
        {
            _name = name;
            _host = host;
            Enum.TryParse(loggingLevel, true, out _level);
        }

        public void LogTrace(string message) => LogMessage(LogSeverity.Trace, message);

        public void LogError(string message) => LogMessage(LogSeverity.Error, message);

        public void LogMessage(LogSeverity severity, string message, Exception exception = null)
        {
            if (severity >= _level)
                _host.LogMessage(severity, _name + ": " + message + (exception == null ? "" : " " + exception.Message));
        }

        public void LogVisibleMessage(DeviceInfo source, DeviceInfo target, string category, string text, Transitions transition, DateTimeOffset time)
        {
            _host.UploadDeviceEvents(text, new List<DeviceInfo> { source, target }, EventCategory.Alarm);
        }

        public void LogDevEvent(DeviceInfo source, DeviceInfo target, string category, string text, Transitions transition, DateTimeOffset time)
        {
            _host.UploadDeviceEvents(text, new List<DeviceInfo> { source, target }, EventCategory.Normal);
        }
    }

    public class PrioritisedItem
    {
        public long Item { get; set; }
    }

    /// <summary>
    /// Objects of type T ranked by the number in their custom field, lowest first; objects without one are left out.
    /// </summary>
    public abstract class PrioritisedCustomFieldCache
    {
        internal readonly List<CustomFieldData> Fields = new List<CustomFieldData>();
    }

    public abstract class PrioritisedCustomFieldCache<T> : PrioritisedCustomFieldCache where T : Entity
    {
        private readonly IApi _api;
        private readonly DeviceInfo _hostDevice;
        private readonly LoggingOracle _logger;
        private readonly string _debugLogName;
        private List<PrioritisedItem> _items;

        protected PrioritisedCustomFieldCache(IApi api, DeviceInfo hostDevice, LoggingOracle logger, string debugLogName, string description)
        {
            _api = api;
            _hostDevice = hostDevice;
            _logger = logger;
            _debugLogName = debugLogName;
        }

        protected abstract void DefineRequiredCustomFields();

        public void Refresh()
        {
            if (Fields.Count == 0)
                DefineRequiredCustomFields();
            foreach (var field in Fields)
                _api.DefineCustomFieldDescriptor(_hostDevice, field.Name, field.Type, field.FieldType, field.Name, field.Description);

            var session = _api.GetSession();
            try
            {
                _items = _api.Query<T>(session)
                    .SelectMany(o => Fields.Select(f => new { o.ID, Value = o.CustomFields.GetFieldValue(CustomFieldDescriptors.GetFieldKey(f.Name)) }))
                    .Select(x => new { x.ID, Rank = double.TryParse(Convert.ToString(x.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var rank) ? rank : (double?)null })
                    .Where(x => x.Rank.HasValue)
                    .OrderBy(x => x.Rank)
                    .Select(x => new PrioritisedItem { Item = x.ID })
                    .ToList();
            }
            finally
            {
                _api.EndSession(session);
            }
            _logger.LogTrace(_debugLogName + ": " + _items.Count + " ranked");
        }

        public void Clear()
        {
            _items = null;
        }

        public List<PrioritisedItem> GetPrioritisedCardTemplates()
        {
            if (_items == null)
                Refresh();
            return _items;
        }
    }

    public class CustomFieldData
    {
        public CustomFieldData(PrioritisedCustomFieldCache parentObjectDataCache, Type type, string name, string description,
            CustomFieldDescriptors.FieldRole fieldRole, CustomFieldDescriptors.CustomFieldEditorType fieldType, bool canBeEmpty)
        {
            Type = type;
            Name = name;
            Description = description;
            FieldType = fieldType;
            parentObjectDataCache.Fields.Add(this);
        }

        public Type Type { get; }
        public string Name { get; }
        public string Description { get; }
        public CustomFieldDescriptors.CustomFieldEditorType FieldType { get; }
    }
}
