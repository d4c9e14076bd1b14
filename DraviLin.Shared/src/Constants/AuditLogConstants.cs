using System;
using System.Collections.Generic;

namespace DraviLin.Shared.Constants
{
    /// <summary>
    /// AuditLog özellikleri için sabitler
    /// </summary>
    public static class AuditLogConstants
    {
        /// <summary>
        /// Finansal entity'ler için audit log kaydı tutulacağı entity isimleri
        /// </summary>
        public static readonly HashSet<string> FinancialEntityNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Payment",
            "PaymentReversal",
            "Refund",
            "CashShift",
            "CashMovement",
            "GiftCard",
            "GiftCardTransaction",
            "StoreCreditTransaction",
            "CustomerTransaction",
            "Transaction",
            "Expense",
            "InstallmentPlan",    // Taksit planı (vade)
            "InstallmentItem",     // Taksit satırı
            "LoyaltyTransaction",  // Sadakat işlemleri
            "LoyaltyProgram"      // Sadakat program değişiklikleri
        };
        
        /// <summary>
        /// Auth/Admin endpoint'leri için audit log kaydı tutulacağı entity isimleri
        /// GDPR uyumluluğu için authentication ve authorization değişiklikleri tüm modüllerden izlenmelidir.
        /// </summary>
        public static readonly HashSet<string> AuthAuditEntityNames = new(StringComparer.OrdinalIgnoreCase)
        {
            // Kimlik doğrulama
            "Authentication",
            "RefreshTokenSession",
            "RefreshToken",
            "User",
            
            // Yetkilendirme
            "Authorization",
            "Security",
            "Security_Authentication"
        };

        /// <summary>
        /// Admin endpoint'leri için audit log kaydı tutulacağı entity isimleri
        /// </summary>
        public static readonly HashSet<string> AdminAuditEntityNames = new(StringComparer.OrdinalIgnoreCase)
        {
            // Sistem ayarları
            "BusinessSettings",
            "FeatureFlag",
            "IntegrationKey",
            
            // Roller ve yetkiler
            "RoleAssignment",
            "Permission",
            "Role",
            "SuperAdmin",
            
            // Audit logların kendisi
            "AuditLog",
            "AuditLogs"
        };
    }
}
