/*
 * Requests moving an order to another table, naming the target table by id and optionally
 * recording the original table id and both table names.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs
{
    public class MoveOrderRequestDto
    {
        public MoveOrderRequestDto()
        {
        }

        [Required]
        public int TargetTableId { get; set; }
        
        public int? OriginalTableId { get; set; }
        
        [MaxLength(200)]
        public string? OriginalTableName { get; set; }
        
        [MaxLength(200)]
        public string? TargetTableName { get; set; }
    }
}
