using System.ComponentModel.DataAnnotations.Schema;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>
/// Alış Belgesi: hesap/tutarlandırma aggregate'i. Stok fiziği
/// DEĞİLDİR — satır başına ayrılan maliyet tutarları <see cref="PurchaseDocumentLine.AllocatedExpense"/>
/// üzerinden PartyLedgerTransaction'a bağlanır; fiziksel hareket yalnız aktarım sonrası üretilen
/// <see cref="PurchaseDocumentPostingLine"/> satırlarında yaşar.
/// </summary>
public sealed class PurchaseDocument : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }

    /// <summary>Supplier'a kalıcı FK YOK — tedarikçi yalnız mutable olmayan SyncId + ad snapshot'ı olarak referanslanır.</summary>
    public Guid SupplierSyncId { get; set; }
    public string SupplierName { get; set; } = string.Empty;

    public string DocumentType { get; set; } = "Invoice";
    public string? DocumentNumber { get; set; }

    /// <summary>Dış e-fatura belgesine yumuşak referans — hesapta başka hiçbir alan okunmaz.</summary>
    public Guid? ElectronicDocumentId { get; set; }
    public string? DocumentKey { get; set; }
    public DateOnly DocumentDate { get; set; }

    public string Currency { get; set; } = "TRY";
    public string BaseCurrency { get; set; } = "TRY";

    /// <summary>Birim: Currency/1 BaseCurrency. Bir birimlik yabancı para BaseCurrency'ye kaç birim eder.</summary>
    public decimal ExchangeRate { get; set; } = 1m;
    public DateOnly? ExchangeRateDate { get; set; }

    /// <summary>KDV maliyeti add-on değil WAC'a dahil etme anahtarı.</summary>
    public bool IncludeTaxInCost { get; set; }
    public decimal DocumentDiscountNet { get; set; }

    public decimal NetTotal { get; set; }
    public decimal TaxTotal { get; set; }
    /// <summary>
    /// GrossTotal is NetTotal plus TaxTotal after the document discount, stored not recomputed on
    /// read.
    /// </summary>
    public decimal GrossTotal { get; set; }

    public string Status { get; set; } = "ReviewRequired";

    /// <summary>İnceleme-öncesi HAM veri + önerilen mutabakat (server tarafından türetilir, karttan gelmez).</summary>
    public string PreparationJson { get; set; } = "{}";

    /// <summary>Optimistic concurrency: her salt okunur olmayan mutasyon atomik ilerletir.</summary>
    public long Revision { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public Guid CreatedByUserId { get; set; }

    public ICollection<PurchaseDocumentLine> Lines { get; set; } = new List<PurchaseDocumentLine>();
    public ICollection<PurchaseDocumentAttachment> Attachments { get; set; } = new List<PurchaseDocumentAttachment>();
    public ICollection<PurchaseDocumentPosting> Postings { get; set; } = new List<PurchaseDocumentPosting>();
}

public sealed class PurchaseDocumentLine : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public Guid DocumentId { get; set; }
    public int Position { get; set; }

    /// <summary>Fiyat + Miktar ÜRETİLEN bilgi DEĞİLDİR, GİRDİDİR; yalnız explicit FOC serbest miktarı ayrı alan olarak reddedilir.</summary>
    public string Description { get; set; } = string.Empty;
    public string? SupplierItemCode { get; set; }
    public string? Barcode { get; set; }

    /// <summary>Miktar ve fiyat aynı ORİJİNAL birimi paylaşır: atomik taşıma, ayrı BaseUnitQuantity DB sütunu YOK (tek tutarlı değer, çelişkili kopya schema'da imkansız).</summary>
    public decimal Quantity { get; set; }
    /// <summary>
    /// Quantity and UnitPrice both use OriginalUnit; BaseQuantity is Quantity times
    /// BaseUnitsPerUnit, e.g. 3 boxes at 12 gives 36.
    /// </summary>
    public string OriginalUnit { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }

    public decimal FreeQuantity { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public bool PricesIncludeTax { get; set; }

    public decimal NetAmount { get; set; }
    /// <summary>
    /// DocumentDiscountShare is this line's slice of the header DocumentDiscountNet.
    /// </summary>
    public decimal DocumentDiscountShare { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal AllocatedExpense { get; set; }

    public string StockKind { get; set; } = "NonStock";
    public Guid? StockSourceId { get; set; }
    public Guid? BaseUnitId { get; set; }
    public decimal BaseUnitsPerUnit { get; set; } = 1m;
    public Guid? MatchedVariantId { get; set; }
    public bool AllocateToStock { get; set; }

    public decimal BaseQuantity { get; set; }
    /// <summary>
    /// PostedBaseQuantity tracks how much of BaseQuantity has gone to stock, so repeat postings can
    /// post only the remainder.
    /// </summary>
    public decimal PostedBaseQuantity { get; set; }

    public decimal BaseCurrencyCost { get; set; }
    /// <summary>
    /// Null BaseUnitCost means no unit cost could be derived, e.g. when BaseQuantity is zero.
    /// </summary>
    public decimal? BaseUnitCost { get; set; }

    public PurchaseDocument Document { get; set; } = null!;
}

public sealed class PurchaseDocumentAttachment : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public Guid DocumentId { get; set; }

    /// <summary>Dosya adı display-only; depolama ad değil SHA-256 + benzersiz anahtarla adreslenir.</summary>
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string StorageKey { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public PurchaseDocument Document { get; set; } = null!;
}

/// <summary>
/// Audit/outbox yalnız fresh idempotency commit'inde yazılır; replay/retry/conflict sessizce geçer.
/// ReviewedDocumentJson + EffectsJson server-derived legacy/audit anlık görüntüsüdür — saklanan girdi yalnız HeaderJson/LinesJson/AttachmentsJson.
/// </summary>
public sealed class PurchaseDocumentPosting : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public Guid DocumentId { get; set; }

    public string Action { get; set; } = "Receive";
    /// <summary>YalnızHEADER/SATIRLAR/EKLER kanonik SHA-256'sı üzerinden (audit anlık görüntüleri dahil EDİLMEZ — anlık görüntülerdeki tamamlanmış alış defteri kaydı kalıcı kendi-kendine aday üretiyordu).</summary>
    public string PayloadSha256 { get; set; } = string.Empty;
    public long ExpectedRevision { get; set; }
    public long ResultingRevision { get; set; }

    /// <summary>
    /// Set only on reversal postings, pointing at the posting being undone.
    /// </summary>
    public Guid? ReversesPostingId { get; set; }

    /// <summary>
    /// CalculationVersion records which costing rules produced the effects, so old postings can be
    /// read under their own rules.
    /// </summary>
    public int CalculationVersion { get; set; }
    public string ReviewedDocumentJson { get; set; } = "{}";
    public string EffectsJson { get; set; } = "[]";

    /// <summary>Olayın gerçekte gerçekleştiği yerel zaman (line/device occurredAt/raisedAt); BranchId depo/tenant düzeyi, AsOf URUN/ticari günü etkisini DEĞİŞTİRMEZ.</summary>
    public DateTime? OccurredAtUtc { get; set; }
    public int? BranchId { get; set; }

    public DateTime ReceivedAt { get; set; }
    public DateTime PostedAt { get; set; }
    public Guid PostedByUserId { get; set; }

    public ICollection<PurchaseDocumentPostingLine> Lines { get; set; } = new List<PurchaseDocumentPostingLine>();

    public PurchaseDocument Document { get; set; } = null!;
}

