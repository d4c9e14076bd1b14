/*
 * Adds to the local current-order store a nested record pairing an order item's stable sync id
 * with a tax percentage, alongside a partial declaration of the TaxRateRecord type.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.Shared.Helpers;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore
    : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    private sealed partial record TaxRateRecord;

    /// <summary>
    /// As a positional record, entries with the same item id and percentage compare equal, so
    /// duplicates collapse in sets or dictionaries.
    /// </summary>
    private sealed record TaxRateEntry(string OrderItemStableSyncId, decimal TaxPercentage);
}
