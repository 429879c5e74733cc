/*
 * Provides the fixed display name used for this integration.
 */
namespace CQRiT.CQRiT.CQRiTIntegrationLang
{
    public static class CQRiTIntegrationLang
    {
        public static string CQRiT_Integration_Name => "CQRiT";
    }
}
