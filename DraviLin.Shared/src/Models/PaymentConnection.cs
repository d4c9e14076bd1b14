/*
 * Maps a business's payment-provider account and its credential rows to the tables named in the
 * attributes. The account holds status, test mode, fiscal choice, channel flags and timestamps of
 * callbacks and going live. It points to credential rows by id, both for the current credentials
 * and for the ones that were verified. Each credential row stores encrypted credentials with only
 * the last four characters and a hash of the merchant id in readable form.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

[Table("PaymentProviderAccounts")]
public class PaymentProviderAccount : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public int BusinessId { get; set; }

    [Required, MaxLength(20)]
    public string Provider { get; set; } = "paytr";

    [Required, MaxLength(10)]
    public string RoutingCode { get; set; } = string.Empty;

    /// <summary>
    /// New accounts start with status "draft", in test mode, and with fiscal choice "undecided".
    /// </summary>
    [Required, MaxLength(20)]
    public string Status { get; set; } = "draft";

    public bool TestMode { get; set; } = true;

    public int? CurrentCredentialsId { get; set; }
    public DateTime? AccountConfirmedAtUtc { get; set; }

    /// <summary>
    /// Kept apart from CurrentCredentialsId, so a verification stays tied to the credential row
    /// that was actually checked.
    /// </summary>
    public int? ConnectionVerifiedCredentialsId { get; set; }
    public DateTime? ConnectionVerifiedAtUtc { get; set; }

    public DateTime? LastCallbackAtUtc { get; set; }
    public DateTime? LastTestPaymentAtUtc { get; set; }
    public DateTime? LastCallbackHashFailAtUtc { get; set; }
    public DateTime? CallbackMissingSinceUtc { get; set; }

    [Required, MaxLength(20)]
    public string FiscalDocumentChoice { get; set; } = "undecided";
    public DateTime? FiscalNoticeAcceptedAtUtc { get; set; }
    public Guid? FiscalNoticeAcceptedByUserId { get; set; }
    public DateTime? WentLiveAtUtc { get; set; }
    public Guid? WentLiveByUserId { get; set; }

    public bool TableOrderEnabled { get; set; }
    public bool TableOrderCardOnly { get; set; }
    public bool OnlineOrderEnabled { get; set; }
    public bool OnlineOrderCardOnly { get; set; }
    /// <summary>
    /// Unlike timestamps in the other models, CreatedAt and UpdatedAt have no default and stay
    /// DateTime.MinValue unless assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime UpdatedAt { get; set; }
    public Guid? UpdatedByUserId { get; set; }

    [Timestamp]
    public uint xmin { get; set; }
}

[Table("PaymentProviderCredentials")]
public class PaymentProviderCredential : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public int AccountId { get; set; }

    /// <summary>
    /// Required, and never serialized.
    /// </summary>
    [Required, JsonIgnore]
    public string CredentialsCiphertext { get; set; } = string.Empty;

    [Required, MaxLength(4)]
    public string MerchantIdLast4 { get; set; } = string.Empty;

    /// <summary>
    /// Sixty-four characters fit a SHA-256 digest written in hex.
    /// </summary>
    [Required, MaxLength(64)]
    public string MerchantIdSha256 { get; set; } = string.Empty;

    public int Version { get; set; }
    public DateTime CheckedAtUtc { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime? RetiredAtUtc { get; set; }
}
