// Stand-in for the host: the SDK's database objects that the plug-in reads and writes.
using System;
using System.Collections.Generic;

namespace IR.Integriti.DbObjects
{
    public enum EntityType { User = 1, CardTemplate }

    public abstract class Entity
    {
        public long ID { get; set; }
        public long RowVersion { get; set; }
        public CustomFieldValues CustomFields { get; set; } = new CustomFieldValues();

        // The host keeps the entity type in the id's high 32 bits.
        public static EntityType GetEntityType(long id)
        {
            return (EntityType)(id >> 32);
        }
    }

    public class User : Entity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Description { get; set; }
        public string PIN { get; set; }
        public List<Card> Cards { get; set; } = new List<Card>();
    }

    public enum CredentialState { Active, Inactive }

    public abstract class CredentialBase
    {
        public static readonly HashSet<CredentialState> ActiveCredentialStates = new HashSet<CredentialState> { CredentialState.Active };
        public CredentialState EntityState { get; set; }
    }

    public class Card : CredentialBase
    {
        public string CardNo { get; set; }
        public CardTemplate CardTemplate { get; set; }
    }

    public class CardTemplate : Entity
    {
        public long FacilityCode { get; set; }
    }

    public class DeletedEntity : Entity
    {
    }

    public abstract class ReviewBase
    {
        public enum Levels { High }
    }

    public class CustomFieldValues : Dictionary<string, object>
    {
        public CustomFieldValues() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public object GetFieldValue(string key)
        {
            return TryGetValue(key, out var value) ? value : null;
        }

        public void SetFieldValue(string key, object value, CustomFieldDescriptors.FieldType fieldType)
        {
            this[key] = value;
        }
    }

    public static class CustomFieldDescriptors
    {
        public enum CustomFieldEditorType { Undefined, Text, Number, CheckBox }
        public enum FieldType { Generic }
        public enum FieldRole { None }

        // Values are kept under the trimmed key name, compared without case.
        public static string GetFieldKey(string name)
        {
            return name?.Trim();
        }
    }

    public interface IDynamicPropertyVisibility
    {
        bool IsPropertyVisible(string propertyName);
    }
}
