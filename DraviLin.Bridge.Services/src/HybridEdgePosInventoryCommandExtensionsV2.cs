/*
 * Reads the item kind from a typed POS command by parsing its canonical UTF-8 payload as an
 * inventory stock-mutation payload, and zeroes the payload buffer whether parsing succeeds or
 * throws.
 */
using System.Security.Cryptography;

using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosInventoryCommandExtensionsV2
{
    internal static string GetCanonicalInventoryItemKind(this HybridEdgeTypedPosCommandV2 command) {
        byte[] payload = command.GetCanonicalPayloadJsonUtf8();
        try {
            return HybridEdgePosInventoryStockMutationPayloadV1.Parse(payload).ItemKind;
        } finally {
            CryptographicOperations.ZeroMemory(payload);
        }
    }
}
