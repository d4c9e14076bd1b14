/*
 * Immutable record of one option chosen for an order item, with its price delta.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderItemOption(
    string OptionGroupStableSyncId,
    string OptionStableSyncId,
    string? OptionGroupName,
    string? OptionName,
    decimal PriceDelta);
