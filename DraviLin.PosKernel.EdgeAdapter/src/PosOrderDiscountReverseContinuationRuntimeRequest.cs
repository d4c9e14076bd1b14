/*
 * Carries the inputs for continuing a discount reversal: a signed base authority, the reverse
 * command, a canonical ledger order, a verified chain-head SHA-256 string and a
 * customer-account-charge flag. Each field is assigned once, in the constructor or through init,
 * so a with-expression is how a changed copy is made, and record equality compares all five.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderDiscountReverseContinuationRuntimeRequest
{
  private readonly PosOrderDiscountSignedBaseRuntimeAuthority? _signedBase;
  private readonly PosOrderDiscountReverseCommand? _command;
  private readonly PosDiscountLedgerOrderV1? _canonicalLedgerOrder;
  private readonly string? _verifiedChainHeadSha256;
  private readonly bool _hasCustomerAccountCharge;

  public PosOrderDiscountReverseContinuationRuntimeRequest(
    PosOrderDiscountSignedBaseRuntimeAuthority? SignedBase,
    PosOrderDiscountReverseCommand? Command,
    PosDiscountLedgerOrderV1? CanonicalLedgerOrder,
    string? VerifiedChainHeadSha256,
    bool HasCustomerAccountCharge = false)
  {
    _signedBase = SignedBase;
    _command = Command;
    _canonicalLedgerOrder = CanonicalLedgerOrder;
    _verifiedChainHeadSha256 = VerifiedChainHeadSha256;
    _hasCustomerAccountCharge = HasCustomerAccountCharge;
  }
  public PosOrderDiscountSignedBaseRuntimeAuthority? SignedBase { get { return _signedBase; } init { _signedBase = value; } }
  public PosOrderDiscountReverseCommand? Command { get { return _command; } init { _command = value; } }
  public PosDiscountLedgerOrderV1? CanonicalLedgerOrder { get { return _canonicalLedgerOrder; } init { _canonicalLedgerOrder = value; } }
  public string? VerifiedChainHeadSha256 { get { return _verifiedChainHeadSha256; } init { _verifiedChainHeadSha256 = value; } }
  public bool HasCustomerAccountCharge { get { return _hasCustomerAccountCharge; } init { _hasCustomerAccountCharge = value; } }

  /// <summary>
  /// Overrides the record's generated text so that no field value, not even the chain-head hash or
  /// the flag, appears in logs; the output is a fixed string with masked placeholders.
  /// </summary>
  public override string ToString()
  {
    return "PosOrderDiscountReverseContinuationRuntimeRequest { Command = [PROTECTED], Authority = [REDACTED], Evidence = [PROTECTED] }}";
  }
}
