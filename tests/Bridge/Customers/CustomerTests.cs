/*
 * Drives customer reads and commands through a paired local node over HTTP, as a POS terminal
 * sends them. Contacts come from a signed customer-read bundle served to the node. Order history
 * and customer cards come from cloud copies that the guest-service follower fetches on
 * DispatchOnceAsync. Customer operations posted to the operations endpoint are checked against the
 * signed bootstrap and customer bundles, a capability lease from the cloud and the shape of the
 * request. A second terminal leased with only CanCreateNewOrder shows what a terminal without
 * customer rights is given.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Customers;

/// <summary>
/// Customer reads and customer commands, sent as a POS terminal sends them to the local node.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class CustomerTests
{
    private const string Contacts = "/local-node/hybrid-edge/customers";
    private const string History = "/local-node/hybrid-edge/customers/order-history";
    /// <summary>
    /// Fixed customer sync ids used in the contacts bundle, the card copy and the history copy, so
    /// reads by id line up across sources. Only the first one has orders, a card and an address.
    /// </summary>
    private static readonly string Ayse = "0b6f3c52-7e0a-4f8e-9d3c-1a2b3c4d5e6f";
    private static readonly string Mehmet = "1c7a4d63-8f1b-4a9f-8e4d-2b3c4d5e6f70";

    [Fact]
    public async Task ContactsAreReadFromTheSignedCustomerBundle()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // Serves the customer bundle for this terminal under the pos-customer-read-v1 type.
        node.Serve("pos-customer-read-v1", CustomerBundle(terminal), terminal);

        // A cold cache answers unavailable and fetches the bundle after answering.
        var (status, body) = await node.SendAsync(HttpMethod.Get, Contacts, terminal);
        // Polls up to 100 times, 100 ms apart, about ten seconds, while the bundle is fetched.
        // Every answer before OK must be 503.
        for (var attempt = 0; status != HttpStatusCode.OK && attempt < 100; attempt++)
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            await Task.Delay(100);
            (status, body) = await node.SendAsync(HttpMethod.Get, Contacts, terminal);
        }

        Assert.Equal(HttpStatusCode.OK, status);
        // Names come back in the order the bundle lists them.
        Assert.Equal(["Ayşe Yılmaz", "Mehmet Kaya"],
            body.GetProperty("contacts").EnumerateArray().Select(contact => contact.GetProperty("name").GetString()));
        // The query matches only the second contact, identified by its sync id.
        var found = await node.SendAsync(HttpMethod.Get, Contacts + "?query=Mehmet", terminal);
        Assert.Equal(Mehmet, Assert.Single(found.Body.GetProperty("contacts").EnumerateArray())
            .GetProperty("customerStableSyncId").GetString());
        // A 101-character query is expected to be rejected with 400.
        var invalid = await node.SendAsync(HttpMethod.Get, Contacts + "?query=" + new string('x', 101), terminal);
        Assert.Equal(HttpStatusCode.BadRequest, invalid.Status);
    }

    [Fact]
    public async Task OrderHistoryIsServedFromTheFollowedCloudCopy()
    {
        // The scripted cloud answers only the customer order history path, with an incomplete
        // copy.
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == "/api/v1/hybrid-edge/local-current/customer-order-history"
                ? (HttpStatusCode.OK, HistoryCopy(false))
                : null);
        var terminal = await node.LeaseAsync();
        var follower = node.Services.GetRequiredService<BridgeGuestServiceFollower>();
        // Before the follower has run, the history read answers 503.
        var cold = await node.SendAsync(HttpMethod.Get, History + "?customerSyncId=" + Ayse, terminal);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, cold.Status);
        await follower.DispatchOnceAsync(CancellationToken.None);

        var read = await node.SendAsync(HttpMethod.Get, History + "?customerSyncId=" + Ayse, terminal);
        Assert.Equal(HttpStatusCode.OK, read.Status);
        // The copy states an order count of 3 while carrying two orders, so the count is read from
        // the copy rather than counted from the list.
        Assert.Equal(3, read.Body.GetProperty("orderCount").GetInt32());
        // A-3 from one day ago comes before A-2 from five days ago, newest first, although the
        // copy lists A-2 first.
        Assert.Equal(["A-3", "A-2"], read.Body.GetProperty("orders").EnumerateArray()
            .Select(order => order.GetProperty("orderNumber").GetString()));
        // Skipping one order and taking one leaves the older order, A-2.
        var paged = await node.SendAsync(HttpMethod.Get, History + "?customerSyncId=" + Ayse + "&skip=1&take=1", terminal);
        Assert.Equal("A-2", Assert.Single(paged.Body.GetProperty("orders").EnumerateArray()).GetProperty("orderNumber").GetString());

        // A customer missing from an incomplete copy is unknown, not orderless.
        var unknown = await node.SendAsync(HttpMethod.Get, History + "?customerSyncId=" + Mehmet, terminal);
        // Because the copy is incomplete, the absent second customer answers 503 instead of an
        // empty history.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, unknown.Status);
        // A take of 51 and a malformed customer id are both expected to be rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await node.SendAsync(HttpMethod.Get, History + "?customerSyncId=" + Ayse + "&take=51", terminal)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await node.SendAsync(HttpMethod.Get, History + "?customerSyncId=x", terminal)).Status);
    }

    [Fact]
    public async Task CustomerCardIsServedFromTheFollowedCloudCopy()
    {
        // Only the customer cards path is scripted, answered with a complete copy.
        await using var node = await PairedLocalNode.StartAsync(request =>
            request.Path == "/api/v1/hybrid-edge/local-current/customer-cards" ? (HttpStatusCode.OK, CardsCopy()) : null);
        var terminal = await node.LeaseAsync();
        await node.Services.GetRequiredService<BridgeGuestServiceFollower>().DispatchOnceAsync(CancellationToken.None);

        var read = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/customers/card?customerSyncId=" + Ayse, terminal);
        Assert.Equal(HttpStatusCode.OK, read.Status);
        // Customer id 11 and birth month 4 come from the card copy.
        Assert.Equal(11, read.Body.GetProperty("customerId").GetInt32());
        Assert.Equal(4, read.Body.GetProperty("card").GetProperty("birthMonth").GetInt32());
        Assert.Equal("Ev", Assert.Single(read.Body.GetProperty("addresses").EnumerateArray()).GetProperty("label").GetString());
        // The copy is complete: a customer without a card reads as an empty card.
        var empty = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/customers/card?customerSyncId=" + Mehmet, terminal);
        Assert.Equal(HttpStatusCode.OK, empty.Status);
        Assert.False(empty.Body.GetProperty("card").GetProperty("marketingConsent").GetBoolean());
        // Without customer-account rights the card itself is withheld.
        var waiter = await node.LeaseAsync("pos-terminal-2", null, "CanCreateNewOrder");
        var withheld = await node.SendAsync(HttpMethod.Get, "/local-node/hybrid-edge/customers/card?customerSyncId=" + Ayse, waiter);
        // Only the card is checked to be null; the status of this response is not asserted.
        Assert.Equal(JsonValueKind.Null, withheld.Body.GetProperty("card").ValueKind);
    }

    [Fact]
    public async Task CustomerCreateIsEvaluatedFromTheSignedBundlesAndWaitsForItsCapabilityLease()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // Serves the signed bootstrap and customer bundles before the first create is sent.
        ServeCustomerInputs(node, terminal);
        var customer = Guid.NewGuid().ToString("D");
        // The contact payload names the same customer as the envelope's entity id.
        var contact = new { address = (string?)null, customerStableSyncId = customer, email = (string?)null, isActive = true, name = "Ali Demir", phone = "05321234567" };

        // The first create finds no local bootstrap, answers retryable and warms the inputs; once
        // they are local the kernel admits the create and the intake asks the cloud for its lease.
        var created = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal,
            Operation(terminal, "customer.created", customer, "0", contact));
        // The first create must be refused as bootstrap unavailable.
        Assert.Equal("customer_create_bootstrap_unavailable", created.Body.GetProperty("reason").GetString());
        // Retries up to 50 times at 100 ms while that reason repeats. Each retry is a new
        // operation, because Operation draws a fresh operation id and idempotency key.
        for (var attempt = 0; created.Body.GetProperty("reason").GetString() == "customer_create_bootstrap_unavailable" && attempt < 50; attempt++)
        {
            await Task.Delay(100);
            created = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal,
                Operation(terminal, "customer.created", customer, "0", contact));
        }

        // The cloud has no lease for it: nothing is written and the terminal may retry.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, created.Status);
        // The refusal is not terminal and carries no receipt, so nothing was recorded and the
        // terminal may retry.
        Assert.Equal("capability_lease_unavailable", created.Body.GetProperty("reason").GetString());
        Assert.False(created.Body.GetProperty("terminal").GetBoolean());
        Assert.Equal(JsonValueKind.Null, created.Body.GetProperty("receiptId").ValueKind);
        // The lease request reached the cloud, and the first one names the customer.created
        // command.
        var leaseRequests = node.Cloud.To(HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath);
        Assert.NotEmpty(leaseRequests);
        Assert.Equal("customer.created", leaseRequests[0].Body.GetProperty("commandType").GetString());
        var contacts = await node.SendAsync(HttpMethod.Get, Contacts, terminal);
        // The refused create must leave the contacts without the new customer.
        Assert.DoesNotContain(contacts.Body.GetProperty("contacts").EnumerateArray(),
            listed => listed.GetProperty("customerStableSyncId").GetString() == customer);
    }

    [Fact]
    public async Task CustomerCapabilitiesArePreparedFromTheSignedBundles()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        // Before any inputs are served, prefetch still answers 200 but reports not ready.
        var unserved = await node.SendAsync(HttpMethod.Post, "/local-node/operations/customer-capabilities/prefetch", terminal, new { });
        Assert.Equal(HttpStatusCode.OK, unserved.Status);
        Assert.False(unserved.Body.GetProperty("ready").GetBoolean());

        // Serves the signed bootstrap and customer bundles, so the second prefetch can report
        // ready.
        ServeCustomerInputs(node, terminal);
        var prepared = await node.SendAsync(HttpMethod.Post, "/local-node/operations/customer-capabilities/prefetch", terminal, new { });
        Assert.True(prepared.Body.GetProperty("ready").GetBoolean());
        Assert.Equal("customer_prefetch_ready", prepared.Body.GetProperty("reason").GetString());
        // The prepared customer read is local now: the contacts answer at once.
        var contacts = await node.SendAsync(HttpMethod.Get, Contacts, terminal);
        Assert.Equal(HttpStatusCode.OK, contacts.Status);
        // Two contacts come from the customer bundle.
        Assert.Equal(2, contacts.Body.GetProperty("contacts").GetArrayLength());

        var waiter = await node.LeaseAsync("pos-terminal-2", null, "CanCreateNewOrder");
        var refused = await node.SendAsync(HttpMethod.Post, "/local-node/operations/customer-capabilities/prefetch", waiter, new { });
        // The terminal without customer rights is refused by reason, not by status; its status is
        // not asserted.
        Assert.Equal("customer_prefetch_permission_denied", refused.Body.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task CustomerCommandsRefuseMalformedOrUnleasedRequests()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        var customer = Guid.NewGuid().ToString("D");
        var contact = new { address = (string?)null, customerStableSyncId = customer, email = (string?)null, isActive = true, name = "Ali Demir", phone = "05321234567" };

        // A create must start from version 0 and name the same customer as its envelope.
        var rebased = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal,
            Operation(terminal, "customer.created", customer, "1", contact));
        // A create based on version 1 instead of 0 is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, rebased.Status);
        Assert.Equal("customer_create_body_invalid", rebased.Body.GetProperty("reason").GetString());
        // The envelope names a new customer id that differs from the payload's, which is also
        // rejected as an invalid body.
        var other = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal,
            Operation(terminal, "customer.created", Guid.NewGuid().ToString("D"), "0", contact));
        Assert.Equal("customer_create_body_invalid", other.Body.GetProperty("reason").GetString());
        // Sent with no terminal, so the request carries no access token and must get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await node.SendAsync(HttpMethod.Post, "/local-node/operations", null,
            Operation(terminal, "customer.created", customer, "0", contact))).Status);

        // A balance adjustment needs the customer's signed snapshot; without it nothing is written.
        var adjusted = await node.SendAsync(HttpMethod.Post, "/local-node/operations", terminal, Operation(terminal,
            "customer.balance-adjusted", customer, "1",
            new { adjustmentType = "Credit", amount = 50m, customerStableSyncId = customer, description = "Ön ödeme", expectedCustomerRevision = 1, paymentMethod = (string?)null, reference = (string?)null }));
        // No signed snapshot exists for this customer, so the adjustment is refused with 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, adjusted.Status);
        Assert.Equal("customer_operational_signed_snapshot_unavailable", adjusted.Body.GetProperty("reason").GetString());
    }

    /// <summary>
    /// The two signed inputs of every customer command: the bootstrap of a business that manages
    /// customers, and the customer read, each under a wire generation.
    /// </summary>
    private static void ServeCustomerInputs(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        // Enables customer management by replacing exact JSON text. The match is ordinal and
        // spacing-sensitive; if the text is not found, Replace returns the bootstrap unchanged.
        var bootstrap = PosBundlePayloads.Bootstrap(terminal).GetRawText()
            .Replace("\"customerManagementEnabled\":false", "\"customerManagementEnabled\":true", StringComparison.Ordinal);
        // A GUID in "N" form (32 hex digits) gives each serve its own wire generation.
        node.Serve("pos-bootstrap-v1", JsonDocument.Parse(bootstrap).RootElement, terminal,
            "pos-bootstrap-v1-" + Guid.NewGuid().ToString("N"));
        node.Serve("pos-customer-read-v1", CustomerBundle(terminal), terminal,
            "pos-customer-read-v1-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Builds the operation envelope. The operation id and idempotency key are fresh on every call,
    /// and the entity type is always customer.
    /// </summary>
    private static object Operation(LocalNodeTerminal terminal, string type, string customer, string baseVersion, object payload) => new
    {
        operationId = Guid.NewGuid().ToString("D"),
        deviceId = terminal.DeviceId,
        userId = terminal.UserId.ToString("D"),
        entityType = "customer",
        entityId = customer,
        operationType = type,
        baseVersion,
        payload,
        idempotencyKey = Guid.NewGuid().ToString("D"),
        schemaVersion = 1,
        createdAtUtc = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Builds the customer-read bundle scoped to the business, the hash of the terminal's user id
    /// and the role version. It is captured five seconds ago, and its timestamps are in the
    /// canonical text form.
    /// </summary>
    private static object CustomerBundle(LocalNodeTerminal terminal)
    {
        var created = DateTimeOffset.UtcNow.AddDays(-3);
        return new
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
                            Contact(1, Ayse, "Ayşe Yılmaz", "05551112233", created),
                            Contact(2, Mehmet, "Mehmet Kaya", "05554445566", created),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds one active contact with no email, address or update time.
    /// </summary>
    private static object Contact(int id, string syncId, string name, string phone, DateTimeOffset created) => new
    {
        id,
        customerStableSyncId = syncId,
        businessId = PairedLocalNode.BusinessId,
        name,
        phone,
        email = (string?)null,
        address = (string?)null,
        isActive = true,
        createdAtUtc = Canonical(created),
        updatedAtUtc = (string?)null,
    };

    /// <summary>A bundle's timestamps have one text form: seven fractional digits and a Z.</summary>
    private static string Canonical(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A complete card copy holding one customer. The complete flag is what lets a customer without
    /// a card read as an empty card.
    /// </summary>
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
                // Customer id 11 at revision 2, with birth day 12, birth month 4 and marketing
                // consent given.
                customerStableSyncId = Ayse, customerId = 11, revision = 2L, birthDay = (int?)12, birthMonth = (int?)4,
                birthYear = (int?)null, marketingConsent = true, marketingConsentAtUtc = (DateTimeOffset?)DateTimeOffset.UtcNow.AddDays(-1),
                invoiceType = (string?)null, taxNumberMasked = (string?)null, taxOffice = (string?)null,
                invoiceTitle = (string?)null, invoiceAddress = (string?)null,
                addresses = new[]
                {
                    new
                    {
                        // The single address; its label is checked by the card test.
                        id = "2d8b5e74-9a2c-4b0a-8f5e-3c4d5e6f7081", label = "Ev", addressLine1 = "Atatürk Cd. 5",
                        directions = (string?)null, district = "Kadıköy", city = "İstanbul", lastUsedAtUtc = (DateTimeOffset?)null,
                    },
                },
            },
        },
    };

    /// <summary>
    /// Builds a history copy covering the last 60 days, with one customer whose stated order count
    /// is 3 and who carries two orders. The argument sets the complete flag.
    /// </summary>
    private static object HistoryCopy(bool complete)
    {
        var now = DateTimeOffset.UtcNow;
        // Each order gets a random sync id and the same single item line. daysAgo sets its
        // creation time back from now.
        object Order(int id, string number, int daysAgo) => new
        {
            orderStableSyncId = Guid.NewGuid().ToString("D"),
            orderId = id,
            orderNumber = number,
            orderType = "DineIn",
            status = "Completed",
            totalAmount = 120.5m,
            createdAtUtc = now.AddDays(-daysAgo),
            items = new[]
            {
                new
                {
                    productId = 7, productStableSyncId = (string?)null, productVariantId = (int?)null,
                    productVariantStableSyncId = (string?)null, productName = "Lahmacun", variantName = (string?)null,
                    quantity = 2m, notes = (string?)null, menuId = (int?)null, menuStableSyncId = (string?)null,
                    menuInstance = (int?)null, menuName = (string?)null, options = Array.Empty<object>(),
                },
            },
        };
        return new
        {
            contractVersion = 1,
            businessId = PairedLocalNode.BusinessId,
            capturedAtUtc = now.AddMinutes(-1),
            sinceUtc = now.AddDays(-60),
            isComplete = complete,
            customers = new[]
            {
                new { customerStableSyncId = Ayse, customerId = 11, orderCount = 3, orders = new[] { Order(1, "A-2", 5), Order(2, "A-3", 1) } },
            },
        };
    }
}
