/*
 * The deterministic helpers are pinned by exact output and by refusal. Each case feeds fixed input
 * and asserts the same output every time, or an exception or false result where the input is
 * empty, oversized, not in canonical form or in the wrong time zone.
 */
using System.Text;
using DraviLin.Determinism;

namespace DraviLin.Tests.Determinism;

public sealed class DeterministicUuidV8Tests
{
    [Fact]
    public void SameInputGivesSameVersion8Uuid_AndDomainsSeparate()
    {
        var payload = "order-1"u8.ToArray();
        var first = DeterministicUuidV8.Create("test.domain/v1", payload);

        Assert.Equal(first, DeterministicUuidV8.Create("test.domain/v1", payload));
        // The same payload under another domain gives another UUID, so the domain takes part in
        // the derivation.
        Assert.NotEqual(first, DeterministicUuidV8.Create("test.other/v1", payload));
        var text = first.ToString("D");
        // In the "D" text form, index 14 is the RFC version nibble and index 19 carries the
        // variant bits, which here must be 8, 9, a or b.
        Assert.Equal('8', text[14]);
        Assert.Contains(text[19], "89ab");
    }

    [Fact]
    public void RefusesEmptyOrOversizeDomainAndOversizePayload()
    {
        // ThrowsAny also accepts subclasses of ArgumentException for the empty domain, while both
        // size limits must throw exactly ArgumentException.
        Assert.ThrowsAny<ArgumentException>(() => DeterministicUuidV8.Create("", "x"u8));
        Assert.Throws<ArgumentException>(() => DeterministicUuidV8.Create(
            new string('d', DeterministicUuidV8.MaxDomainUtf8Bytes + 1), "x"u8));
        Assert.Throws<ArgumentException>(() => DeterministicUuidV8.Create(
            "test.domain/v1", new byte[DeterministicUuidV8.MaxPayloadBytes + 1]));
    }
}

public sealed class OrderRefundPaymentAllocationIdentityTests
{
    private const string Refund = "0b5a3c1e-9d2f-4e6a-8b7c-1d2e3f405162";
    private const string Source = "7f1e2d3c-4b5a-4968-8776-655443322110";

    [Fact]
    public void DeriveIsStableAndTryDeriveAgrees()
    {
        var derived = OrderRefundPaymentAllocationIdentityV1.Derive(Refund, Source);

        Assert.True(OrderRefundPaymentAllocationIdentityV1.IsCanonicalGuid(derived));
        Assert.Equal(derived, OrderRefundPaymentAllocationIdentityV1.Derive(Refund, Source));
        // Swapping refund and source gives a different id, so argument order is part of the
        // identity.
        Assert.NotEqual(derived, OrderRefundPaymentAllocationIdentityV1.Derive(Source, Refund));
        Assert.True(OrderRefundPaymentAllocationIdentityV1.TryDerive(Refund, Source, out var tried));
        Assert.Equal(derived, tried);
    }

    [Fact]
    public void TryDeriveRefusesNonCanonicalSourceWhereDeriveThrows()
    {
        // The uppercase form still parses as a GUID but is not the canonical lowercase text that
        // TryDerive requires.
        var upper = Source.ToUpperInvariant();

        Assert.False(OrderRefundPaymentAllocationIdentityV1.TryDerive(Refund, upper, out var operationId));
        Assert.Equal(string.Empty, operationId);
        Assert.Throws<ArgumentException>(() => OrderRefundPaymentAllocationIdentityV1.Derive(Refund, upper));
    }

    [Fact]
    public void ResolveKeepsCanonicalGuidsAndHashesExactText()
    {
        Assert.True(OrderRefundPaymentAllocationIdentityV1.TryResolveRefundOperationId(Refund, out var same));
        Assert.Equal(Refund, same);

        // Text that is not a GUID is hashed into a canonical GUID, and the same text gives the
        // same id.
        Assert.True(OrderRefundPaymentAllocationIdentityV1.TryResolveRefundOperationId("refund-42", out var hashed));
        Assert.True(OrderRefundPaymentAllocationIdentityV1.IsCanonicalGuid(hashed));
        Assert.True(OrderRefundPaymentAllocationIdentityV1.TryResolveRefundOperationId("refund-42", out var again));
        Assert.Equal(hashed, again);
    }

