/*
 * Holds the fixed text used by the card-template code: a debug log name, the ranking custom
 * field's name (taken from a constant on the plug-in description) and its description, and two
 * event-log monitor error messages.
 */
namespace CardTemplates
{
	internal static class Resources
	{
		internal static string DESC_DebugLogName_CardTemplateCustomFieldCache => "Card Template Custom Field Cache";
		internal static string STR_Cardtemplate_Field_Name => CQRiTPlugin.CQRiTPluginDescription.CQRIT_CARD_TEMPLATE_RANKING;
		internal static string STR_Cardtemplate_Field_Description => "Rank of this card template for CQRiT: the card on the lowest ranked template is sent";
		internal static string ERROR_Failed_to_start => "Failed to start the CQRiT event log monitor";
		internal static string INFO_ServiceWorkerFailed => "CQRiT event log monitor failed: ";
	}
}
