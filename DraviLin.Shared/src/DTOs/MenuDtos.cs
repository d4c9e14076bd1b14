/*
 * Defines menu payloads: MenuListDto for list rows, MenuCreateRequest carrying MenuItemDto lines
 * for creation, and MenuDetailDto holding MenuItemDetailDto lines for display. Each item class has
 * a parameterless constructor for serializers and object initializers plus a parameterized one,
 * and only the parameterized constructors pass the selection type through
 * MenuItemSelectionTypes.Normalize. A value set through the property or the parameterless path is
 * stored exactly as given. Item lines can join a choice group, identified by id and name, with a
 * default-choice flag and a maximum selection count.
 */
using DraviLin.Shared.Constants;

namespace DraviLin.Shared.DTOs
{
    public class MenuListDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        public int ItemCount { get; set; }
        public string? CoverImageUrl { get; set; }
        public int? ImageLibraryAssetId { get; set; }
        public string? ImageSource { get; set; }
        public decimal Price { get; set; }
    }
    public class MenuItemDto
    {
        public int ProductId { get; set; }
        /// <summary>
        /// These defaults (quantity 1, selection type "Included", one selection per choice group)
        /// hold when the parameterless constructor is used and the payload omits these fields.
        /// </summary>
        public int Quantity { get; set; } = 1;
        /// <summary>
        /// OverridePrice stays null unless a value is supplied.
        /// </summary>
        public decimal? OverridePrice { get; set; }
        public int SortOrder { get; set; }
        public string SelectionType { get; set; } = "Included";
        public int? ChoiceGroupId { get; set; }
        public string? ChoiceGroupName { get; set; }
        public bool IsDefaultChoice { get; set; }
        public int ChoiceGroupMaxSelections { get; set; } = 1;

        public MenuItemDto()
        {
        }

        public MenuItemDto(
            int productId,
            int quantity = 1,
            decimal? overridePrice = null,
            int sortOrder = 0,
            string selectionType = "Included",
            int? choiceGroupId = null,
            string? choiceGroupName = null,
            bool isDefaultChoice = false,
            int choiceGroupMaxSelections = 1)
        {
            ProductId = productId;
            Quantity = quantity;
            OverridePrice = overridePrice;
            SortOrder = sortOrder;
            // Only this constructor path normalizes the selection type; assigning SelectionType
            // through its setter stores the raw string.
            SelectionType = MenuItemSelectionTypes.Normalize(selectionType);
            ChoiceGroupId = choiceGroupId;
            ChoiceGroupName = choiceGroupName;
            IsDefaultChoice = isDefaultChoice;
            ChoiceGroupMaxSelections = choiceGroupMaxSelections;
        }
    }
    public class MenuCreateRequest
    {
        /// <summary>
        /// The properties are init-only, so after construction or an object initializer they cannot
        /// be reassigned, though the Items list itself stays mutable.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        public string? Description { get; init; }
        public string? CoverImageUrl { get; init; }
        public int? ImageLibraryAssetId { get; init; }
        public bool IsActive { get; init; }
        public int? CategoryId { get; init; }
        public List<MenuItemDto> Items { get; init; } = new();

        public MenuCreateRequest()
        {
        }

        public MenuCreateRequest(string name, string? description, string? coverImageUrl, bool isActive, int? categoryId, List<MenuItemDto> items, int? imageLibraryAssetId = null)
        {
            Name = name;
            Description = description;
            CoverImageUrl = coverImageUrl;
            ImageLibraryAssetId = imageLibraryAssetId;
            IsActive = isActive;
            CategoryId = categoryId;
            // The caller's list is stored by reference, not copied, so later changes to that list
            // show through Items.
            Items = items;
        }
    }
    public class MenuDetailDto
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string? Description { get; init; }
        public string? CoverImageUrl { get; init; }
        public int? ImageLibraryAssetId { get; init; }
        public string? ImageSource { get; init; }
        public bool IsActive { get; init; }
        public bool IsDeleted { get; init; }
        /// <summary>
        /// StartTime and EndTime are nullable TimeSpan values carried only by the detail view; the
        /// create request has no such fields.
        /// </summary>
        public TimeSpan? StartTime { get; init; }
        public TimeSpan? EndTime { get; init; }
        public List<MenuItemDetailDto> Items { get; init; } = new();

        public MenuDetailDto()
        {
        }

        /// <summary>
        /// The image library asset id and image source come last as optional arguments, so callers
        /// can omit them and get null.
        /// </summary>
        public MenuDetailDto(int id, string name, string? description, string? coverImageUrl, bool isActive, bool isDeleted, TimeSpan? startTime, TimeSpan? endTime, List<MenuItemDetailDto> items, int? imageLibraryAssetId = null, string? imageSource = null)
        {
            Id = id;
            Name = name;
            Description = description;
            CoverImageUrl = coverImageUrl;
            ImageLibraryAssetId = imageLibraryAssetId;
            ImageSource = imageSource;
            IsActive = isActive;
            IsDeleted = isDeleted;
            StartTime = startTime;
            EndTime = endTime;
            Items = items;
        }
    }
    public class MenuItemDetailDto
    {
        public int Id { get; init; }
        public int ProductId { get; init; }
        public string ProductName { get; init; } = string.Empty;
        /// <summary>
        /// Both the product Price and a nullable OverridePrice are carried, so a reader of the line
        /// sees each value.
        /// </summary>
        public decimal Price { get; init; }
        public int Quantity { get; init; }
        public decimal? OverridePrice { get; init; }
        public int SortOrder { get; init; }
        public string SelectionType { get; init; } = "Included";
        public int? ChoiceGroupId { get; init; }
        public string? ChoiceGroupName { get; init; }
        public bool IsDefaultChoice { get; init; }
        public int ChoiceGroupMaxSelections { get; init; } = 1;

        public MenuItemDetailDto()
        {
        }

        public MenuItemDetailDto(
            int id,
            int productId,
            string productName,
            decimal price,
            int quantity,
            decimal? overridePrice,
            int sortOrder,
            string selectionType = "Included",
            int? choiceGroupId = null,
            string? choiceGroupName = null,
            bool isDefaultChoice = false,
            int choiceGroupMaxSelections = 1)
        {
            Id = id;
            ProductId = productId;
            ProductName = productName;
            Price = price;
            Quantity = quantity;
            OverridePrice = overridePrice;
            SortOrder = sortOrder;
            // As in MenuItemDto, normalization happens only here; init-setting SelectionType
            // directly keeps the raw string.
            SelectionType = MenuItemSelectionTypes.Normalize(selectionType);
            ChoiceGroupId = choiceGroupId;
            ChoiceGroupName = choiceGroupName;
            IsDefaultChoice = isDefaultChoice;
            ChoiceGroupMaxSelections = choiceGroupMaxSelections;
        }
    }
}
