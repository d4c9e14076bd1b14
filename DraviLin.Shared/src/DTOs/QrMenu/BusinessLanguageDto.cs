using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.QrMenu;

public class AiTranslationRequest
{
    /// <summary>
    /// Defaults apply when the caller omits the language; both are plain codes passed through
    /// unchecked.
    /// </summary>
    public string SourceLanguage { get; set; } = "tr";
    public string TargetLanguage { get; set; } = "en";
    /// <summary>
    /// An empty list is allowed by the type and simply yields no translations.
    /// </summary>
    public List<TranslationItem> Items { get; set; } = new();
}

public class TranslationItem
{
    /// <summary>
    /// Id ties each TranslatedItem back to the TranslationItem it came from.
    /// </summary>
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public class AiTranslationResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// May be shorter than the request when Success is false; Error then holds the reason.
    /// </summary>
    public List<TranslatedItem> Translations { get; set; } = new();
    public string? Error { get; set; }
}

public class TranslatedItem
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Response DTO for batch translating all products, categories, and options at once
/// </summary>
public class BatchTranslateAllResponse
{
    public bool Success { get; set; }
    public int ProductsTranslated { get; set; }
    public int CategoriesTranslated { get; set; }
    public int ProductOptionsTranslated { get; set; }
    /// <summary>
    /// Computed, not stored; SkippedProducts is not counted in it.
    /// </summary>
    public int TotalTranslated => ProductsTranslated + CategoriesTranslated + ProductOptionsTranslated;
    public List<string> SkippedProducts { get; set; } = new();
    public string? Error { get; set; }
    /// <summary>
    /// True when only part of the translations were saved.
    /// </summary>
    public bool PartlySaved { get; set; }

    /// <summary>
    /// Number of products planned for translation.
    /// </summary>
    public int ProductsPlanned { get; set; }
}

/// <summary>
/// Detailed business language configuration
/// </summary>
public class BusinessLanguageDto
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public string LanguageCode { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Expected range is 0 to 100; the type itself does not enforce it.
    /// </summary>
    public int TranslationProgress { get; set; } // 0-100
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Populated from SupportedLanguage for UI convenience
    public string? LanguageName { get; set; }
    public string? LanguageNativeName { get; set; }
    public string? FlagEmoji { get; set; }
    public bool IsRtl { get; set; }
}

/// <summary>
/// Request to update business language settings
/// </summary>
public class UpdateBusinessLanguagesRequest
{
    /// <summary>
    /// Required only rejects a null list; an empty list still passes validation.
    /// </summary>
    [Required]
    public List<string> EnabledLanguageCodes { get; set; } = new();

    /// <summary>
    /// Limited to 10 characters; the code is not checked against EnabledLanguageCodes here.
    /// </summary>
    [Required]
    [StringLength(10)]
    public string DefaultLanguageCode { get; set; } = "tr";
}

/// <summary>
/// Complete language settings for a business
/// </summary>
public class BusinessLanguageSettingsDto
{
    public List<BusinessLanguageDto> EnabledLanguages { get; set; } = new();
    public string DefaultLanguageCode { get; set; } = "tr";
    public int TotalProducts { get; set; }
    public List<SupportedLanguageDto> AvailableLanguages { get; set; } = new();
    /// <summary>
    /// Keyed by language code.
    /// </summary>
    public Dictionary<string, int> TranslationStats { get; set; } = new();
}