    /// <summary>
    /// Each case is refused: empty text, a leading space, a control character, a braced uppercase
    /// GUID and a decomposed accented letter.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(" refund-42")]
    [InlineData("refund\n42")]
    [InlineData("{0B5A3C1E-9D2F-4E6A-8B7C-1D2E3F405162}")]
    [InlineData("e\u0301")]
    public void ResolveRefusesInexactText(string value)
    {
        Assert.False(OrderRefundPaymentAllocationIdentityV1.TryResolveRefundOperationId(value, out _));
    }

    [Fact]
    public void ResolveRefusesTextLongerThanTheLimit()
    {
        var text = new string('r', OrderRefundPaymentAllocationIdentityV1.MaximumRefundSourceOperationIdLength + 1);
        Assert.False(OrderRefundPaymentAllocationIdentityV1.TryResolveRefundOperationId(text, out _));
    }

    [Fact]
    public void LegacyIdentityIsAcceptedOnlyBeforeTheCutoverInUtc()
    {
        var expected = OrderRefundPaymentAllocationIdentityV1.Derive(Refund, Source);
        var cutover = OrderRefundPaymentAllocationIdentityV1.LegacyAllocationIdentityCutoverUtc;
        var before = cutover.AddSeconds(-1);

        // A stored id equal to the derived one passes even a day after the cutover.
        Assert.True(OrderRefundPaymentAllocationIdentityV1.HasExactOrBoundedLegacyAllocationIdentity(expected, "src", expected, cutover.AddDays(1)));
        // Before the cutover, a stored id equal to the source, or one that is null, passes as the
        // bounded legacy form.
        Assert.True(OrderRefundPaymentAllocationIdentityV1.HasExactOrBoundedLegacyAllocationIdentity("src", "src", expected, before));
        Assert.True(OrderRefundPaymentAllocationIdentityV1.HasExactOrBoundedLegacyAllocationIdentity(null!, "src", expected, before));
        // The instant of the cutover itself is refused, so the legacy window ends just before it.
        Assert.False(OrderRefundPaymentAllocationIdentityV1.HasExactOrBoundedLegacyAllocationIdentity("src", "src", expected, cutover));
        Assert.False(OrderRefundPaymentAllocationIdentityV1.HasExactOrBoundedLegacyAllocationIdentity("other", "src", expected, before));
        Assert.False(OrderRefundPaymentAllocationIdentityV1.HasExactOrBoundedLegacyAllocationIdentity(
            "src", "src", expected, DateTime.SpecifyKind(before, DateTimeKind.Local)));
        // An expected value that is not a GUID is refused even inside the legacy window.
        Assert.False(OrderRefundPaymentAllocationIdentityV1.HasExactOrBoundedLegacyAllocationIdentity("x", "x", "not-a-guid", before));
    }
}

public sealed class CanonicalJsonTests
{
    private static string Canonical(string json, CanonicalJsonProfileV1 profile = CanonicalJsonProfileV1.PosKernel)
        => Encoding.UTF8.GetString(CanonicalJsonV1.CanonicalizeToUtf8(json, profile));

    [Theory]
    [InlineData(CanonicalJsonProfileV1.EdgeBundle)]
    [InlineData(CanonicalJsonProfileV1.PosKernel)]
    public void SortsKeysOrdinallyAndWritesPlainNumbers(CanonicalJsonProfileV1 profile)
    {
        // Keys sort by ordinal code: "B" (0x42) before "a" (0x61) before "b". 2.50 becomes 2.5,
        // 1e2 becomes 100, whitespace is dropped and é stays unescaped.
        Assert.Equal(
            "{\"B\":[1,2.5,100],\"a\":{\"x\":null,\"y\":true},\"b\":\"é\"}",
            Canonical("{ \"b\": \"é\", \"a\": {\"y\": true, \"x\": null}, \"B\": [1, 2.50, 1e2] }", profile));
        // ulong.MaxValue comes out digit for digit, so large integers are not rounded through a
        // double.
        Assert.Equal("18446744073709551615", Canonical("18446744073709551615", profile));
    }

