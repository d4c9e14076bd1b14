using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using HybridEdgeTransport = DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
}
