/*
 * Custom field cache over card templates that keeps them in priority order; the user monitor walks
 * that order to choose which card to send and clears the cache after each batch. It defines one
 * required text field on CardTemplate, with name and description taken from resources.
 */
using IR.Integration.Util;
using IR.Integriti.Common;
using IR.Integriti.DbObjects;
using static IR.Integriti.DbObjects.CustomFieldDescriptors;
using IR.Integriti.Integration.Interface.InterfaceTypes;


namespace CardTemplates
{
	internal class CardTemplateFieldCache : IR.Integration.Util.PrioritisedCustomFieldCache<IR.Integriti.DbObjects.CardTemplate>
	{
		//------------------------------------------------------------------------------
		//
		public CardTemplateFieldCache(
			IApi api, 
			DeviceInfo hostDevice,
			LoggingOracle logger)
			: base(api, hostDevice, logger, Resources.DESC_DebugLogName_CardTemplateCustomFieldCache, Resources.STR_Cardtemplate_Field_Description)
		{
		}

		//------------------------------------------------------------------------------
		//
		protected override void DefineRequiredCustomFields()
		{
			// The new field object is not kept; passing this cache as parentObjectDataCache is
			// what links it here, and canBeEmpty is false.
			new IR.Integration.Util.CustomFieldData(
				parentObjectDataCache: this,
				type: typeof(IR.Integriti.DbObjects.CardTemplate),
				name: Resources.STR_Cardtemplate_Field_Name,
				description: Resources.STR_Cardtemplate_Field_Description,
				fieldRole: FieldRole.None,
				fieldType: CustomFieldEditorType.Text,
				canBeEmpty: false);
		}
	}
}
