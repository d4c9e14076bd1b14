/*
 * Serves the local cash-register endpoints. One handler checks each request in turn against
 * configuration, device lease, business scope and a permission snapshot. It then sends GET paths
 * to the JSON read writers and other methods to open, handover, close or movement writes on
 * _localCash. Write bodies are read through OptionalText, RequiredText, RequiredAmount and
 * OptionalId, which throw LocalCashRefusedException; the handler turns that into 409, and a listed
 * set of parse and storage exceptions into a logged 503. Successful writes signal _localCashWake
 * and return shift JSON built by ToLocalCashJson. Handover, close and movement writes first call
 * AdoptStoredCloudCashShiftAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// Yerel kasa. Sahibin kendi Bridge'indeki kasa ekranı okur ve yazar; reddedilen yazma
    /// Conflict döner.
    /// </summary>
    private async Task HandleLocalCashAsync(Stream stream, LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease, CancellationToken ct)
    {
        // Basit güven modu dışındaki Bridge'de bu uç hiç yoktur.
        if (_localCash is null || !HybridEdgeSimpleTrustPolicy.IsActiveFor(_configurationService.GetConfiguration()))
        {
            // This check runs before the lease is looked at, so a caller without a session still
            // gets 404 when _localCash is unset or simple trust is off. Every later method
            // dereferences _localCash with ! on the strength of this gate.
            await WriteLocalCashErrorAsync(stream, 404, "Not Found", "local_cash_unavailable",
                "Yerel kasa bu Bridge'de kullanılmıyor.", ct).ConfigureAwait(false);
            return;
        }

        // Passlock: oturum olmadan kasa verisi/değişikliği YASAK.
        if (lease is not { IsValid: true, BusinessId: > 0 } || string.IsNullOrWhiteSpace(lease.NodeId)
            || !Guid.TryParseExact(lease.UserId, "D", out var userId) || userId == Guid.Empty)
        {
            // The lease must be valid, carry a BusinessId above zero and a non-blank NodeId, and
            // hold a UserId in hyphenated "D" form that is not the empty Guid. For example, a
            // UserId written without hyphens fails the "D" parse and gets 401. The parsed userId
            // becomes the acting user for every write below.
            await WriteLocalCashErrorAsync(stream, 401, "Unauthorized", "local_cash_session_required",
                "Bu ekranın Bridge oturumu kapanmış. Sayfayı yenileyin; sürerse çıkış yapıp yeniden giriş yapın.", ct).ConfigureAwait(false);
            return;
        }

        // Oturumun kapsamı bu Bridge'in işletmesiyle birebir eşleşmelidir.
        if (!HasExactLocalOperationalOrderReadScope(lease))
        {
            // Runs only after the session checks, so a caller with no session gets 401 rather than
            // 403.
            await WriteLocalCashErrorAsync(stream, 403, "Forbidden", "local_cash_scope_mismatch",
                "Bu oturum bu Bridge'in işletmesine ait değil. Çıkış yapıp yeniden giriş yapın.", ct).ConfigureAwait(false);
            return;
        }

        // Any method other than GET, including HEAD or DELETE, takes the write path below.
        bool isRead = request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase);
        // Only the open, handover and close paths are treated as shift lifecycle calls. A new
        // write path added here would therefore not inherit the CanManageCashShift rule.
        var isShiftLifecycle = !isRead
            && (request.Path.Equals(LocalCashOpenPath, StringComparison.OrdinalIgnoreCase)
                || request.Path.Equals(LocalCashHandoverPath, StringComparison.OrdinalIgnoreCase)
                || request.Path.Equals(LocalCashClosePath, StringComparison.OrdinalIgnoreCase));
        // The body is parsed a second time only for writes outside the shift lifecycle, so open,
        // handover and close bodies are never checked for tips.
        var isTipIn = !isRead && !isShiftLifecycle && IsLocalCashTipIn(request.Body);
        // Reading the grants: the role override or CanManageExpenses allow every request;
        // CanManageCashShift allows reads and lifecycle calls; CanTakePayments allows reads and
        // tip or store-credit cash-ins; CanViewFinancialReports allows reads only. For example, a
        // user holding only CanTakePayments who posts a CashOut movement gets 403. A null snapshot
        // also gets 403.
        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, ct).ConfigureAwait(false);
        if (snapshot is null
            || (!HasExplicitPermission(snapshot, LocalNodeRoleOverridePermission)
                && !HasExplicitPermission(snapshot, "CanManageExpenses")
                && !((isRead || isShiftLifecycle) && HasExplicitPermission(snapshot, "CanManageCashShift"))
                && !((isRead || isTipIn) && HasExplicitPermission(snapshot, "CanTakePayments"))
                && !(isRead && HasExplicitPermission(snapshot, "CanViewFinancialReports"))))
        {
            await WriteLocalCashErrorAsync(stream, 403, "Forbidden", "local_cash_permission_required",
                "Bu işlem için kasa yetkisi gerekiyor.", ct).ConfigureAwait(false);
            return;
        }

        // BusinessId is known to be non-null because the lease pattern above required it to be
        // above zero.
        var businessId = lease.BusinessId!.Value;
        var nodeId = lease.NodeId;
        try
        {
            // Read paths are matched exactly, ignoring case. Any GET path that matches none of
            // them falls through to the full cash state.
            if (isRead)
            {
                if (request.Path.Equals(LocalCashCouriersPath, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteLocalCourierCashAsync(stream, businessId, nodeId, ct).ConfigureAwait(false);
                    return;
                }
                if (request.Path.Equals(LocalCashHandoverCandidatesPath, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteLocalCashHandoverCandidatesAsync(stream, lease, ct).ConfigureAwait(false);
                    return;
                }
                if (request.Path.Equals(LocalCashHandoversPath, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteLocalCashHandoversAsync(stream, businessId, nodeId, ct).ConfigureAwait(false);
                    return;
                }
                if (request.Path.Equals(LocalCashTipRecipientsPath, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteLocalCashTipRecipientsAsync(stream, businessId, nodeId, ct).ConfigureAwait(false);
                    return;
                }
                await WriteLocalCashStateAsync(stream, businessId, nodeId, ct).ConfigureAwait(false);
                return;
            }
            // A body that parses to JSON null, an array or a scalar is refused with 409. Malformed
            // JSON makes Parse throw JsonException, which the 503 branch below handles.
            if (JsonNode.Parse(request.Body) is not JsonObject body)
                throw new LocalCashRefusedException("İstek gövdesi geçersiz.");
            // Every write needs operationId. Because it is read before any path-specific field, a
            // body without it is refused before any store call.
            var operationId = RequiredText(body, "operationId");

            // Kasa kimliği lease'te değil Bridge yapılandırmasındadır. İletilen alan asla otorite sayılmaz.
            LocalCashShiftView view;
            // The register id comes from the configured DeviceId. An unpaired Bridge, with a
            // missing or empty DeviceId, cannot open a shift.
            if (request.Path.Equals(LocalCashOpenPath, StringComparison.OrdinalIgnoreCase))
            {
                var registerId = _configurationService.GetConfiguration().DeviceId;
                if (registerId is not { } validRegisterId || validRegisterId == Guid.Empty)
                    throw new LocalCashRefusedException("Bridge eşleşmesi tamamlanmamış; kasa açılamaz.");
                view = await _localCash.OpenShiftAsync(businessId, nodeId, validRegisterId.ToString("D"),
                    userId.ToString("D"), RequiredAmount(body, "openingAmount"), operationId, ct).ConfigureAwait(false);
            }
            else if (request.Path.Equals(LocalCashHandoverPath, StringComparison.OrdinalIgnoreCase))
            {
                // Adoption runs before the register check. When DeviceId is unset it does nothing,
                // and the check right after then refuses the handover.
                await AdoptStoredCloudCashShiftAsync(businessId, nodeId, ct).ConfigureAwait(false);
                if (_configurationService.GetConfiguration().DeviceId is not { } handoverRegisterId
                    || handoverRegisterId == Guid.Empty)
                    throw new LocalCashRefusedException("Bridge eşleşmesi tamamlanmamış; kasa devredilemez.");
                // The receiver is verified before any amount is read, so a wrong receiver password
                // is refused even when the amounts are also invalid.
                var receiverUserId = await VerifyLocalCashReceiverAsync(body, lease, userId, ct).ConfigureAwait(false);
                // The same actual amount is passed as the handed-over amount and, when
                // receivedAmount is absent, as the received amount too. For example, actual 500
                // with no receivedAmount records 500 received.
                var actual = RequiredAmount(body, "actualClosingAmount");
                var handed = await _localCash.HandoverShiftAsync(businessId, nodeId, handoverRegisterId.ToString("D"),
                    OptionalText(body, "cashShiftSyncId"), userId.ToString("D"), actual, receiverUserId,
                    // Alan yoksa teslim alan, teslim edilen tutarı eksiksiz saymış kabul edilir; bu bir FARK ÜRETMEZ.
                    body["receivedAmount"] is null ? actual : RequiredAmount(body, "receivedAmount"),
                    operationId, ct).ConfigureAwait(false);
                // Handover writes its own response with both the newly opened shift and the closed
                // one, so it signals and returns here and skips the shared response at the end of
                // the try block.
                _localCashWake?.Signal();
                await WriteResponseAsync(stream, 200, "OK",
                    new JsonObject
                    {
                        ["accepted"] = true,
                        ["shift"] = ToLocalCashJson(handed.Opened),
                        ["closedShift"] = ToLocalCashJson(handed.Closed)
                    }.ToJsonString(JsonOptions), ct, appendCommandSummary: true).ConfigureAwait(false);
                return;
            }
            else
            {
                // Close and movement writes both adopt a stored cloud open shift first, so they
                // act on that shift when one is held locally.
                await AdoptStoredCloudCashShiftAsync(businessId, nodeId, ct).ConfigureAwait(false);
                if (request.Path.Equals(LocalCashClosePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Onaylayan kişi opsiyoneldir. Girildiyse şifresi ayrıca doğrulanır; onaylayan
                    // kimliği yalnız bu kapanışın fark denetiminde kullanılır (tenant bağı
                    // lease'ten, kimlik postadan DEĞİL — kapsam yükseltilemez).
                    var approver = await VerifyLocalCashApproverAsync(body, lease, ct).ConfigureAwait(false);
                    // approver is null when no second approver was named, and the close then goes
                    // ahead without approval.
                    view = await _localCash.CloseShiftAsync(businessId, nodeId, OptionalText(body, "cashShiftSyncId"),
                        userId.ToString("D"), RequiredAmount(body, "actualClosingAmount"), operationId, ct, approver).ConfigureAwait(false);
                }
                else
                {
                    // Bahşiş, alan çalışanın ADIYLA kaydedilir; ad okunamazsa id ile devam edilir.
                    var tip = ReadLocalCashTip(body);
                    // Çalışan ön ödemesi de isim GÖNDERMEZ; giriş defterinden çözülür.
                    var supplierStableSyncId =
                        OptionalText(body, "supplierPaymentStableSyncId")?.ToLowerInvariant();
                    // Stable ids are lowercased, so the same id sent in different letter case
                    // reaches the store and the name lookup in one form.
                    var staffAdvanceUserId =
                        OptionalText(body, "staffAdvanceUserStableSyncId")?.ToLowerInvariant();
                    var storeCreditTopUpCustomerStableSyncId =
                        OptionalText(body, "storeCreditTopUpCustomerStableSyncId")?.ToLowerInvariant();
                    // The tip recipient's name wins over the staff advance user's name: when a
                    // body carries both, only the tip recipient is resolved. The name is null when
                    // no auth service exists or the id is not in the sign-in staff map.
                    var tipRecipientName = tip is not null
                        ? await ReadLocalCashStaffNameAsync(businessId, nodeId, tip.RecipientUserStableSyncId, ct).ConfigureAwait(false)
                        : staffAdvanceUserId is not null
                            ? await ReadLocalCashStaffNameAsync(businessId, nodeId, staffAdvanceUserId, ct).ConfigureAwait(false)
                            : null;
                    // paymentMethod falls back to "Cash" when it is missing, blank or not a
                    // string; movementType and amount are required. Arguments are evaluated left
                    // to right, so a body missing both movementType and amount is refused with the
                    // movementType message.
                    view = await _localCash.RecordMovementAsync(businessId, nodeId, userId.ToString("D"),
                        RequiredText(body, "movementType"), OptionalText(body, "paymentMethod") ?? "Cash",
                        RequiredAmount(body, "amount"), OptionalText(body, "description"), operationId, ct,
                        OptionalId(body, "transactionCategoryId"), OptionalId(body, "accountId"),
                        OptionalText(body, "courierStableSyncId"),
                        OptionalText(body, "courierPayoutStableSyncId"),
                        tip,
                        tipRecipientName,
                        supplierStableSyncId,
                        staffAdvanceUserId,
                        storeCreditTopUpCustomerStableSyncId).ConfigureAwait(false);
                }
            }

            // The signal is sent only after the store call returned without throwing. A refused or
            // failed write reaches a catch block and never signals.
            _localCashWake?.Signal();
            await WriteResponseAsync(stream, 200, "OK",
                new JsonObject { ["accepted"] = true, ["shift"] = ToLocalCashJson(view) }
                    .ToJsonString(JsonOptions), ct, appendCommandSummary: true).ConfigureAwait(false);
        }
        catch (LocalCashRefusedException ex)
        {
            // The refusal message goes to the client unchanged as the message field, so every
            // LocalCashRefusedException text here is written for the end user.
            await WriteLocalCashErrorAsync(stream, 409, "Conflict", "local_cash_refused", ex.Message, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or InvalidOperationException or InvalidDataException)
        {
            // Only these exception types are turned into 503. Any other exception leaves this
            // method and goes to the caller.
            _logger.LogWarning(ex, "Local cash request failed.");
            await WriteLocalCashErrorAsync(stream, 503, "Service Unavailable", "local_cash_unavailable",
                "Kasa işlemi şu an kaydedilemedi; tekrar deneyin.", ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does nothing when DeviceId is missing or empty. Otherwise the store is asked to adopt a
    /// stored cloud open shift for that register.
    /// </summary>
    private async Task AdoptStoredCloudCashShiftAsync(int businessId, string nodeId, CancellationToken ct)
    {
        if (_configurationService.GetConfiguration().DeviceId is { } registerId && registerId != Guid.Empty)
            await _localCash!.AdoptStoredCloudOpenShiftAsync(businessId, nodeId, registerId.ToString("D"), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when secondApproverUserId is absent. When it is present, a missing, non-string
    /// or empty password is refused. The password is not trimmed, unlike the text fields.
    /// </summary>
    private async Task<string?> VerifyLocalCashApproverAsync(
        JsonObject body, LocalNodeDeviceLeaseValidationResult lease, CancellationToken ct)
    {
        var approverUserId = OptionalText(body, "secondApproverUserId");
        if (approverUserId is null)
            return null;
        var password = body["secondApproverPassword"] is JsonValue passwordValue
            && passwordValue.TryGetValue(out string? plain) ? plain : null;
        if (string.IsNullOrEmpty(password))
            throw new LocalCashRefusedException("Onaylayan kişinin şifresini girin ya da onaysız kapatın.");
        // Without an auth service, verification is treated as failed, so any named approver is
        // refused.
        var verified = _hybridEdgeOfflineUserAuthenticationService is null
            ? null
            : await _hybridEdgeOfflineUserAuthenticationService.VerifySecondApproverAsync(
                approverUserId, password, lease, ct).ConfigureAwait(false);
        // The id returned by verification must match the requested id under ordinal,
        // case-sensitive comparison. An id that differs only in case is therefore refused.
        if (verified is null || !string.Equals(verified.ApproverUserId, approverUserId, StringComparison.Ordinal))
            throw new LocalCashRefusedException(
                "Onaylayan kişi doğrulanamadı: şifre yanlış ya da bu kişinin bilgileri bu Bridge'e henüz gelmedi. "
                + "Şifreyi yeniden girin ya da onaysız kapatın; fark işletme sahibinin mutabakat listesine düşer.");
        return verified.ApproverUserId;
    }

    /// <summary>
    /// Kasa devrini ALAN kişinin KENDİ şifresiyle doğrular; onay sayılan tek kimlik budur.
    /// </summary>
    private async Task<string> VerifyLocalCashReceiverAsync(
        JsonObject body, LocalNodeDeviceLeaseValidationResult lease, Guid giverUserId, CancellationToken ct)
    {
        // Three separate refusals come before the password step: no receiverUserId, an id that is
        // not a non-empty "D" Guid, or an id equal to the giver's.
        if (!Guid.TryParseExact(OptionalText(body, "receiverUserId") ?? throw
                new LocalCashRefusedException("Kasayı teslim alacak kişiyi seçin."), "D", out var receiverId)
            || receiverId == Guid.Empty)
            throw new LocalCashRefusedException("Teslim alan kişi geçersiz; listeden yeniden seçin.");
        if (receiverId == giverUserId)
            throw new LocalCashRefusedException("Kasayı kendinize devredemezsiniz; teslim alacak kişiyi seçin.");
        var password = body["receiverPassword"] is JsonValue passwordValue
            && passwordValue.TryGetValue(out string? plain) ? plain : null;
        if (string.IsNullOrEmpty(password))
            throw new LocalCashRefusedException("Teslim alan kişi kendi şifresini girmeli.");
        // Without an auth service, the receiver can never be verified, so handover is always
        // refused.
        var verified = _hybridEdgeOfflineUserAuthenticationService is null
            ? null
            : await _hybridEdgeOfflineUserAuthenticationService.VerifyCashShiftReceiverAsync(
                receiverId.ToString("D"), password, lease, ct).ConfigureAwait(false);
        // The requested id is rebuilt with ToString("D"), which gives lowercase hyphenated text.
        // The verified id must match that text exactly.
        if (verified is null || !string.Equals(verified.ApproverUserId, receiverId.ToString("D"), StringComparison.Ordinal))
            throw new LocalCashRefusedException(
                "Teslim alan kişi doğrulanamadı: şifre yanlış, kişinin kasa vardiyası yetkisi yok ya da "
                + "bilgileri bu Bridge'e henüz gelmedi. Kasa devredilmedi; şifreyi yeniden girin ya da başka birini seçin.");
        return verified.ApproverUserId;
    }

    /// <summary>
    /// Devir ekranının alıcı listesi: SADECE kasa vardiyası yetkisi OLANLAR.
    /// </summary>
    private async Task WriteLocalCashHandoverCandidatesAsync(
        Stream stream, LocalNodeDeviceLeaseValidationResult lease, CancellationToken ct)
    {
        // The list is empty when no auth service is configured.
        System.Collections.Generic.IReadOnlyList<(string UserId, string DisplayName)> candidates =
            _hybridEdgeOfflineUserAuthenticationService is null
                ? Array.Empty<(string UserId, string DisplayName)>()
                : await _hybridEdgeOfflineUserAuthenticationService.ReadCashShiftReceiversAsync(lease, ct).ConfigureAwait(false);
        // Each candidate becomes an object with userId and displayName, in the order the auth
        // service returned them.
        var json = new JsonObject
        {
            ["candidates"] = new JsonArray(candidates.Select(person => (JsonNode)new JsonObject
            {
                ["userId"] = person.UserId,
                ["displayName"] = person.DisplayName
            }).ToArray())
        };
        await WriteResponseAsync(stream, 200, "OK",
            json.ToJsonString(JsonOptions), ct, appendCommandSummary: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Kasa devir geçmişi (kasiyer ekranı). Devreden/alan adı giriş defterindeki isimdir;
    /// kayıttaki id çözülür.
    /// </summary>
    private async Task WriteLocalCashHandoversAsync(Stream stream, int businessId, string nodeId, CancellationToken ct)
    {
        // The number of records is capped by MaximumCustomerOrderHistoryTake, the same constant
        // used as a history limit elsewhere in this class.
        var records = await _localCash!.ReadHandoversAsync(businessId, nodeId, MaximumCustomerOrderHistoryTake, ct)
            .ConfigureAwait(false);
        // The whole sign-in name map is read once and looked up per record, rather than once per
        // user.
        var staff = _hybridEdgeOfflineUserAuthenticationService is null
            ? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            : await _hybridEdgeOfflineUserAuthenticationService
                .ReadSignInStaffNamesAsync(businessId, nodeId, ct).ConfigureAwait(false);
        // A null or unknown id passes null to UserDisplayName, which supplies whatever display
        // text it uses for unnamed users.
        string NameOf(string? userId) =>
            LocalCashStore.UserDisplayName(userId is not null && staff.TryGetValue(userId, out var name) ? name : null);
        var list = new JsonArray();
        foreach (var record in records)
        {
            // Both the giver and receiver ids are sent alongside their resolved names, so a client
            // can still tell apart two people who show the same fallback name.
            list.Add(new JsonObject
            {
                ["toShiftSyncId"] = record.ToShiftSyncId,
                ["fromShiftSyncId"] = record.FromShiftSyncId,
                ["fromCloudShiftSyncId"] = record.FromCloudShiftSyncId,
                ["giverUserId"] = record.GiverUserId,
                ["giverName"] = NameOf(record.GiverUserId),
                ["receiverUserId"] = record.ReceiverUserId,
                ["receiverName"] = NameOf(record.ReceiverUserId),
                ["handedOverAmount"] = record.HandedOverAmount,
                ["receivedAmount"] = record.ReceivedAmount,
                ["difference"] = record.Difference,
                ["at"] = LocalCashStore.Format(record.AtUtc)
            });
        }
        // The handovers are sent in the order the store returned them.
        await WriteResponseAsync(stream, 200, "OK",
            new JsonObject { ["handovers"] = list }.ToJsonString(JsonOptions),
            ct, appendCommandSummary: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Bahşiş payı verilen çalışanlar (yerel gider ekranı). Giriş defterindeki isimler ile
    /// açık vardiyada bahşiş kaydı olanlar birlikte listelenir.
    /// </summary>
    private async Task WriteLocalCashTipRecipientsAsync(
        Stream stream, int businessId, string nodeId, CancellationToken ct)
    {
        // İsim tek tek sorgulanmaz: geniş liste tek okuma.
        var staff = _hybridEdgeOfflineUserAuthenticationService is null
            ? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            : await _hybridEdgeOfflineUserAuthenticationService
                .ReadSignInStaffNamesAsync(businessId, nodeId, ct).ConfigureAwait(false);
        // Keys are compared ignoring case, so tip balances match staff ids written in a different
        // letter case.
        var recorded = (await _localCash!.ReadOpenShiftTipsAsync(businessId, nodeId, ct).ConfigureAwait(false))
            .ToDictionary(balance => balance.UserId, StringComparer.OrdinalIgnoreCase);
        // The list joins sign-in staff with anyone who has tip records. For example, staff A and B
        // plus recorded B and C give A, B and C, with C named "Personel". The list is sorted by
        // name using Turkish case-insensitive rules and then cut to 500, so names sorting last are
        // dropped.
        var people = staff.Keys
            .Concat(recorded.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => (Id: id, Name: staff.TryGetValue(id, out var n) ? n : "Personel"))
            .OrderBy(person => person.Name, StringComparer.Create(
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true))
            .Take(500)
            .ToList();
        var list = new JsonArray();
        foreach (var person in people)
        {
            // tips stays null for staff with no tip records on the open shift.
            recorded.TryGetValue(person.Id, out var tips);
            list.Add(new JsonObject
            {
                ["userId"] = person.Id,
                ["displayName"] = person.Name,
                // Bahşiş kaydı olmayanlar da sıfırla listelenir.
                ["shiftReceived"] = tips?.Received ?? 0m,
                ["shiftPaidOut"] = tips?.PaidOut ?? 0m
            });
        }
        // Recipients are sent in the Turkish name order built above.
        await WriteResponseAsync(stream, 200, "OK",
            new JsonObject { ["recipients"] = list }.ToJsonString(JsonOptions), ct, appendCommandSummary: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Kayıttaki çalışanın adı, giriş defterinden çözülür.
    /// Okunamazsa null (kayıt yine de atılır).
    /// </summary>
    private async Task<string?> ReadLocalCashStaffNameAsync(
        int businessId, string nodeId, string userId, CancellationToken ct)
    {
        // With no auth service there is no name. Otherwise each call reads the full sign-in name
        // map once.
        if (_hybridEdgeOfflineUserAuthenticationService is null)
            return null;
        var staff = await _hybridEdgeOfflineUserAuthenticationService
            .ReadSignInStaffNamesAsync(businessId, nodeId, ct).ConfigureAwait(false);
        // The lookup uses whatever comparer the returned map has. The id was lowercased earlier by
        // the caller.
        return staff.TryGetValue(userId, out var name) ? name : null;
    }

    /// <summary>
    /// A missing tip, or one that is JSON null, gives null. A tip that is not an object is refused.
    /// recipientUserId is required and orderStableSyncId is optional; both are lowercased.
    /// </summary>
    private static HybridEdgePosCashMovementTipV1? ReadLocalCashTip(JsonObject body)
    {
        if (body["tip"] is null)
            return null;
        if (body["tip"] is not JsonObject tip)
            throw new LocalCashRefusedException("Bahşiş bilgisi geçersiz; ekranı yenileyip tekrar deneyin.");
        return new HybridEdgePosCashMovementTipV1(
            (OptionalText(tip, "recipientUserId") ?? throw new LocalCashRefusedException("Bahşişi alacak kişiyi seçin."))
                .ToLowerInvariant(),
            OptionalText(tip, "orderStableSyncId")?.ToLowerInvariant());
    }

    /// <summary>
    /// Hareket bir bahşiş ya da cari bakiye yüklemesi girişi mi? Bu durumda "Ödeme Al"
    /// (CanTakePayments) izni de kasa hareketine yeter.
    /// </summary>
    private static bool IsLocalCashTipIn(byte[] body)
    {
        // Returns true only for a JSON object whose trimmed movementType is exactly "CashIn"
        // (case-sensitive) and which has either a tip object or any scalar
        // storeCreditTopUpCustomerStableSyncId. An empty body gives false.
        if (body.Length == 0)
            return false;
        try
        {
            return JsonNode.Parse(body) is JsonObject o
                && ((o["tip"] is JsonObject
                    || o["storeCreditTopUpCustomerStableSyncId"] is JsonValue)
                    && OptionalText(o, "movementType") == "CashIn");
        }
        catch (JsonException)
        {
            // Malformed JSON counts as not a tip, so such a request is judged on its other
            // permissions first. It meets the 503 parse failure only after passing them.
            return false;
        }
    }

    /// <summary>
    /// Four separate reads from the store. They are not taken as one atomic snapshot, so the counts
    /// can reflect a slightly later moment than the shifts.
    /// </summary>
    private async Task WriteLocalCashStateAsync(Stream stream, int businessId, string nodeId, CancellationToken ct)
    {
        var open = await _localCash!.ReadOpenShiftAsync(businessId, nodeId, ct).ConfigureAwait(false);
        // The recent shift history is fixed at 20 entries.
        var recent = await _localCash.ReadRecentShiftsAsync(businessId, nodeId, 20, ct).ConfigureAwait(false);
        var pending = await _localCash.CountPendingAsync(businessId, nodeId, ct).ConfigureAwait(false);
        var notSynced = await _localCash.CountNotSyncedAsync(businessId, nodeId, ct).ConfigureAwait(false);
        var registerSyncId = _configurationService.GetConfiguration().DeviceId;
        // simpleTrust, movementCategories and courierHandover are always sent as true. openShift
        // is null when no shift is open.
        var json = new JsonObject
        {
            ["simpleTrust"] = true,
            ["registerSyncId"] = registerSyncId is { } registerId
                ? registerId.ToString("D") : null,
            ["pendingSyncCount"] = pending,
            ["notSyncedCount"] = notSynced,
            ["movementCategories"] = true,
            ["courierHandover"] = true,
            ["openShift"] = open is null ? null : ToLocalCashJson(open),
            ["shifts"] = new JsonArray(recent.Select(view => ToLocalCashJson(view)).ToArray())
        };
        // Shared 200 writer, called with appendCommandSummary set to true.
        await WriteResponseAsync(stream, 200, "OK",
            json.ToJsonString(JsonOptions), ct, appendCommandSummary: true).ConfigureAwait(false);
    }

    /// <summary>Yerel kurye para durumu.</summary>
    private async Task WriteLocalCourierCashAsync(Stream stream, int businessId, string nodeId, CancellationToken ct)
    {
        // readAtUtc becomes null when the store reports no read time. Times are in round-trip "O"
        // format.
        var read = await _localCash!.ReadCourierCashAsync(businessId, nodeId, ct).ConfigureAwait(false);
        var json = new JsonObject
        {
            ["readAtUtc"] = read.ReadAtUtc?.ToString("O", CultureInfo.InvariantCulture),
            ["couriers"] = new JsonArray(read.Couriers.Select(courier => (JsonNode)new JsonObject
            {
                ["courierStableSyncId"] = courier.CourierStableSyncId,
                ["name"] = courier.Name,
                ["isActive"] = courier.IsActive,
                ["amount"] = courier.Amount,
                ["collectionCount"] = courier.CollectionCount
            }).ToArray())
        };
        // Shared 200 writer, called with appendCommandSummary set to true.
        await WriteResponseAsync(stream, 200, "OK",
            json.ToJsonString(JsonOptions), ct, appendCommandSummary: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Every local cash error body has the same shape: an error code for the client to branch on
    /// and a message to show the user.
    /// </summary>
    private static Task WriteLocalCashErrorAsync(Stream stream, int statusCode, string reason,
        string error, string message, CancellationToken ct)
        => WriteResponseAsync(stream, statusCode, reason,
            new JsonObject { ["error"] = error, ["message"] = message }.ToJsonString(JsonOptions),
            ct, appendCommandSummary: true);

    /// <summary>
    /// A string value, trimmed; a missing, blank or non-string value reads as null.
    /// </summary>
    private static string? OptionalText(JsonObject body, string name)
    {
        // A number, boolean or nested value reads as null rather than failing. For example, "  abc
        // " gives "abc" and "   " gives null.
        if (body[name] is not JsonValue value || !value.TryGetValue<string>(out var text))
            return null;
        text = text.Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// A missing, blank or non-string field is refused with 409, and the message names the field.
    /// </summary>
    private static string RequiredText(JsonObject body, string name)
        => OptionalText(body, name) ?? throw new LocalCashRefusedException($"'{name}' alanı gerekli.");

    /// <summary>
    /// An amount given as a JSON number or a numeric string in invariant culture.
    /// </summary>
    private static decimal RequiredAmount(JsonObject body, string name)
    {
        // No sign or range check is made here, so "-5" is accepted. With NumberStyles.Number in
        // invariant culture the comma is a group separator: "1,234.5" reads as 1234.5, and "12,5"
        // reads as 125.
        if (body[name] is JsonValue value)
        {
            if (value.TryGetValue<decimal>(out var amount))
                return amount;
            if (value.TryGetValue<string>(out var text)
                && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                return amount;
        }
        // A missing field, JSON null, a boolean or non-numeric text all end here as 409.
        throw new LocalCashRefusedException($"'{name}' tutarı geçersiz.");
    }

    /// <summary>
    /// A positive integer id given as a JSON number or a numeric string; a missing value is null.
    /// </summary>
    private static int? OptionalId(JsonObject body, string name)
    {
        // JSON null also counts as missing here.
        if (body[name] is null)
            return null;
        // Zero or negative numbers are refused. Strings must be plain digits because of
        // NumberStyles.None, so "+12" or " 12" are refused while "12" gives 12.
        if (body[name] is JsonValue value)
        {
            if (value.TryGetValue<int>(out var id) && id > 0)
                return id;
            if (value.TryGetValue<string>(out var text)
                && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0)
                return id;
        }
        throw new LocalCashRefusedException($"'{name}' kimliği geçersiz.");
    }

    /// <summary>
    /// Builds the same shift object for every response that carries a shift. Times are written in
    /// round-trip "O" format; closedAtUtc is null while the shift is open.
    /// </summary>
    private static JsonObject ToLocalCashJson(LocalCashShiftView view)
    {
        var shift = view.Shift;
        return new JsonObject
        {
            ["shiftSyncId"] = shift.ShiftSyncId,
            ["cloudShiftSyncId"] = shift.CloudShiftSyncId,
            ["registerSyncId"] = shift.RegisterSyncId,
            ["registerEpoch"] = shift.RegisterEpoch,
            ["isOpen"] = shift.IsOpen,
            ["openedAtUtc"] = shift.OpenedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["openedByUserId"] = shift.OpenedByUserId,
            ["openingAmount"] = shift.OpeningAmount,
            ["closedAtUtc"] = shift.ClosedAtUtc?.ToString("O", CultureInfo.InvariantCulture),
            ["closedByUserId"] = shift.ClosedByUserId,
            ["actualClosingAmount"] = shift.ActualClosingAmount,
            ["expectedClosingAmount"] = view.ExpectedClosingAmount,
            ["balanceVersion"] = view.BalanceVersion,
            ["source"] = shift.Source,
            ["cloudReason"] = shift.CloudReason,
            ["updatedAtUtc"] = shift.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["movements"] = new JsonArray(view.Movements.Select(movement => (JsonNode)new JsonObject
            {
                // Movements are sent in the order view.Movements holds them, each with both the
                // raw amount and the signed amount.
                ["operationId"] = movement.OperationId,
                ["movementType"] = movement.MovementType,
                ["paymentMethod"] = movement.PaymentMethod,
                ["amount"] = movement.Amount,
                ["signedAmount"] = movement.SignedAmount,
                ["description"] = movement.Description,
                ["userId"] = movement.UserId,
                ["occurredAtUtc"] = movement.OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture)
            }).ToArray())
        };
    }
}
