/*
 * Defines two immutable records for version 1 of the POS bootstrap contract, and each one checks
 * its input in its constructor, so a bad value throws instead of producing an object. The scope
 * record accepts only a positive business id, a positive role version and no branch id, and stores
 * the hash string returned by PosBootstrapContractGuard.NormalizeSha256. The business snapshot
 * record checks its id, its name, its numeric ranges and the lengths of its optional strings, and
 * it requires a capabilities object. Two init-only properties on the snapshot can be set after
 * construction and are left out of JSON output while they hold their default value.
 */
using System;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles
{
    /// <summary>
    /// Typed internal boundary for POS bootstrap resource v1.
    /// A scope is tenant/role-level and deliberately cannot be constructed in a branch scope.
    /// </summary>
    public sealed record PosBootstrapScopeV1
    {
        /// <summary>
        /// Checks run in this order: business id, branch id, role version, then the hash. For
        /// example, businessId 0 together with a non-null branch fails on the business id first.
        /// </summary>
        public PosBootstrapScopeV1(
            int businessId,
            int? branchId,
            string userScopeSha256,
            int roleVersion)
        {
            if (businessId <= 0)
                throw new ArgumentOutOfRangeException(nameof(businessId),
                    "Business scope must be positive.");

            // Any non-null branch value throws, including 0 or a negative number, so only null
            // gets through and BranchId is null on every instance this constructor builds.
            if (branchId.HasValue)
                throw new ArgumentException(
                    "POS bootstrap v1 is business-level and cannot carry a branch scope.",
                    nameof(branchId));

            if (roleVersion <= 0)
                throw new ArgumentOutOfRangeException(nameof(roleVersion),
                    "Role version must be positive.");

            BusinessId = businessId;
            BranchId = branchId;
            // The value stored is whatever the guard returns, not the raw argument, and the
            // record's generated value equality compares that stored value.
            UserScopeSha256 = PosBootstrapContractGuard.NormalizeSha256(
                userScopeSha256,
                nameof(userScopeSha256));
            RoleVersion = roleVersion;
        }

        public int BusinessId { get; }
        public int? BranchId { get; }
        public string UserScopeSha256 { get; }
        public int RoleVersion { get; }
    }

    public sealed record PosBootstrapBusinessSnapshotV1
    {
        /// <summary>
        /// Caps on the character length of the name and the optional strings, passed to the guard
        /// helpers below.
        /// </summary>
        private const int MaximumBusinessNameLength = 100;
        private const int MaximumLogoUrlLength = 500;
        private const int MaximumCurrencyLength = 10;
        private const int MaximumTimeZoneLength = 100;
        private const int MaximumLocaleLength = 10;

        public PosBootstrapBusinessSnapshotV1(
            int id,
            string name,
            string? logoUrl,
            int businessType,
            bool posModuleEnabled,
            bool kitchenModuleEnabled,
            bool deliveryModuleEnabled,
            bool stockModuleEnabled,
            bool qrMenuModuleEnabled,
            bool printerModuleEnabled,
            bool getirProductMappingEnabled,
            bool allowDineIn,
            bool allowTakeaway,
            bool allowDelivery,
            bool customerManagementEnabled,
            bool stockTrackingEnabled,
            bool recipeManagementEnabled,
            int selectedProduct,
            decimal defaultTaxPercentage,
            bool taxIncludedInPrices,
            string? defaultCurrency,
            string? timeZone,
            string? locale,
            bool showProductImagesInPos,
            bool enableBarcodeScanner,
            bool allowMultiCurrency,
            bool orderSoundEnabled,
            bool productAddSoundEnabled,
            bool paymentSoundEnabled,
            bool qrMenuOrderSoundEnabled,
            PosBootstrapBusinessCapabilitiesV1 capabilities)
        {
            // All range checks run before any property is assigned.
            if (id <= 0)
                throw new ArgumentOutOfRangeException(nameof(id),
                    "Business id must be positive.");

            // Only the check is used here, and its return value is ignored; the caller's name
            // string is stored unchanged below.
            PosBootstrapContractGuard.ValidateRequiredText(
                name,
                MaximumBusinessNameLength,
                nameof(name));

            // The accepted range is 0 to 5 inclusive, so 5 passes and 6 or -1 throws.
            if (businessType is < 0 or > 5)
                throw new ArgumentOutOfRangeException(nameof(businessType),
                    "Business type is outside the v1 contract range.");

            // Unlike businessType, this range starts at 1, so 0 throws and 1 to 5 pass.
            if (selectedProduct is < 1 or > 5)
                throw new ArgumentOutOfRangeException(nameof(selectedProduct),
                    "Selected product is outside the v1 contract range.");

            // Both ends are inclusive: 0m and 100m are accepted, while 100.01m or -0.5m throws.
            if (defaultTaxPercentage is < 0m or > 100m)
                throw new ArgumentOutOfRangeException(
                    nameof(defaultTaxPercentage),
                    "Default tax percentage must be within [0, 100].");

            Id = id;
            Name = name;
            // The guard's return value is stored, so LogoUrl, DefaultCurrency, TimeZone and Locale
            // hold what ValidateOptionalText gives back, each checked against its own length cap.
            LogoUrl = PosBootstrapContractGuard.ValidateOptionalText(
                logoUrl,
                MaximumLogoUrlLength,
                nameof(logoUrl));
            BusinessType = businessType;
            PosModuleEnabled = posModuleEnabled;
            KitchenModuleEnabled = kitchenModuleEnabled;
            DeliveryModuleEnabled = deliveryModuleEnabled;
            StockModuleEnabled = stockModuleEnabled;
            QrMenuModuleEnabled = qrMenuModuleEnabled;
            PrinterModuleEnabled = printerModuleEnabled;
            GetirProductMappingEnabled = getirProductMappingEnabled;
            AllowDineIn = allowDineIn;
            AllowTakeaway = allowTakeaway;
            AllowDelivery = allowDelivery;
            CustomerManagementEnabled = customerManagementEnabled;
            StockTrackingEnabled = stockTrackingEnabled;
            RecipeManagementEnabled = recipeManagementEnabled;
            SelectedProduct = selectedProduct;
            DefaultTaxPercentage = defaultTaxPercentage;
            TaxIncludedInPrices = taxIncludedInPrices;
            DefaultCurrency = PosBootstrapContractGuard.ValidateOptionalText(
                defaultCurrency,
                MaximumCurrencyLength,
                nameof(defaultCurrency));
            TimeZone = PosBootstrapContractGuard.ValidateOptionalText(
                timeZone,
                MaximumTimeZoneLength,
                nameof(timeZone));
            Locale = PosBootstrapContractGuard.ValidateOptionalText(
                locale,
                MaximumLocaleLength,
                nameof(locale));
            ShowProductImagesInPos = showProductImagesInPos;
            EnableBarcodeScanner = enableBarcodeScanner;
            AllowMultiCurrency = allowMultiCurrency;
            OrderSoundEnabled = orderSoundEnabled;
            ProductAddSoundEnabled = productAddSoundEnabled;
            PaymentSoundEnabled = paymentSoundEnabled;
            QrMenuOrderSoundEnabled = qrMenuOrderSoundEnabled;
            // A null capabilities argument throws only after the other properties are assigned,
            // but the object is never returned to the caller, so no half-built snapshot escapes.
            Capabilities = capabilities
                ?? throw new ArgumentNullException(nameof(capabilities));
        }

        public int Id { get; }
        public string Name { get; }
        public string? LogoUrl { get; }
        public int BusinessType { get; }
        public bool PosModuleEnabled { get; }
        public bool KitchenModuleEnabled { get; }
        public bool DeliveryModuleEnabled { get; }
        public bool StockModuleEnabled { get; }
        public bool QrMenuModuleEnabled { get; }
        public bool PrinterModuleEnabled { get; }
        public bool GetirProductMappingEnabled { get; }
        public bool AllowDineIn { get; }
        public bool AllowTakeaway { get; }
        public bool AllowDelivery { get; }
        public bool CustomerManagementEnabled { get; }
        public bool StockTrackingEnabled { get; }
        public bool RecipeManagementEnabled { get; }
        public int SelectedProduct { get; }
        public decimal DefaultTaxPercentage { get; }
        public bool TaxIncludedInPrices { get; }
        public string? DefaultCurrency { get; }
        public string? TimeZone { get; }
        public string? Locale { get; }
        public bool ShowProductImagesInPos { get; }
        public bool EnableBarcodeScanner { get; }
        public bool AllowMultiCurrency { get; }
        public bool OrderSoundEnabled { get; }
        public bool ProductAddSoundEnabled { get; }
        public bool PaymentSoundEnabled { get; }
        public bool QrMenuOrderSoundEnabled { get; }

        /// <summary>
        /// Never null on a constructed snapshot, because the constructor rejects null.
        /// </summary>
        public PosBootstrapBusinessCapabilitiesV1 Capabilities { get; }

        /// <summary>
        /// Reserved optional field; omitted from serialization while false.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool ProductTaxRates { get; init; }

        /// <summary>
        /// Optional projected reference data; omitted from serialization
        /// while null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PosBootstrapBusinessListsV1? BusinessLists { get; init; }
    }
}
