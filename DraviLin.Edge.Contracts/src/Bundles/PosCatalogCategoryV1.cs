/*
 * Represents one catalog category whose constructor validates every text field and stores the
 * results, so an instance never holds text beyond its UTF-8 byte caps. The sync id goes through
 * the bundle guard's normalizer, the name is required, and the other texts are optional. Display
 * order and the active flag are stored as given. Unknown JSON properties are rejected, and
 * ToString lists the members by hand.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogCategoryV1
{
    /// <summary>
    /// Every cap counts UTF-8 bytes, not characters. A 200-byte name holds 200 ASCII letters, but
    /// only 66 characters that each take three bytes.
    /// </summary>
    public const int MaximumNameUtf8Bytes = 200;
    private const int MaximumDescriptionUtf8Bytes = 2000;
    private const int MaximumColorUtf8Bytes = 64;
    private const int MaximumIconNameUtf8Bytes = 100;
    private const int MaximumImageUrlUtf8Bytes = 2048;
    private const int MaximumTranslationsUtf8Bytes = 32768;

    public PosCatalogCategoryV1(
        string syncId,
        string name,
        string? description,
        string? color,
        string? iconName,
        string? imageUrl,
        string? translations,
        int displayOrder,
        bool isActive)
    {
        // The stored sync id is whatever the guard's normalizer returns, not necessarily the input
        // string, so compare ids only after construction.
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(
            syncId,
            nameof(syncId));
        Name = PosBundleContractGuardV1.ValidateRequiredText(
            name,
            MaximumNameUtf8Bytes,
            nameof(name));
        Description = PosBundleContractGuardV1.ValidateOptionalText(
            description,
            MaximumDescriptionUtf8Bytes,
            nameof(description));
        Color = PosBundleContractGuardV1.ValidateOptionalText(
            color,
            MaximumColorUtf8Bytes,
            nameof(color));
        IconName = PosBundleContractGuardV1.ValidateOptionalText(
            iconName,
            MaximumIconNameUtf8Bytes,
            nameof(iconName));
        ImageUrl = PosBundleContractGuardV1.ValidateOptionalText(
            imageUrl,
            MaximumImageUrlUtf8Bytes,
            nameof(imageUrl));
        Translations = PosBundleContractGuardV1.ValidateOptionalText(
            translations,
            MaximumTranslationsUtf8Bytes,
            nameof(translations));
        // Display order accepts any int, negatives included, and nothing here checks it for
        // uniqueness among categories.
        DisplayOrder = displayOrder;
        IsActive = isActive;
    }

    public string SyncId { get; }

    public string Name { get; }

    public string? Description { get; }

    public string? Color { get; }

    public string? IconName { get; }

    public string? ImageUrl { get; }

    public string? Translations { get; }

    public int DisplayOrder { get; }

    public bool IsActive { get; }

    /// <summary>
    /// A null optional field prints as nothing after its label, because StringBuilder.Append of a
    /// null string appends nothing.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(PosCatalogCategoryV1));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("SyncId = ");
        builder.Append(SyncId);
        builder.Append(", Name = ");
        builder.Append(Name);
        builder.Append(", Description = ");
        builder.Append(Description);
        builder.Append(", Color = ");
        builder.Append(Color);
        builder.Append(", IconName = ");
        builder.Append(IconName);
        builder.Append(", ImageUrl = ");
        builder.Append(ImageUrl);
        builder.Append(", Translations = ");
        builder.Append(Translations);
        builder.Append(", DisplayOrder = ");
        builder.Append(DisplayOrder.ToString());
        builder.Append(", IsActive = ");
        builder.Append(IsActive.ToString());
        return true;
    }
}
