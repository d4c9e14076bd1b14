/*
 * Classifies request paths by their leading segments into app routes, QR routes, hosted-shell
 * routes and legacy QR slug paths. Every check first calls Normalize, which trims whitespace and
 * outer slashes and lowercases. It then calls MatchesAny, which accepts a path equal to a prefix
 * or starting with that prefix plus a slash. IsAppPath rejects the non-app prefixes before
 * consulting AppPrefixes. IsClientAppPath adds the legacy slug case, which applies only when the
 * caller passes the token flag and the single-segment path is in no list and has no listed asset
 * extension.
 */
namespace DraviLin.Shared.Routing;

/// <summary>
/// Canonical list of URL prefixes owned by each hosted frontend shell.
/// </summary>
public static class HostedRouteCatalog
{
    /// <summary>
    /// Entries keep their leading dot because lookups use the substring from the last dot onward,
    /// so "app.js" yields ".js"; the comparer makes ".PNG" match too.
    /// </summary>
    private static readonly HashSet<string> StaticAssetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".blat",
        ".br",
        ".css",
        ".dat",
        ".dll",
        ".eot",
        ".gif",
        ".gz",
        ".ico",
        ".jpeg",
        ".jpg",
        ".js",
        ".json",
        ".map",
        ".mjs",
        ".pdf",
        ".pdb",
        ".png",
        ".svg",
        ".txt",
        ".wasm",
        ".webmanifest",
        ".webp",
        ".woff",
        ".woff2",
        ".xml",
        ".zip",
    };

    /// <summary>
    /// Matching is whole-segment, so "orders" matches "orders" and "orders/5" but not
    /// "orders-archive"; that is why "order" and "orders" are listed separately.
    /// </summary>
    public static readonly string[] AppPrefixes =
    [
        "accounts",
        "admin",
        "appalert-showcase",
        "appbadge-showcase",
        "appbutton-showcase",
        "appcard-showcase",
        "appcheckbox-showcase",
        "appcontainer-showcase",
        "appdatagrid-showcase",
        "appdateinput-showcase",
        "appdialog-showcase",
        "appdivider-showcase",
        "appemptystate-showcase",
        "appgrid-showcase",
        "apploader-showcase",
        "appnumericfield-showcase",
        "apppagination-showcase",
        "appselect-showcase",
        "appskeleton-showcase",
        "appstack-showcase",
        "appswitch-showcase",
        "apptable-showcase",
        "apptextarea-showcase",
        "apptextfield-showcase",
        "apptoast-showcase",
        "appointments",
        "audit-logs",
        "auth",
        "billing",
        "business",
        "business-settings",
        "campaigns",
        "categories",
        "cash-shift",
        "components",
        "courier",
        "couriers",
        "currency-management",
        "customers",
        "giris",
        "dashboard",
        "register",
        "register-complete",
        "forgot-password",
        "reset-password",
        "sifre",
        "sifre-sifirla",
        "sifre-sifirla-onay",
        "delivery",
        "finance",
        "gift-cards",
        "hazirlanacaklar",
        "import",
        "installments",
        "inventory",
        "kasa",
        "kitchen",
        "logs",
        "low-stock",
        "menus",
        "notifications",
        "online-rehber",
        "order",
        "orders",
        "payment-type-management",
        "payments",
        "pet-records",
        "petshop",
        "print",
        "profile",
        "products",
        "profil",
        "public",
        "purchase-orders",
        "reports",
        "reservations",
        "revenue-center-management",
        "siparis",
        "tables",
        "settings",
        "superadmin",
        "suppliers",
        "sync-manager",
        "tailwind-showcase",
        "teslimat",
        "teslim-edilecekler",
        "user-list",
        "users",
        "veterinary",
        "waste",
        "yeni-siparis",
    ];

    /// <summary>
    /// Checked before AppPrefixes in IsAppPath, so these always win, and they also exclude a path
    /// from being treated as a legacy slug.
    /// </summary>
    private static readonly string[] NonAppPrefixes =
    [
        "api",
        "swagger",
        "health",
    ];

    public static readonly string[] QrPrefixes =
    [
        "qr",
        "menu",
        "m",
    ];

    /// <summary>
    /// The spread includes every QR prefix, so any path passing IsQrPath also passes
    /// IsHostedShellPath.
    /// </summary>
    public static readonly string[] HostedShellPrefixes =
    [
        .. QrPrefixes,
        "fiyatlandirma",
        "hakkimizda",
        "iletisim",
        "ozellikler",
        "restoran-pos",
        "perakende-pos",
        "veteriner-yazilimi",
        "pet-shop-pos",
        "guzellik-salonu-yazilimi",
        "isletme-yonetim-sistemi",
        "kvkk-aydinlatma-metni",
        "kullanim-kosullari",
        "gizlilik-politikasi",
        "cerez-politikasi",
        "not-found",
    ];

    public static bool IsAppPath(string path)
    {
        var normalized = Normalize(path);
        // The root path "/" or a blank string normalizes to empty and is never an app path.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (MatchesAny(normalized, NonAppPrefixes))
        {
            return false;
        }

        if (MatchesAny(normalized, AppPrefixes))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// With the flag left at false, the slug check returns false, so the result equals IsAppPath.
    /// </summary>
    public static bool IsClientAppPath(string path, bool hasLegacyQrToken = false) =>
        IsAppPath(path) || IsLegacyQrSlugPath(path, hasLegacyQrToken);

    public static bool IsQrPath(string path) =>
        MatchesAny(Normalize(path), QrPrefixes);

    public static bool IsHostedShellPath(string path)
    {
        var normalized = Normalize(path);
        // Unlike IsAppPath, an empty normalized path (the site root) counts as a hosted shell
        // path.
        return string.IsNullOrEmpty(normalized) || MatchesAny(normalized, HostedShellPrefixes);
    }

    /// <summary>
    /// Example: "  /Orders/12/ " becomes "orders/12"; null becomes empty, and only leading and
    /// trailing slashes are removed.
    /// </summary>
    public static string Normalize(string? path) =>
        (path ?? string.Empty).Trim().Trim('/').ToLowerInvariant();

    public static bool IsLegacyQrSlugPath(string path, bool hasLegacyQrToken)
    {
        var normalized = Normalize(path);
        if (!hasLegacyQrToken || string.IsNullOrWhiteSpace(normalized) || LooksLikeFileRequest(normalized))
        {
            return false;
        }

        // A legacy slug must be a single segment, so "abc/def" is rejected even when it matches no
        // list.
        if (normalized.Contains('/', StringComparison.Ordinal))
        {
            return false;
        }

        // With the token flag set, "abc123" returns true, while "menu" or "api" returns false
        // because they fall under a known list.
        return !MatchesAny(normalized, AppPrefixes)
            && !MatchesAny(normalized, QrPrefixes)
            && !MatchesAny(normalized, HostedShellPrefixes)
            && !MatchesAny(normalized, NonAppPrefixes);
    }

    private static bool MatchesAny(string normalizedPath, IEnumerable<string> prefixes)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return false;
        }

        foreach (var prefix in prefixes)
        {
            if (normalizedPath.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool LooksLikeFileRequest(string normalizedPath)
    {
        var lastSlash = normalizedPath.LastIndexOf('/');
        // Only the final segment is inspected, so a dot in an earlier segment, as in "v1.2/page",
        // does not count as an extension.
        var finalSegment = lastSlash < 0 ? normalizedPath : normalizedPath[(lastSlash + 1)..];
        var extensionIndex = finalSegment.LastIndexOf('.');
        if (extensionIndex < 0)
        {
            return false;
        }

        // The text from the last dot is used, so "data.tar.gz" yields ".gz"; a trailing dot yields
        // "." and is not in the set.
        var extension = finalSegment[extensionIndex..];
        return StaticAssetExtensions.Contains(extension);
    }
}
