/*
 * Sends customer commands from a terminal to /local-node/operations and checks that the node's own
 * reads reflect them before the cloud does. ServeCustomerInputs serves a bootstrap with customer
 * management switched on and a signed customer read holding a single customer, with an optional
 * account ledger. Envelope wraps a payload in the canonical operational envelope for that
 * customer. The card test stubs the cloud's customer-cards answer and runs one guest-follower pass
 * before sending an edit; the cash test opens a shift before posting a cash debit. Both tests
 * resend their command until it answers 202 Accepted, at most 50 extra times.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.InventoryCustomers;

/// <summary>
/// Customer commands a terminal sends to /local-node/operations, and what the node shows of them
/// before the cloud has them: the card edit on the card read, and cash taken on an account in the till.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CustomerEditTests
{
    private const string Ayse = "0b6f3c52-7e0a-4f8e-9d3c-1a2b3c4d5e6f";
    /// <summary>
    /// The card read filtered to Ayse's sync id.
    /// </summary>
    private const string CardPath = "/local-node/hybrid-edge/customers/card?customerSyncId=" + Ayse;

    [Fact]
    public async Task AcceptedCardEditIsShownOnTheCardReadUntilTheCloudHasIt()
    {
        // The stub answers only the customer-cards path, with CardsCopy; for any other request it
        // returns null.
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == "/api/v1/hybrid-edge/local-current/customer-cards" ? (HttpStatusCode.OK, CardsCopy()) : null);
        var terminal = await node.LeaseAsync();
        ServeCustomerInputs(node, terminal);
        await node.HoldWriterAuthorityAsync();
        await node.Services.GetRequiredService<BridgeGuestServiceFollower>().DispatchOnceAsync(CancellationToken.None);
        // Edit at revision 2, the revision both the served read and the cloud copy hold, setting
        // birth day 12 and month 9 against the cloud copy's month 4.
        var edit = new HybridEdgePosCustomerUpdateCommandV1(
            Ayse, 2, "Ayşe Yılmaz", "05551112233", null!, null!, null!, true,
            new HybridEdgePosCustomerCardV1(12, 9, null, true, null!, HybridEdgePosCustomerCardV1.ClearTaxNumber, null, null, null, null, null));
        using var payload = JsonDocument.Parse(edit.CreateCanonicalPayload());
        // Base version 2 matches the customer's current revision.
        var operation = Envelope(node, terminal, "customer.updated", "pos-customer-update-kernel-v1", 2, payload.RootElement);

        // The first send may find the command's lease not yet held: the node fetches it and the
        // terminal sends again (bounded).
        var updated = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, operation);
        // Any status other than 202 is retried, 100 ms apart; the assertion below reports the last
        // body if the command was never accepted.
        for (var attempt = 0; attempt < 50 && updated.Status != HttpStatusCode.Accepted; attempt++)
        {
            await Task.Delay(100);
            updated = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, operation);
        }

        var card = await node.SendAsync(HttpMethod.Get, CardPath, terminal);
        Assert.True(updated.Status == HttpStatusCode.Accepted, updated.Body.ToString());
        Assert.Equal(HttpStatusCode.OK, card.Status);
        // The cloud's copy says April; the accepted edit's September is shown.
        Assert.Equal(9, card.Body.GetProperty("card").GetProperty("birthMonth").GetInt32());
    }

    [Fact]
    public async Task CashTakenOnACustomerAccountIsRecordedInTheOpenTill()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // accountLedger adds the open account read, which the balance adjustment relies on.
        ServeCustomerInputs(node, terminal, accountLedger: true);
        await node.HoldWriterAuthorityAsync();
        // The shift opens with a float of 100.
        var opened = await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        // A Debit of 40 paid in Cash against the customer at revision 2.
        using var payload = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            adjustmentType = "Debit", amount = 40m, customerStableSyncId = Ayse, description = "Veresiye",
            expectedCustomerRevision = 2, paymentMethod = "Cash", reference = (string?)null,
        }));
        var collection = Envelope(node, terminal, "customer.balance-adjusted", "pos-customer-balance-adjustment-kernel-v1", 2, payload.RootElement);

        var collected = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, collection);
        for (var attempt = 0; attempt < 50 && collected.Status != HttpStatusCode.Accepted; attempt++)
        {
            await Task.Delay(100);
            collected = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, collection);
        }

        var till = await node.SendAsync(HttpMethod.Get, "/local-node/cash/state", terminal);
        Assert.Equal(HttpStatusCode.OK, opened.Status);
        Assert.True(collected.Status == HttpStatusCode.Accepted, collected.Body.ToString());
        // The drawer expects the opening float and the 40 taken in.
        Assert.Equal(140m, till.Body.GetProperty("openShift").GetProperty("expectedClosingAmount").GetDecimal());
    }

    internal static void ServeCustomerInputs(PairedLocalNode node, LocalNodeTerminal terminal, bool accountLedger = false)
    {
        // An ordinal replace on the raw JSON; it switches the flag only where the text appears in
        // exactly this compact form.
        var bootstrap = PosBundlePayloads.Bootstrap(terminal).GetRawText()
            .Replace("\"customerManagementEnabled\":false", "\"customerManagementEnabled\":true", StringComparison.Ordinal);
        // A fresh bundle id on every call.
        node.Serve("pos-bootstrap-v1", JsonDocument.Parse(bootstrap).RootElement, terminal, "pos-bootstrap-v1-" + Guid.NewGuid().ToString("N"));
        // A signed customer read holding one contact, id 11 at revision 2, with the operational
        // read attached only when accountLedger is set.
        node.Serve("pos-customer-read-v1", new
        {
            contractVersion = 1,
            bundleType = "pos-customer-read-v1",
            scope = new
            {
                businessId = PairedLocalNode.BusinessId,
                branchId = (int?)null,
                userScopeSha256 = EdgeUserScopeV1.ComputeSha256(terminal.UserId),
                roleVersion = PairedLocalNode.RoleVersion,
            },
            capturedAtUtc = Canonical(DateTimeOffset.UtcNow.AddSeconds(-5)),
            resources = new[]
            {
                new
                {
                    name = "customerContacts",
                    data = new
                    {
                        contractVersion = 1,
                        businessId = PairedLocalNode.BusinessId,
                        contacts = new[]
                        {
                            new
                            {
                                id = 11, customerStableSyncId = Ayse, businessId = PairedLocalNode.BusinessId, name = "Ayşe Yılmaz",
                                phone = "05551112233", email = (string?)null, address = (string?)null, isActive = true,
                                createdAtUtc = Canonical(DateTimeOffset.UtcNow.AddDays(-3)), updatedAtUtc = (string?)null, hybridEdgeRevision = 2L,
                            },
                        },
                        operationalRead = accountLedger ? AccountLedger() : null,
                    },
                },
            },
        }, terminal, "pos-customer-read-v1-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>A customer command as a terminal sends it: its canonical operational envelope.</summary>
    internal static string Envelope(
        PairedLocalNode node, LocalNodeTerminal terminal, string type, string engineVersion, long baseVersion, JsonElement payload)
    {
        var operationId = Guid.NewGuid().ToString("D");
        // Every envelope built here targets the customer entity Ayse with contract and schema
        // version 1; the caller chooses the command type, engine version, base version and
        // payload.
        var envelope = HybridEdgeOperationalCommandEnvelope.Create(
            type, 1, 1, engineVersion, operationId, Guid.NewGuid().ToString("D"), "customer", Ayse, baseVersion,
            new HybridEdgeOperationalActorBinding(
                PairedLocalNode.BusinessId, null, node.NodeId, terminal.DeviceId, terminal.UserId.ToString("D"), PairedLocalNode.RoleVersion),
            HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.CreateBinding(),
            [],
            DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            payload);
        // Returned as the UTF-8 string of the canonical JSON, the form sent to the node.
        return System.Text.Encoding.UTF8.GetString(envelope.GetCanonicalJsonUtf8());
    }

    /// <summary>Ayşe's open account as the cloud read it: 100 owed, no transactions on the page.</summary>
    private static object AccountLedger()
    {
        // Wraps a body as a recorded 200 answer under its request key.
        object Response(string key, object body) => new { requestKey = key, status = 200, headers = new { }, body };
        return new
        {
            contractVersion = 1,
            businessId = PairedLocalNode.BusinessId,
            capturedAtUtc = Canonical(DateTimeOffset.UtcNow.AddSeconds(-5)),
            customers = new[]
            {
                new
                {
                    // Customer id 11 matches the contact id and the request keys below, and
                    // revision 2 matches the contact's hybridEdgeRevision.
                    customerId = 11, customerStableSyncId = Ayse, customerRevision = 2L, accountTransactionCount = 0,
                    latestAccountTransactionId = (long?)null, latestAccountTransactionAtUtc = (string?)null, accountLedgerIncluded = true,
                    loyaltyTransactionCount = 0, latestLoyaltyTransactionId = (long?)null, latestLoyaltyTransactionAtUtc = (string?)null,
                    loyaltyLedgerIncluded = false, storeCreditLedgerIncluded = false,
                },
            },
            giftCardReadIncluded = false,
            giftCards = Array.Empty<object>(),
            loyaltyReadIncluded = false,
            storeCreditReadIncluded = false,
            storeCredit = (object?)null,
            responses = new
            {
                contractVersion = 1,
                responses = new[]
                {
                    Response(PosCustomerOperationalReadPayloadV1.CustomerDetailRequestKey(11), new
                    {
                        id = 11, syncId = Ayse, businessId = PairedLocalNode.BusinessId, balance = 100m, isOpenAccount = true,
                        maxDebtLimit = 500m, hybridEdgeRevision = 2L,
                    }),
                    Response(PosCustomerOperationalReadPayloadV1.CustomerTransactionsRequestKey(11), Array.Empty<object>()),
                    Response(PosCustomerOperationalReadPayloadV1.CustomerListRequestKey, Array.Empty<object>()),
                },
            },
        };
    }

    /// <summary>
    /// UTC with seven fractional digits and a trailing Z under the invariant culture, e.g.
    /// 2:05:09.1234567 PM +03:00 becomes 11:05:09.1234567Z on the same day.
    /// </summary>
    private static string Canonical(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The cloud's copy of the customer cards: Ayşe's card at revision 2, born in April.</summary>
    private static object CardsCopy() => new
    {
        contractVersion = 1,
        businessId = PairedLocalNode.BusinessId,
        capturedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1),
        isComplete = true,
        sealKey = new { keyId = "0123456789abcdef", subjectPublicKeyInfo = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE" },
        customers = new[]
        {
            new
            {
                // Revision 2 with birth day 12 and month 4; the accepted edit changes only the
                // month.
                customerStableSyncId = Ayse, customerId = 11, revision = 2L, birthDay = (int?)12, birthMonth = (int?)4,
                birthYear = (int?)null, marketingConsent = true, marketingConsentAtUtc = (DateTimeOffset?)DateTimeOffset.UtcNow.AddDays(-1),
                invoiceType = (string?)null, taxNumberMasked = (string?)null, taxOffice = (string?)null,
                invoiceTitle = (string?)null, invoiceAddress = (string?)null, addresses = Array.Empty<object>(),
            },
        },
    };
}
