/*
 * Defines request and response shapes for product options: option groups with their options, links
 * between products and option groups with selection rules, and options chosen on order items.
 * Requests nest ProductOptionRequest lists inside ProductOptionGroupRequest, and
 * AddOptionGroupsRequest combines existing group ids with new groups. The response types mirror
 * this structure with Options lists that start empty rather than null.
 */
using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs
{
    // Seçenek oluşturma/güncelleme için DTO
    public class ProductOptionRequest
    {
        /// <summary>
        /// Id is nullable, so the same shape can describe an option with or without an existing id.
        /// </summary>
        public int? Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// With no values given, an option has no extra price, display order 0 and is active.
        /// </summary>
        public decimal ExtraPrice { get; set; } = 0;
        public int DisplayOrder { get; set; } = 0;
        public bool IsActive { get; set; } = true;
    }

    // Seçenek grubu oluşturma/güncelleme için DTO
    public class ProductOptionGroupRequest
    {
        public string Title { get; set; } = string.Empty;
        public bool IsCommon { get; set; } = false;
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Groups default to allowing multiple selections, and Options may be null, unlike the
        /// response types, whose Options start as empty lists.
        /// </summary>
        public bool AllowsMultipleSelection { get; set; } = true;
        public List<ProductOptionRequest>? Options { get; set; }
    }

    // Seçenek yanıtı için DTO
    public class ProductOptionResponse
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal ExtraPrice { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
    }

    // Seçenek grubu yanıtı için DTO
    public class ProductOptionGroupResponse
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public bool IsCommon { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public bool AllowsMultipleSelection { get; set; }
        public List<ProductOptionResponse> Options { get; set; } = new();
    }

    // Ürün-seçenek grubu ilişkisi yanıtı için DTO
    public class ProductOptionGroupRelationResponse
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int OptionGroupId { get; set; }
        public string OptionGroupTitle { get; set; } = string.Empty;
        public bool IsRequired { get; set; }
        /// <summary>
        /// MinimumSelections is a plain int, while MaxSelections is nullable, so a link may carry
        /// no upper limit value.
        /// </summary>
        public int MinimumSelections { get; set; }
        public int? MaxSelections { get; set; }
        public bool IsCommon { get; set; }
        public bool IsActive { get; set; }
        public List<ProductOptionResponse> Options { get; set; } = new();
    }

    // Ürüne seçenek grubu ekleme için DTO
    public class AddOptionGroupsRequest
    {
        /// <summary>
        /// OptionGroupIds starts as an empty list, but CustomOptionGroups may be null, so readers
        /// must handle both shapes.
        /// </summary>
        public List<int> OptionGroupIds { get; set; } = new();
        public List<ProductOptionGroupRequest>? CustomOptionGroups { get; set; }
    }

    // Sipariş ürününe seçenek ekleme için DTO
    public class OrderItemOptionRequest
    {
        public int ProductOptionId { get; set; }
    }

    public class AddOrderItemOptionsRequest
    {
        public List<OrderItemOptionRequest> Options { get; set; } = new();
    }

    // Sipariş ürün seçenek yanıtı için DTO
    public class OrderItemOptionResponse
    {
        public int Id { get; set; }
        public int OrderItemId { get; set; }
        public int ProductOptionId { get; set; }
        /// <summary>
        /// OptionName and ExtraPrice are carried on the order item option itself, next to the
        /// ProductOptionId.
        /// </summary>
        public string OptionName { get; set; } = string.Empty;
        public decimal ExtraPrice { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
