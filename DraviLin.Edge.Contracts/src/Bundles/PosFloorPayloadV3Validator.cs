/*
 * Turns canonical UTF-8 JSON into a PosFloorPayloadV3. It first runs the size check shared with
 * the V1 floor validator. It then passes the scope accessors and the V1 financial-shape check to
 * the generic bundle parser, which compares the scope with the expected business, user-scope hash
 * and role version.
 */
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Bundles;

public static class PosFloorPayloadV3Validator
{
    public static PosFloorPayloadV3 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        PosFloorPayloadV1Validator.EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        return PosBundlePayloadParserV1.ParseAndValidate<PosFloorPayloadV3>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            payload => payload.Scope.BusinessId,
            payload => payload.Scope.UserScopeSha256,
            payload => payload.Scope.RoleVersion,
            PosFloorPayloadV1Validator.ValidateRequiredFinancialShape);
    }
}
