/*
 * Exercises the edge contract types by building each one from fixed values, writing it to
 * canonical JSON bytes, parsing those bytes back and checking that the result matches exactly.
 * Hand-built malformed inputs then show that parsing or validation refuses them. Typed POS
 * commands, customer financial mutations and customer updates are checked for strict member sets
 * and value rules. P-256 signatures are checked for low-S form, and register-open permits, floor
 * reservation lists and session-resume challenges and receipts for byte-exact round trips. Each
 * test class builds its own fixtures through small static factories, and no state is shared
 * between classes.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Tests.EdgeContracts;

/// <summary>
/// Wraps an item-fire payload in a typed command envelope and checks both the envelope and the
/// payload rules.
/// </summary>
public sealed class TypedPosCommandTests
{
    private const string Order = "0b5a3c1e-9d2f-4e6a-8b7c-1d2e3f405162";
    private const string ItemA = "1a2b3c4d-0000-4000-8000-000000000001";
    private const string ItemB = "1a2b3c4d-0000-4000-8000-000000000002";
    /// <summary>
    /// 64 characters, the length of a hex SHA-256 digest; the same value goes into the command and
    /// into every bundle pin.
    /// </summary>
    private static readonly string Scope = new('a', 64);

    /// <summary>
    /// The aggregate id is a parameter, so a test can bind the envelope to one order while the
    /// payload names another.
    /// </summary>
    private static HybridEdgeTypedPosCommandV2 Create(string aggregateId, byte[] payload)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.items-fired", 1, "pos-order-item-fire-kernel-v1");
        // One pin is made per bundle type the registered descriptor requires, so the pin count
        // follows the registry; the round-trip test expects 2.
        var pins = descriptor.RequiredBundleTypes
            .Select(type => new HybridEdgeCommandDispatchBundlePinV2(
                type, 7, null, Scope, 3, "node-1", "device-1", new string('b', 64), "snap-1", new string('c', 64)))
            .ToImmutableArray();
        return HybridEdgeTypedPosCommandV2.Create(
            descriptor, "7f1e2d3c-4b5a-4968-8776-655443322110", "idem-1", 7, null, "node-1", "device-1",
            "2c3d4e5f-0000-4000-8000-00000000000a", Scope, 3, "3d4e5f60-0000-4000-8000-00000000000b", 5,
            new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero), aggregateId, 4, payload, pins);
    }

    [Fact]
    public void ItemFireCommandRoundTripsThroughItsCanonicalBytes()
    {
        var fire = new HybridEdgePosOrderItemFireCommandV1(Order, 4, [ItemA, ItemB]);
        var command = Create(Order, fire.CreateCanonicalPayload());

        // Parsing and then re-serializing must give the same bytes, so the parser keeps every
        // field the canonical writer emits.
        var bytes = command.GetCanonicalJsonUtf8();
        var parsed = HybridEdgeTypedPosCommandV2.Parse(bytes);

        Assert.Equal(bytes, parsed.GetCanonicalJsonUtf8());
        Assert.Equal(2, parsed.BundlePins.Length);
        // The payload pulled back out of the parsed envelope must parse into a record equal to the
        // original.
        Assert.True(HybridEdgePosOrderItemFireCommandV1.TryParse(parsed.GetCanonicalPayloadJsonUtf8(), out var back));
        Assert.Equal(fire, back);
    }

    [Fact]
    public void PayloadForAnotherOrderIsRefused()
    {
        // The payload names ItemA as its order while Create binds the envelope to Order, so
        // creation must throw.
        var fire = new HybridEdgePosOrderItemFireCommandV1(ItemA, 4, [ItemB]);

        var error = Assert.ThrowsAny<ArgumentException>(() => Create(Order, fire.CreateCanonicalPayload()));
        // The text is matched against both messages, because it may sit on the outer or the inner
        // exception; a null inner message adds nothing to the concatenation.
        Assert.Contains("aggregate binding", error.Message + error.InnerException?.Message);
    }

    /// <summary>
    /// Each row changes a valid payload in one way: item ids out of ascending order, a duplicated
    /// item, an empty line list, an expected version of 0, an upper-case GUID, or an unknown
    /// member.
    /// </summary>
    [Theory]
    [InlineData("{\"expectedOrderVersion\":4,\"lines\":[{\"orderItemSyncId\":\"" + ItemB + "\"},{\"orderItemSyncId\":\"" + ItemA + "\"}],\"orderSyncId\":\"" + Order + "\"}")]
    [InlineData("{\"expectedOrderVersion\":4,\"lines\":[{\"orderItemSyncId\":\"" + ItemA + "\"},{\"orderItemSyncId\":\"" + ItemA + "\"}],\"orderSyncId\":\"" + Order + "\"}")]
    [InlineData("{\"expectedOrderVersion\":4,\"lines\":[],\"orderSyncId\":\"" + Order + "\"}")]
    [InlineData("{\"expectedOrderVersion\":0,\"lines\":[{\"orderItemSyncId\":\"" + ItemA + "\"}],\"orderSyncId\":\"" + Order + "\"}")]
    [InlineData("{\"expectedOrderVersion\":4,\"lines\":[{\"orderItemSyncId\":\"1A2B3C4D-0000-4000-8000-000000000001\"}],\"orderSyncId\":\"" + Order + "\"}")]
    [InlineData("{\"expectedOrderVersion\":4,\"extra\":1,\"lines\":[{\"orderItemSyncId\":\"" + ItemA + "\"}],\"orderSyncId\":\"" + Order + "\"}")]
    public void ItemFirePayloadRefusesUnsortedEmptyNonCanonicalOrExtraFields(string json)
    {
        // A refusal is reported by returning false with a null result, not by throwing.
        Assert.False(HybridEdgePosOrderItemFireCommandV1.TryParse(Encoding.UTF8.GetBytes(json), out var command));
        Assert.Null(command);
    }
}

public sealed class CustomerFinancialMutationTests
{
    private const string Order = "0b5a3c1e-9d2f-4e6a-8b7c-1d2e3f405162";
    private const string Customer = "4e5f6071-0000-4000-8000-00000000000c";

    /// <summary>
    /// With the defaults, the resulting balance 35.5 is 25.5 plus the amount 10; tests vary single
    /// members from this baseline with 'with'.
    /// </summary>
    private static HybridEdgeCustomerFinancialMutationV1 Credit(decimal resultingBalance = 35.5m) => new(
        12, Customer, 3, 10m, true, 4, resultingBalance, 25.5m, "credit", "OrderTransfer",
        "7f1e2d3c-4b5a-4968-8776-655443322110");

    [Fact]
    public void TransferCommandWithMutationRoundTripsAndStaysCanonical()
    {
        var command = new HybridEdgePosOrderCustomerAccountTransferCommandV1(
            Order, 2, Customer, null, 25.5m, null, Credit());

        var payload = command.CreateCanonicalPayload();
        using var document = JsonDocument.Parse(payload);

        Assert.True(HybridEdgePosOrderCustomerAccountTransferCommandV1.TryParse(document.RootElement, out var parsed));
        Assert.Equal(command, parsed);
        // The parsed command must re-serialize to the same bytes, not just compare equal.
        Assert.Equal(payload, parsed!.CreateCanonicalPayload());
        // The mutation must also bind exactly to its parsed counterpart.
        Assert.True(command.CustomerFinancialMutation!.HasExactResultBinding(parsed.CustomerFinancialMutation));
    }

    [Fact]
    public void ValidateRefusesWrongResultKindPairAndRevisionStep()
    {
        // A balance one cent off 35.5 is refused, and so is a resulting revision of 5 in place of
        // 4, and an amount of 0.001. A debit is refused under OrderTransfer yet accepted with the
        // same values under OrderTransferReversal, so the adjustment kind has to suit the
        // transaction type.
        Assert.Throws<ArgumentException>(() => Credit(resultingBalance: 35.49m).Validate());
        Assert.Throws<ArgumentException>(() => (Credit() with { AdjustmentKind = "debit", ResultingBalance = -15.5m }).Validate());
        Assert.Throws<ArgumentException>(() => (Credit() with { ResultingCustomerRevision = 5 }).Validate());
        Assert.Throws<ArgumentException>(() => (Credit() with { Amount = 0.001m }).Validate());
        (Credit() with { TransactionType = "OrderTransferReversal", AdjustmentKind = "debit", ResultingBalance = -15.5m }).Validate();
    }

    [Fact]
    public void TryParseRefusesUnknownOrMissingMembers()
    {
        // The canonical JSON is written once and the bad variants are made by editing its text.
        // Insert(1) puts an extra member right after the opening brace. The Replace relies on
        // customerId not being the last member; if the text were absent, the "missing" document
        // would equal the exact one and the assertion would fail.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) Credit().WriteCanonicalValue(writer);
        var json = Encoding.UTF8.GetString(stream.ToArray());

        using (var exact = JsonDocument.Parse(json))
            Assert.True(HybridEdgeCustomerFinancialMutationV1.TryParse(exact.RootElement, out _));
        using (var extra = JsonDocument.Parse(json.Insert(1, "\"extra\":1,")))
            Assert.False(HybridEdgeCustomerFinancialMutationV1.TryParse(extra.RootElement, out _));
        using (var missing = JsonDocument.Parse(json.Replace("\"customerId\":12,", "")))
            Assert.False(HybridEdgeCustomerFinancialMutationV1.TryParse(missing.RootElement, out _));
    }
}

public sealed class CustomerCommandTests
{
    [Fact]
    public void CustomerUpdateContactShapeRoundTrips()
    {
        // Card and addresses are passed as null, and the parsed command must keep them null.
        var command = new HybridEdgePosCustomerUpdateCommandV1(
            "4e5f6071-0000-4000-8000-00000000000c", 3, "Ayşe Yılmaz", "5551112233", "ayse@example.com",
            null!, null!, true);
        using var document = JsonDocument.Parse(command.CreateCanonicalPayload());

        Assert.True(HybridEdgePosCustomerUpdateCommandV1.TryParse(document.RootElement, out var parsed));
        Assert.Equal(command.Name, parsed!.Name);
        Assert.Equal(command.ExpectedCustomerRevision, parsed.ExpectedCustomerRevision);
        Assert.Null(parsed.Card);
        Assert.Null(parsed.Addresses);
    }

    [Fact]
    public void CustomerUpdateRefusesPaddedNameAndZeroRevision()
    {
        // Member names are in alphabetical order, and REV and NAME are placeholders; each document
        // below changes one of them from the valid form.
        const string Template =
            "{\"address\":null,\"customerStableSyncId\":\"4e5f6071-0000-4000-8000-00000000000c\",\"email\":null," +
            "\"expectedCustomerRevision\":REV,\"isActive\":true,\"name\":\"NAME\",\"notes\":null,\"phone\":null}";
        using var padded = JsonDocument.Parse(Template.Replace("REV", "3").Replace("NAME", " Ayşe "));
        using var zero = JsonDocument.Parse(Template.Replace("REV", "0").Replace("NAME", "Ayşe"));
        using var valid = JsonDocument.Parse(Template.Replace("REV", "3").Replace("NAME", "Ayşe"));

        // A name with surrounding spaces and an expected revision of 0 are both refused, while the
        // same document with a trimmed name and revision 3 is accepted.
        Assert.False(HybridEdgePosCustomerUpdateCommandV1.TryParse(padded.RootElement, out _));
        Assert.False(HybridEdgePosCustomerUpdateCommandV1.TryParse(zero.RootElement, out _));
        Assert.True(HybridEdgePosCustomerUpdateCommandV1.TryParse(valid.RootElement, out _));
    }
}

public sealed class P256LowSSignatureTests
{
    /// <summary>
    /// Used as the curve order n; the leading 0 stops HexNumber parsing from reading the top set
    /// bit as a negative sign.
    /// </summary>
    private static readonly BigInteger Order = BigInteger.Parse(
        "0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
        System.Globalization.NumberStyles.HexNumber);

    [Fact]
    public void HighSSignatureIsNormalizedToTheVerifyingLowSForm()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var hash = SHA256.HashData("register-open"u8);
        // The signature is normalized first, so low holds the low-S form whichever S the platform
        // produced.
        var low = P256LowSSignature.Normalize(key.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var s = new BigInteger(low.AsSpan(32), isUnsigned: true, isBigEndian: true);
        // n - s is the other valid S for the same signature; ToByteArray drops leading zero bytes,
        // so it is padded back to 32.
        var high = low[..32].Concat(PadTo32((Order - s).ToByteArray(isUnsigned: true, isBigEndian: true))).ToArray();

        Assert.True(P256LowSSignature.IsCanonical(low));
        Assert.False(P256LowSSignature.IsCanonical(high));
        Assert.Equal(low, P256LowSSignature.Normalize(high));
        // The platform verifier accepts the high-S form, so canonical form has to be checked
        // separately with IsCanonical.
        Assert.True(key.VerifyHash(hash, high, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.Equal(low, P256LowSSignature.DecodeBase64Url(P256LowSSignature.EncodeBase64Url(low)));
        // Encoding refuses a non-canonical signature instead of normalizing it.
        Assert.Throws<ArgumentException>(() => P256LowSSignature.EncodeBase64Url(high));
    }

    [Fact]
    public void ZeroOrOutOfRangeScalarsAreNotSignatures()
    {
        var order = PadTo32(Order.ToByteArray(isUnsigned: true, isBigEndian: true));
        var one = new byte[32];
        one[31] = 1;

        // An all-zero signature and one with r equal to n are refused, while r = s = 1, the
        // smallest scalars, is canonical.
        Assert.False(P256LowSSignature.IsCanonical(new byte[64]));
        Assert.False(P256LowSSignature.IsCanonical(order.Concat(one).ToArray()));
        Assert.True(P256LowSSignature.IsCanonical(one.Concat(one).ToArray()));
        // An S equal to n throws rather than being mapped to n - n, which would be 0.
        Assert.Throws<ArgumentException>(() => P256LowSSignature.Normalize(one.Concat(order).ToArray()));
    }

    /// <summary>
    /// Left-pads big-endian bytes with zeros; the inputs here are never longer than 32 bytes.
    /// </summary>
    private static byte[] PadTo32(byte[] value) => new byte[32 - value.Length].Concat(value).ToArray();
}

public sealed class RegisterOpenPermitTests
{
    /// <summary>
    /// Not-before is one hour after issue, and expiry comes 'hours' after issue.
    /// </summary>
    private static FullOfflineRegisterOpenPermitV2 Permit(int hours = 8)
    {
        var issued = new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
        var scope = new FullOfflineRegisterOpenAuthorityScopeV1(
            7, Guid.Parse("2c3d4e5f-0000-4000-8000-00000000000a"), "node-1", "device-1",
            Guid.Parse("3d4e5f60-0000-4000-8000-00000000000b"), Guid.Parse("4e5f6071-0000-4000-8000-00000000000c"),
            Guid.Parse("5f607182-0000-4000-8000-00000000000d"), 3, Guid.Parse("60718293-0000-4000-8000-00000000000e"),
            Guid.Parse("718293a4-0000-4000-8000-00000000000f"), 11, 0, 2, "HybridEdgePosBranchOperationsCurrent",
            new string('d', 64));
        return new FullOfflineRegisterOpenPermitV2(
            Guid.Parse("8293a4b5-0000-4000-8000-000000000010"), 1, Guid.Parse("93a4b5c6-0000-4000-8000-000000000011"),
            scope, Guid.Parse("a4b5c6d7-0000-4000-8000-000000000012"), 11, new string('e', 64), new string('f', 64),
            issued, issued.AddHours(1), issued.AddHours(hours), new string('1', 64));
    }

    [Fact]
    public void PermitParsesOnlyItsOwnCanonicalBytes()
    {
        var permit = Permit();
        var bytes = permit.GetCanonicalJsonUtf8();
        var parsed = FullOfflineRegisterOpenPermitV2.Parse(bytes);

        Assert.Equal(permit.ComputeCanonicalSha256(), parsed.ComputeCanonicalSha256());
        Assert.Equal(permit.GetSignatureInput(), parsed.GetSignatureInput());
        // The permit is current at not-before but not at issue time or at expiry, so the window
        // includes its start and excludes its end.
        Assert.True(parsed.IsCurrentFor(permit.Scope, permit.NotBeforeUtc));
        Assert.False(parsed.IsCurrentFor(permit.Scope, permit.IssuedAtUtc));
        Assert.False(parsed.IsCurrentFor(permit.Scope, permit.ExpiresAtUtc));
        // A single leading space makes Parse throw, so only the exact canonical bytes are
        // accepted.
        Assert.Throws<InvalidDataException>(() => FullOfflineRegisterOpenPermitV2.Parse(
            Encoding.UTF8.GetBytes(" " + Encoding.UTF8.GetString(bytes))));
    }

    [Fact]
    public void PermitLongerThanADayIsRefused()
    {
        // A lifetime of 25 hours from issue is refused in the constructor, while the default 8
        // hours passes.
        Assert.Throws<ArgumentException>(() => Permit(hours: 25));
    }
}

public sealed class GuestServiceContractTests
{
    /// <summary>
    /// CAPTURED is a placeholder that each test replaces with a capture time.
    /// </summary>
    private const string Json =
        "{\"contractVersion\":1,\"businessId\":7,\"capturedAtUtc\":\"CAPTURED\",\"windowEndUtc\":\"2025-03-01T12:00:00+00:00\"," +
        "\"aheadMinutes\":120,\"lateMinutes\":30,\"reservations\":[{\"id\":4,\"tableId\":9," +
        "\"startTimeUtc\":\"2025-03-01T11:00:00+00:00\",\"endTimeUtc\":\"2025-03-01T12:00:00+00:00\"," +
        "\"guestName\":\"Deniz\",\"guestCount\":4,\"status\":\"Confirmed\",\"note\":null}]}";

    [Fact]
    public void FloorReservationsParseAndRoundTrip()
    {
        var response = HybridEdgeLocalCurrentFloorReservationsResponseV1.Parse(
            Encoding.UTF8.GetBytes(Json.Replace("CAPTURED", "2025-03-01T10:00:00+00:00")));

        Assert.Single(response.Reservations);
        var again = HybridEdgeLocalCurrentFloorReservationsResponseV1.Parse(response.ToJsonUtf8());
        Assert.Equal(response.Reservations[0], again.Reservations[0]);
        // The seat path is built from the reservation id.
        Assert.Equal("/api/v1/hybrid-edge/local-current/floor-reservations/4/seat",
            HybridEdgeLocalCurrentGuestServiceContractV1.FloorReservationSeatPath(4));
    }

    [Fact]
    public void NonUtcCaptureTimeRejectsTheWholeList()
    {
        // This value names the same instant as the accepted one but with a +03:00 offset, and the
        // whole response is refused, so the offset itself must be zero.
        Assert.Throws<InvalidDataException>(() => HybridEdgeLocalCurrentFloorReservationsResponseV1.Parse(
            Encoding.UTF8.GetBytes(Json.Replace("CAPTURED", "2025-03-01T13:00:00+03:00"))));
    }
}

public sealed class SessionResumeContractTests
{
    [Fact]
    public void ChallengeAndCompletionReceiptParseFromTheirOwnCanonicalBytes()
    {
        // The server key signs and verifies the challenge and the receipt; oldKey only makes and
        // checks the possession proof.
        using var server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var oldKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var descriptor = new HybridEdgeBridgeSessionResumeDescriptorV1(
            7, "node-1", Guid.Parse("2c3d4e5f-0000-4000-8000-00000000000a"),
            Guid.Parse("3d4e5f60-0000-4000-8000-00000000000b"), 2, new string('a', 64), new string('b', 64));
        Guid recovery = Guid.Parse("4e5f6071-0000-4000-8000-00000000000c"),
            pairing = Guid.Parse("5f607182-0000-4000-8000-00000000000d"),
            challengeId = Guid.Parse("60718293-0000-4000-8000-00000000000e");
        var issued = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

        var challenge = HybridEdgeBridgeSessionResumeChallengeV1.Issue(recovery, pairing, challengeId, descriptor,
            new string('c', 64), "bm9uY2Utbm9uY2Utbm9uY2U", issued, issued, issued.AddMinutes(2), server);
        var parsed = HybridEdgeBridgeSessionResumeChallengeV1.ParseAndVerify(challenge.GetCanonicalJsonUtf8(), server);
        // The proof is signed over the parsed challenge and must verify with the same old key.
        Assert.True(parsed.VerifyOldKeyProof(HybridEdgeBridgeSessionResumeChallengeV1.SignOldKeyProof(parsed, oldKey), oldKey));

        var receipt = HybridEdgeBridgeSessionResumeCompletionReceiptV1.Issue(recovery, pairing, challengeId, descriptor,
            new string('c', 64), issued.AddMinutes(1), server);
        // Issued one minute after issue time; the parsed and verified receipt must hash the same
        // as the issued one.
        Assert.Equal(receipt.ComputeCanonicalSha256(), HybridEdgeBridgeSessionResumeCompletionReceiptV1
            .ParseAndVerify(receipt.GetCanonicalJsonUtf8(), server).ComputeCanonicalSha256());
    }
}
