/*
 * Turns a gateway decision's State into Turkish status text for display, with one sentence per
 * known state.
 */
using DraviLin.Bridge.Services;

namespace DraviLin.Bridge.Views
{
    internal static class HybridEdgeManagedLanGatewayStatusText
    {
        /// <summary>
        /// Matching is exact and case-sensitive. Any unlisted or null State falls to the last text,
        /// which reports that the business network is unavailable and that the cloud connection is
        /// used.
        /// </summary>
        internal static string Resolve(HybridEdgeManagedLanGatewayDecision decision)
        {
            return decision.State switch
            {
                "Operational" => "Güvenli işletme ağı hazır",
                "WaitingForPairing" => "Bridge eşleştirmesi bekleniyor",
                "WaitingForLeaderLease" => "İşletme ağı hazırlanıyor",
                "DisabledByServer" => "İşletme ağı sunucu tarafından kapatıldı",
                "WaitingForPrivateNetwork" => "İşletme ağı adresi bulunamadı",
                "WaitingForCertificate" => "Güvenli bağlantı sertifikası bekleniyor",
                "WaitingForDeviceBoundSession" => "Cihaz oturumu hazırlanamadı",
                "WaitingForFirewall" => "Windows güvenlik izni bekleniyor",
                "WaitingForRuntimeIntegrity" => "Bridge onarımı veya eşitleme gerekiyor",
                _ => "İşletme ağı kullanılamıyor; bulut bağlantısı kullanılıyor"
            };
        }
    }
}
