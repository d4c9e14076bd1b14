/*
 * Decides whether one order line can be made complimentary (priced at zero) or restored, from an
 * execution context, a command and an open-order snapshot. Evaluate runs a fixed chain of guards
 * and returns at the first failure. The chain covers input shape, then the canonical form of
 * context and command, then policy, order binding, order status and payment, stored totals, and
 * finally the state of the chosen line. On apply it copies the line's prices into a Complimentary
 * snapshot and zeroes them; on undo it rebuilds them from that snapshot. It then recomputes the
 * order total and tax, bumps versions, and hashes input and result. PosHeldLineRule separately
 * decides whether a line counts as fired.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;
public static class PosOrderItemComplimentaryKernel
{
    /// <summary>
    /// The context must carry exactly EngineVersion and ContractVersion. MaxMoney is the upper
    /// bound checked for every total and final amount the kernel writes.
    /// </summary>
    public const string EngineVersion = "pos-order-item-complimentary-kernel-v1"; public const string ContractVersion = "pos-order-item-complimentary-v1"; public const int MaximumReasonLength = 200; private const decimal MaxMoney = 999_999_999_999_999.99m;
    /// <summary>
    /// Order statuses are compared ignoring case, so "paid" also locks the order.
    /// </summary>
    private static readonly ImmutableHashSet<string> LockedStatuses = ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase,"Cancelled","Completed","Paid","Refunded","PartiallyRefunded","Merged","Closed");
    /// <summary>
    /// Delivery statuses use ordinal comparison, so only these exact spellings lock a delivery
    /// order.
    /// </summary>
    private static readonly ImmutableHashSet<string> LockedDeliveryStatuses = ImmutableHashSet.Create(StringComparer.Ordinal,"PickedUp","OnTheWay","OutForDelivery","HandedOver","Delivered","Cancelled");
    /// <summary>
    /// Every path returns a result object instead of throwing for a business failure. Only the
    /// first two kinds of rejection carry no input hash.
    /// </summary>
    public static PosOrderItemComplimentaryResult Evaluate(PosKernelExecutionContext context,PosOrderItemComplimentaryCommand command,PosOpenOrderSnapshot order)
    { if(context is null||command is null||order is null||order.Items.IsDefault) return Reject(null,null,0,"invalid-kernel-input","The ikram input is invalid.");
        // ExpectedOrderVersion of long.MaxValue is refused because the accepted order version is
        // Version+1 under checked arithmetic. A reason is required only for "apply"; on "undo" it
        // may be null, but a non-null reason must still pass IsValidReason.
        if(context.EngineVersion!=EngineVersion||context.ContractVersion!=ContractVersion||!HasCanonicalContext(context)||!CanonicalId(command.OrderStableSyncId)||!CanonicalId(command.OrderItemStableSyncId)||command.ExpectedOrderVersion<=0||command.ExpectedOrderVersion==long.MaxValue||command.Action is not ("apply"or"undo")||!IsValidReason(command.Reason,command.Action=="apply"))return Reject(null,order.OrderStableSyncId,order.Version,"invalid-kernel-input","The ikram command boundary is invalid.");
        // The hash is taken only after the boundary checks, so every later rejection carries an
        // input hash and a derived result hash.
        var inputSha=InputHash(context,command,order);
        if(!context.Policy.PosModuleEnabled)return Reject(inputSha,order,"pos-module-disabled","The signed business policy disables POS operations.");
        // Any non-null BranchId yields RequiresOnlineEvaluation, not Rejected.
        if(context.BranchId is not null)return RequiresOnline(inputSha,order,"branch-offline-unsupported","Branch-scoped ikram requires current Cloud authority.");
        // Optimistic concurrency: the command's expected version must equal the snapshot version
        // exactly.
        if(command.OrderStableSyncId!=order.OrderStableSyncId||command.ExpectedOrderVersion!=order.Version||order.Version==long.MaxValue)return Reject(inputSha,order,"order-binding-invalid","The order snapshot does not match the ikram command.");
        if(LockedStatuses.Contains(order.Status))return Reject(inputSha,order,"order-item-complimentary-order-closed","Kapanmış, ödenmiş ya da iade edilmiş siparişte ikram yapılamaz.");
        // Any payment trace blocks the change, including refund history or prepaid orders with
        // nothing currently paid.
        if(order.HasPaymentHistory||order.HasRefundHistory||order.IsPrePaid||order.AmountPaid!=0||order.ChangeAmount!=0)return Reject(inputSha,order,"order-item-complimentary-paid","Ödeme alınmış siparişte ikram yapılamaz; önce ödemeyi geri alın.");
        // A nonzero discount is refused, which is why the accepted order can simply set
        // DiscountAmount to 0.
        if(order.DiscountAmount!=0)return Reject(inputSha,order,"order-item-complimentary-discounted","İkram için önce kampanyayı kaldırın; ikram sonrası kampanya yeniden uygulanabilir.");
        // Runs after the status and payment checks, so those rejections take priority over a
        // snapshot inconsistency.
        if(!ValidOrder(order,context.Policy))return Reject(inputSha,order,"order-binding-invalid","The order snapshot does not match the ikram command.");
        if(order.OrderType=="Delivery"&&order.DeliveryStatus is not null&&LockedDeliveryStatuses.Contains(order.DeliveryStatus))return Reject(inputSha,order,"delivery-workflow-locked","Kuryeye verilmiş ya da teslim edilmiş pakette ikram yapılamaz.");
        // The first line with a matching id is used; a later duplicate id would be left untouched.
        var index=-1; for(var i=0;i<order.Items.Length;i++)if(order.Items[i].OrderItemStableSyncId==command.OrderItemStableSyncId){index=i;break;} if(index<0)return Reject(inputSha,order,"order-item-binding-missing","Ürün siparişte bulunamadı; siparişi yenileyip yeniden deneyin.");
        var line=order.Items[index];
        // Non-positive quantity or an out-of-range line version is reported under the same
        // "cancelled" code as a cancelled line.
        if(string.Equals(line.Status,"Cancelled",StringComparison.OrdinalIgnoreCase)||line.Quantity<=0||line.Version<=0||line.Version==long.MaxValue)return Reject(inputSha,order,"order-item-complimentary-cancelled","İptal edilmiş üründe ikram yapılamaz.");
        if(line.QuantityPaid!=0||string.Equals(line.Status,"Paid",StringComparison.OrdinalIgnoreCase))return Reject(inputSha,order,"order-item-complimentary-paid","Ödemesi alınmış ürüne ikram yapılamaz; önce ödemeyi geri alın.");
        // Any menu marker (menu id, menu item id or instance) rejects the line.
        if(line.MenuStableSyncId!=null||line.MenuItemSyncId!=null||line.MenuInstance.HasValue)return Reject(inputSha,order,"order-item-complimentary-menu","Menüde ikram şimdilik yapılamıyor; menüdeki ürünü ayrı ekleyip ikram edin.");
        PosOpenOrderItemSnapshot nextLine;
        if(command.Action=="apply"){
            if(line.Complimentary is not null)return Reject(inputSha,order,"order-item-complimentary-exists","Bu ürün zaten ikram.");
            if(line.TotalPrice<=0)return Reject(inputSha,order,"order-item-complimentary-zero","Fiyatı 0 olan ürüne ikram yapılamaz.");
            // OptionsExtraPerUnit is not kept in the snapshot because undo rebuilds it from the
            // saved option deltas. Example: unit 50, one option +5, extra 2, quantity 2 gives
            // total 114. Afterwards all prices are 0, and the snapshot holds 50, 2, the +5 option
            // and 114.
            nextLine=line with{
                Complimentary=new PosOpenOrderItemComplimentarySnapshot(line.UnitPrice,line.ExtraChargePerUnit,line.SelectedOptions,line.TotalPrice),
                UnitPrice=0m,
                OptionsExtraPerUnit=0m,
                ExtraChargePerUnit=0m,
                SelectedOptions=line.SelectedOptions.Select(option=>option with{PriceDelta=0m}).ToImmutableArray(),
                TotalPrice=0m,
                Version=checked(line.Version+1L)};
        }else{
            // Undo works only from the snapshot written by apply.
            var snapshot=line.Complimentary;
            if(snapshot is null||snapshot.SelectedOptions.IsDefault)return Reject(inputSha,order,"order-item-complimentary-missing","Bu ürün ikram değil.");
            // For the example above, the sum of the saved option deltas is 5.
            var restoredOptionsPerUnit=snapshot.SelectedOptions.Sum(option=>option.PriceDelta);
            decimal restoredTotal;
            // The current line quantity is used: (50+5+2)*2 = 114. Decimal overflow throws
            // OverflowException, which is turned into a rejection.
            try{restoredTotal=Round((snapshot.UnitPrice+restoredOptionsPerUnit+snapshot.ExtraChargePerUnit)*line.Quantity);}
            catch(OverflowException){return Reject(inputSha,order,"order-total-out-of-range","The restored line total is outside the persisted money range.");}
            // The rebuilt total must equal the saved TotalPrice exactly. If the quantity changed
            // after apply (for example to 3, giving 171 against 114), undo is refused.
            if(!PosOrderLineMoney.HasValidPerUnitParts(snapshot.UnitPrice,restoredOptionsPerUnit,snapshot.ExtraChargePerUnit,decimal.MaxValue)||restoredTotal<0||restoredTotal>MaxMoney||restoredTotal!=snapshot.TotalPrice)return Reject(inputSha,order,"order-item-complimentary-price-invalid","İkramın kayıtlı fiyatı ürünle uyuşmuyor; siparişi yenileyip yeniden deneyin.");
            // Restores the saved options, including their original PriceDelta values, and clears
            // the snapshot.
            nextLine=line with{Complimentary=null,UnitPrice=snapshot.UnitPrice,OptionsExtraPerUnit=restoredOptionsPerUnit,ExtraChargePerUnit=snapshot.ExtraChargePerUnit,SelectedOptions=snapshot.SelectedOptions,TotalPrice=restoredTotal,Version=checked(line.Version+1L)};
        }

        // SetItem returns a new array; the input order and its Items are left unchanged.
        var updatedItems=order.Items.SetItem(index,nextLine);
        // Cancelled lines are excluded, matching the sum ValidOrder checks on the incoming order.
        decimal total;try{total=Round(updatedItems.Where(value=>!string.Equals(value.Status,"Cancelled",StringComparison.OrdinalIgnoreCase)).Sum(value=>value.TotalPrice));}catch(OverflowException){return Reject(inputSha,order,"order-total-out-of-range","The resulting total is outside the persisted money range.");}
        if(total<0||total>MaxMoney)return Reject(inputSha,order,"order-total-out-of-range","The resulting total is outside the persisted money range.");
        // Tax is recomputed from the new total and the non-cancelled lines, using the policy's
        // default rate and inclusion mode.
        var tax=PosOrderTaxCalculator.Calculate(
            total,
            PosOrderTaxCalculator.Lines(updatedItems.Where(item=>!string.Equals(item.Status,"Cancelled",StringComparison.OrdinalIgnoreCase))),
            context.Policy.DefaultTaxPercentage,
            context.Policy.TaxIncludedInPrices);
        if(tax.FinalAmount<0||tax.FinalAmount>MaxMoney)return Reject(inputSha,order,"order-total-out-of-range","The resulting final amount is outside the persisted money range.");
        // The payment fields are written as zero because the earlier guards already required them
        // to be zero. AmountDue equals FinalAmount, as ValidOrder demands of stored orders.
        var nextOrder=order with{Version=checked(order.Version+1),TotalAmount=total,DiscountAmount=0m,TaxAmount=tax.TaxAmount,FinalAmount=tax.FinalAmount,AmountPaid=0m,AmountDue=tax.FinalAmount,ChangeAmount=0m,Items=updatedItems};
        // ListTotalPrice is always the non-zero line price: the original total on apply, the
        // restored total on undo.
        var intent=new PosOrderItemComplimentaryIntent(command.Action,line.OrderItemStableSyncId,line.Quantity,command.Action=="apply"?line.TotalPrice:nextLine.TotalPrice,NormalizeReason(command.Reason),context.UserId,context.CreatedAtUtc);
        // Effects are derived from the incoming order. The result hash binds the input hash to the
        // new order, line, intent and effects.
        var effects=Effects(context,order); var resultSha=ResultHash(inputSha,nextOrder,nextLine,intent,effects);
        return new(PosOrderItemComplimentaryDisposition.Accepted,null,null,inputSha,resultSha,order.OrderStableSyncId,order.Version,nextOrder.Version,nextLine,intent,effects,nextOrder);
        }

    /// <summary>
    /// Null is allowed only when not required. Otherwise the reason must be 1 to 200 characters,
    /// have no leading or trailing whitespace ("  ok" fails because its trimmed form differs), and
    /// contain no control characters.
    /// </summary>
    public static bool IsValidReason(string? reason,bool required)
    {
        if (reason is null)
            return !required;

        var normalized = reason.Trim();
        return normalized.Length is > 0
            and <= MaximumReasonLength
            && string.Equals(normalized, reason, StringComparison.Ordinal)
            && !reason.Any(char.IsControl);
    }

    private static string? NormalizeReason(string? reason) => reason?.Trim();

    /// <summary>
    /// Requires positive business and role ids, a UTC timestamp (offset exactly zero), canonical
    /// GUIDs for operation and user, restricted-charset identities of at most 128 or 256
    /// characters, and a lowercase hex SHA-256 user scope.
    /// </summary>
    private static bool HasCanonicalContext(PosKernelExecutionContext value)=>value.BusinessId>0&&value.RoleVersion>0&&value.CreatedAtUtc.Offset==TimeSpan.Zero&&CanonicalId(value.OperationId)&&PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(value.DeviceId)&&CanonicalId(value.UserId)&&Identity(value.NodeId,128)&&Identity(value.IdempotencyKey,128)&&Sha(value.UserScopeSha256)&&Identity(value.SnapshotVersion,256);
    /// <summary>
    /// The snapshot must agree with itself. The stored total must equal the rounded sum of
    /// non-cancelled lines, and the stored tax, final amount and amount due must equal a fresh tax
    /// calculation. StoredTax is evaluated once for each comparison.
    /// </summary>
    private static bool ValidOrder(PosOpenOrderSnapshot order,PosKernelBusinessPolicy policy)=>CanonicalId(order.OrderStableSyncId)&&Sha(order.SnapshotHash)&&order.Version>0&&order.Items.All(item=>CanonicalId(item.OrderItemStableSyncId)&&!item.SelectedOptions.IsDefault&&item.Version>0)&&order.CurrencyCode==policy.CurrencyCode&&order.TotalAmount is>=0 and<=MaxMoney&&Round(order.TotalAmount)==Round(order.Items.Where(item=>!string.Equals(item.Status,"Cancelled",StringComparison.OrdinalIgnoreCase)).Sum(item=>item.TotalPrice))&&PosOrderTaxCalculator.HasValidLineRates(order.Items)&&Round(order.TaxAmount)==StoredTax(order,policy).TaxAmount&&Round(order.FinalAmount)==StoredTax(order,policy).FinalAmount&&Round(order.AmountDue)==Round(order.FinalAmount);
    private static PosOrderTaxResult StoredTax(PosOpenOrderSnapshot order,PosKernelBusinessPolicy policy)=>PosOrderTaxCalculator.Calculate(
        order.TotalAmount,
        PosOrderTaxCalculator.Lines(order.Items.Where(item=>!string.Equals(item.Status,"Cancelled",StringComparison.OrdinalIgnoreCase))),
        policy.DefaultTaxPercentage,
        policy.TaxIncludedInPrices);
    /// <summary>
    /// "order.item-complimentary" is always emitted; "delivery.order-updated" is added only when
    /// the delivery module is enabled and the order type is exactly "Delivery".
    /// </summary>
    private static ImmutableArray<PosSideEffectIntent> Effects(PosKernelExecutionContext context,PosOpenOrderSnapshot order)
    {var builder=ImmutableArray.CreateBuilder<PosSideEffectIntent>();builder.Add(new PosSideEffectIntent("order.item-complimentary",order.OrderStableSyncId));if(context.Policy.DeliveryModuleEnabled&&order.OrderType=="Delivery")builder.Add(new PosSideEffectIntent("delivery.order-updated",order.OrderStableSyncId));return builder.ToImmutable();}
    /// <summary>
    /// The whole policy, command and order are serialized, so any change to any field yields a
    /// different input hash. The timestamp goes through the deterministic UTC formatter.
    /// </summary>
    private static string InputHash(PosKernelExecutionContext context,PosOrderItemComplimentaryCommand command,PosOpenOrderSnapshot order)=>DeterministicPayloadV1.Create(JsonSerializer.Serialize(new{context.BusinessId,context.BranchId,context.NodeId,context.DeviceId,context.UserId,context.UserScopeSha256,context.RoleVersion,context.EngineVersion,context.ContractVersion,context.SnapshotVersion,context.OperationId,context.IdempotencyKey,CreatedAtUtc=DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),context.Policy,command,order})).Sha256Hex;
    private static string ResultHash(string inputSha,PosOpenOrderSnapshot order,PosOpenOrderItemSnapshot line,PosOrderItemComplimentaryIntent intent,ImmutableArray<PosSideEffectIntent> effects)=>DeterministicPayloadV1.Create(JsonSerializer.Serialize(new{inputSha,disposition=PosOrderItemComplimentaryDisposition.Accepted.ToString(),order,line,intent=new{intent.Action,intent.OrderItemStableSyncId,intent.Quantity,intent.ListTotalPrice,intent.Reason,intent.UserId,OccurredAtUtc=DeterministicUtcTimestampV1.Format(intent.OccurredAtUtc)},effects})).Sha256Hex;
    private static PosOrderItemComplimentaryResult RequiresOnline(string inputSha,PosOpenOrderSnapshot order,string code,string message)=>NonAccepted(PosOrderItemComplimentaryDisposition.RequiresOnlineEvaluation,inputSha,order,code,message);
    private static PosOrderItemComplimentaryResult Reject(string? inputSha,PosOpenOrderSnapshot order,string code,string message)=>NonAccepted(PosOrderItemComplimentaryDisposition.Rejected,inputSha,order,code,message);
    private static PosOrderItemComplimentaryResult Reject(string? inputSha,string? orderId,long version,string code,string message)=>new(PosOrderItemComplimentaryDisposition.Rejected,code,message,inputSha,null,orderId,version,version,null,null,ImmutableArray<PosSideEffectIntent>.Empty,null);
    /// <summary>
    /// Non-accepted results keep the before and after versions equal and carry no line, intent or
    /// order. Their result hash covers only the input hash, disposition and code, so it is null
    /// when the input hash is null.
    /// </summary>
    private static PosOrderItemComplimentaryResult NonAccepted(PosOrderItemComplimentaryDisposition disposition,string? inputSha,PosOpenOrderSnapshot order,string code,string message)=>new(disposition,code,message,inputSha,inputSha is null?null:DeterministicPayloadV1.Create(JsonSerializer.Serialize(new{inputSha,disposition=disposition.ToString(),code})).Sha256Hex,order.OrderStableSyncId,order.Version,order.Version,null,null,ImmutableArray<PosSideEffectIntent>.Empty,null);
    /// <summary>
    /// Accepts only the lowercase hyphenated 36-character form of a non-empty GUID; an uppercase or
    /// braced GUID fails the round-trip comparison.
    /// </summary>
    private static bool CanonicalId(string? value)=>Guid.TryParseExact(value,"D",out var guid)&&guid!=Guid.Empty&&value==guid.ToString("D");
    /// <summary>
    /// Allows ASCII letters, digits and the characters - . : _ ~ only, with a length from 1 to the
    /// given maximum.
    /// </summary>
    private static bool Identity(string? value,int maximum)=>value is{Length:> 0}&&value.Length<=maximum&&value==value.Trim()&&value.All(character=>char.IsAsciiLetterOrDigit(character)||character is '-'or'.'or':'or'_'or'~');
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digits are refused.
    /// </summary>
    private static bool Sha(string? value)=>value is{Length:64}&&value.All(character=>character is>= '0' and <= '9'or>= 'a' and <= 'f');
    /// <summary>
    /// Rounds to cents, with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value)=>decimal.Round(value,2,MidpointRounding.AwayFromZero);
}
/// <summary>
/// A line counts as fired unless it is held and has no fire time.
/// </summary>
public static class PosHeldLineRule
{
    /// <summary>
    /// Not held gives true whatever the time. Held gives true only when firedAtUtc is set.
    /// </summary>
    public static bool IsFired(bool isHeld,DateTimeOffset? firedAtUtc)=>!isHeld||firedAtUtc is not null;
    public static bool IsFired(PosOpenOrderItemSnapshot item)
    {
        // A null item throws ArgumentNullException instead of counting as waiting.
        ArgumentNullException.ThrowIfNull(item);
        return IsFired(item.IsHeld,item.FiredAtUtc);
    }
    /// <summary>
    /// Waiting is the exact negation of fired, so a held line without a fire time is waiting.
    /// </summary>
    public static bool IsWaiting(PosOpenOrderItemSnapshot item)=>!IsFired(item);
}
/// <summary>
/// Carries the target order id, the expected order version and the ids of the lines to fire. All
/// ids are nullable, so the record itself checks none of them.
/// </summary>
public sealed record PosOrderItemFireCommand(string? OrderStableSyncId,long ExpectedOrderVersion,ImmutableArray<string?> OrderItemStableSyncIds);
