/*
 * Carries a typed validation failure alongside the usual ArgumentException message and parameter
 * name, and turns that failure into a stable snake_case detail code. Because the class derives
 * from ArgumentException, handlers that catch ArgumentException also receive it, and they can read
 * Failure or DetailCode to tell one rejection from another.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Operasyon talebi yerel şema validasyonundan geçmezse fırlatılır.
/// </summary>
public sealed class LocalNodeOperationValidationException : ArgumentException
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can raise this exception. When
    /// parameterName is left null, the base ArgumentException carries no ParamName.
    /// </summary>
    internal LocalNodeOperationValidationException(
        LocalNodeOperationValidationFailure failure,
        string message,
        string? parameterName = null)
        : base(message, parameterName)
    {
        Failure = failure;
    }

    /// <summary>
    /// Set once in the constructor and read-only afterwards, so DetailCode always reflects the
    /// failure the exception was thrown with.
    /// </summary>
    public LocalNodeOperationValidationFailure Failure { get; }

    /// <summary>
    /// Each listed enum member maps to its own code; for example, CashShiftRequired yields
    /// "cash_shift_required". Any value without an arm, such as an undefined integer cast to the
    /// enum, falls to the discard arm. That arm returns the same generic
    /// "operation_request_invalid" that OperationRequestInvalid itself maps to.
    /// </summary>
    public string DetailCode => Failure switch
    {
        LocalNodeOperationValidationFailure.OperationRequestInvalid => "operation_request_invalid",
        LocalNodeOperationValidationFailure.OperationRetired => "operation_retired",
        LocalNodeOperationValidationFailure.CashShiftRequired => "cash_shift_required",
        LocalNodeOperationValidationFailure.OrderCustomerBindingOrderIdentityInvalid
            => "order_customer_binding_order_identity_invalid",
        LocalNodeOperationValidationFailure.OrderCustomerBindingRequiredFieldsMissing
            => "order_customer_binding_required_fields_missing",
        LocalNodeOperationValidationFailure.OrderCustomerBindingCustomerIdInvalid
            => "order_customer_binding_customer_id_invalid",
        LocalNodeOperationValidationFailure.OrderCustomerBindingCustomerSyncIdInvalid
            => "order_customer_binding_customer_sync_id_invalid",
        LocalNodeOperationValidationFailure.OrderCustomerBindingPetRecordIdInvalid
            => "order_customer_binding_pet_record_id_invalid",
        LocalNodeOperationValidationFailure.OrderCustomerBindingPetRecordSyncIdInvalid
            => "order_customer_binding_pet_record_sync_id_invalid",
        LocalNodeOperationValidationFailure.OrderCustomerBindingCustomerNameInvalid
            => "order_customer_binding_customer_name_invalid",
        LocalNodeOperationValidationFailure.OrderCustomerBindingCustomerNameTooLong
            => "order_customer_binding_customer_name_too_long",
        LocalNodeOperationValidationFailure.OrderCustomerBindingCustomerPhoneInvalid
            => "order_customer_binding_customer_phone_invalid",
        LocalNodeOperationValidationFailure.OrderCustomerBindingCustomerPhoneTooLong
            => "order_customer_binding_customer_phone_too_long",
        LocalNodeOperationValidationFailure.OrderCustomerBindingPetRequiresCustomer
            => "order_customer_binding_pet_requires_customer",
        LocalNodeOperationValidationFailure.OrderCustomerBindingEnvelopeIdentityMismatch
            => "order_customer_binding_envelope_identity_mismatch",
        LocalNodeOperationValidationFailure.OrderCustomerBindingOrderSnapshotMissing
            => "order_customer_binding_order_snapshot_missing",
        LocalNodeOperationValidationFailure.OrderCustomerBindingCustomerSnapshotMissingOrInactive
            => "order_customer_binding_customer_snapshot_missing_or_inactive",
        LocalNodeOperationValidationFailure.OrderCustomerBindingPetSnapshotMissingOrInactive
            => "order_customer_binding_pet_snapshot_missing_or_inactive",
        _ => "operation_request_invalid"
    };
}