    [Theory]
    [InlineData(CanonicalJsonProfileV1.EdgeBundle)]
    [InlineData(CanonicalJsonProfileV1.PosKernel)]
    public void RefusesDuplicateKeysTrailingCommasAndComments(CanonicalJsonProfileV1 profile)
    {
        Assert.Throws<ArgumentException>(() => Canonical("{\"a\":1,\"a\":2}", profile));
        Assert.Throws<ArgumentException>(() => Canonical("[1,]", profile));
        Assert.Throws<ArgumentException>(() => Canonical("[1 /* c */]", profile));
        // Input that is only whitespace has no JSON value and is refused like the malformed cases.
        Assert.Throws<ArgumentException>(() => Canonical("   ", profile));
    }

    [Fact]
    public void OnlyThePosKernelProfileCapsSizeAndRequiresNfc()
    {
        // The quotes add two bytes, so this string is two bytes over the PosKernel cap while
        // EdgeBundle returns it unchanged.
        var large = "\"" + new string('a', CanonicalJsonV1.PosKernelMaxPayloadBytes) + "\"";
        Assert.Throws<ArgumentException>(() => Canonical(large));
        Assert.Equal(large, Canonical(large, CanonicalJsonProfileV1.EdgeBundle));

        // The letter e followed by a combining acute accent is not in NFC form, which only
        // PosKernel refuses.
        const string decomposed = "\"e\u0301\"";
        Assert.Throws<ArgumentException>(() => Canonical(decomposed));
        Assert.Equal(decomposed, Canonical(decomposed, CanonicalJsonProfileV1.EdgeBundle));
    }

    [Fact]
    public void PayloadCarriesCanonicalBytesAndTheirSha256()
    {
        var payload = DeterministicPayloadV1.Create("{\"b\":1,\"a\":2}");

        Assert.Equal("{\"a\":2,\"b\":1}", Encoding.UTF8.GetString(payload.CanonicalUtf8.AsSpan()));
        Assert.Equal(CanonicalJsonV1.ComputeSha256Hex("{\"a\":2,\"b\":1}"u8), payload.Sha256Hex);
        // The hash is 64 lowercase hex characters taken over the sorted canonical bytes, not over
        // the input text.
        Assert.Equal(64, payload.Sha256Hex.Length);
        Assert.Equal(payload.Sha256Hex.ToLowerInvariant(), payload.Sha256Hex);
    }
}

public sealed class DeterministicUtcTimestampTests
{
    [Fact]
    public void FormatsSevenFractionDigitsAndRoundTrips()
    {
        // Seven ticks are 700 ns, which shows up as the seventh fractional digit.
        var value = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero).AddTicks(7);
        var text = DeterministicUtcTimestampV1.Format(value);

        Assert.Equal("2024-01-02T03:04:05.0000007Z", text);
        Assert.Equal(value, DeterministicUtcTimestampV1.Parse(text));
    }

    [Fact]
    public void RefusesOffsetsAndOtherTextForms()
    {
        Assert.Throws<ArgumentException>(() => DeterministicUtcTimestampV1.Format(
            new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromHours(3))));
        // Three fractional digits, a bare "+" offset and a space in place of "T" are each refused;
        // only the exact seven-digit Z form parses.
        Assert.False(DeterministicUtcTimestampV1.TryParse("2024-01-02T03:04:05.000Z", out _));
        Assert.False(DeterministicUtcTimestampV1.TryParse("2024-01-02T03:04:05.0000000+", out _));
        Assert.Throws<FormatException>(() => DeterministicUtcTimestampV1.Parse("2024-01-02 03:04:05.0000000Z"));
    }
}
