namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Googlebot gibi SEO crawler'lara şu menünün tam HTML'ini servis etmek için.
/// Frontend React SPA static index.html'i gibi crawler'a "boş" görünür;
/// bu DTO prerender modunda gerçek içerik
/// döndürür. <see cref="Seo"/> tag'leri servis zamanında <c>&lt;head&gt;</c>'e
/// enjekte edilir, ki sitemap'in <c>&lt;loc&gt;</c> URL'i ile birebir uyuşsun.
/// </summary>
public record PrerenderHtmlDto
{
    /// <summary>Tam <c>&lt;!doctype html&gt;</c> + <c>&lt;head&gt;</c> + <c>&lt;body&gt;</c> HTML'i.</summary>
    public string Html { get; set; } = string.Empty;

    /// <summary>SEO etiketlerinin kaynağı — title, description, canonical, OG vs.</summary>
    public SeoMetaDto Seo { get; set; } = new();

    /// <summary>
    /// HTTP response status code (200/404). Client endpoint'i 404 döndürdüğünde
    /// Node prerender bunu NotFound olarak dönebilsin diye (soft 404 önlemi).
    /// </summary>
    public int StatusCode { get; set; } = 200;
}