public sealed class PurchaseDocumentPostingLine : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public Guid DocumentId { get; set; }
    public Guid PostingId { get; set; }
    public Guid DocumentLineId { get; set; }

    public Guid StockSourceId { get; set; }
    public string StockKind { get; set; } = string.Empty;
    public Guid BaseUnitId { get; set; }

    /// <summary>
    /// Deltas are signed; reversals carry negative values. StockAfter should equal StockBefore plus
    /// QuantityDelta.
    /// </summary>
    public decimal QuantityDelta { get; set; }
    public decimal CostDelta { get; set; }
    public decimal UnitCost { get; set; }
    public decimal StockBefore { get; set; }
    public decimal StockAfter { get; set; }

    public int? IngredientPurchaseId { get; set; }
    public int? StockMovementId { get; set; }
    public int? StockAdjustmentId { get; set; }

    public PurchaseDocumentPosting Posting { get; set; } = null!;
    public PurchaseDocumentLine DocumentLine { get; set; } = null!;
}

/// <summary>
/// Alış Belgesi: artış aktarımının yetkili ürettiği maliyet katmanı.
/// Stok artışının SahipDigerTablo varyantlarının saklanan/idempotent canonical kaynağı (kart geometrisinden ASLA). Reversal/consumption
/// <see cref="InventoryLotConsumption"/>(+<see cref="InventoryLotReversal"/>) aggregate'inin temeli: maliyet/lot ömürleri
/// stok sayım/miras maliyet yolundan (AuditForm/SetStock) izlenir.
/// </summary>
public sealed class InventoryPurchaseLot : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public Guid PostingLineId { get; set; }
    public Guid StockSourceId { get; set; }
    public string StockKind { get; set; } = string.Empty;
    public Guid BaseUnitId { get; set; }

    public decimal Quantity { get; set; }
    /// <summary>
    /// RemainingQuantity starts equal to Quantity and falls as the lot is consumed; it stays within
    /// zero and Quantity.
    /// </summary>
    public decimal RemainingQuantity { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// TotalCost is Quantity times UnitCost, e.g. 20 at 4.5 gives 90.
    /// </summary>
    public decimal TotalCost { get; set; }

    public DateTime ReceivedAt { get; set; }
    public long Revision { get; set; }

    public PurchaseDocumentPostingLine PostingLine { get; set; } = null!;
}

/// <summary>
/// (tenant, tedarikçi, sanal stok kaynağı) → bir kez onaylanan nitelenmiş birim matrisi — canlı ürün düzenlemesinden bağımsız,
/// sonraki otomatik eşleşmelerde yalnız bu doğrulanmış tipe-12 kaldıraçlı formül uygulanır. Stok tüketimi inverse'ini için.
/// </summary>
public sealed class SupplierItemMapping : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public Guid SupplierSyncId { get; set; }
    /// <summary>
    /// MatchKey with SupplierSyncId identifies the supplier item; BaseUnitsPerUnit converts its
    /// unit into the base unit.
    /// </summary>
    public string MatchKey { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string OriginalUnit { get; set; } = string.Empty;

    public Guid StockSourceId { get; set; }
    public string StockKind { get; set; } = string.Empty;
    public Guid BaseUnitId { get; set; }
    public decimal BaseUnitsPerUnit { get; set; }

    public Guid ConfirmedByUserId { get; set; }
    public DateTime ConfirmedAt { get; set; }
    public long Revision { get; set; }
}
