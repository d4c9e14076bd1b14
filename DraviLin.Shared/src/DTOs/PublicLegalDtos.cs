/*
 * Carries the current public legal documents, re-consent checks, and the requests and replies for
 * recording consent. Recording works both for signed-in re-consent and for public or device
 * evidence tied to a business session. A re-consent check returns pending items plus an optional
 * one-time prompt. The matching request can carry several document version ids and the prompt
 * acknowledgement together.
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// Current public legal documents and consent notices.
/// </summary>
public class CurrentLegalDocumentsDto
{
    /// <summary>
    /// Three documents are non-nullable and the rest nullable, yet none is initialized, so the
    /// non-nullable ones stay null until assigned.
    /// </summary>
    public LegalDocumentDto TermsOfService { get; set; }
    public LegalDocumentDto PrivacyPolicy { get; set; }
    public LegalDocumentDto? KvkkDisclosure { get; set; }
    public LegalDocumentDto Cookies { get; set; }
    public LegalDocumentDto? CookiePreferences { get; set; }
    public LegalDocumentDto? QrCustomerDisclosure { get; set; }
    public LegalDocumentDto? QrCustomerTerms { get; set; }
    public LegalDocumentDto? StaffUserDisclosure { get; set; }
    public LegalDocumentDto? DataProcessingAddendum { get; set; }
    public LegalDocumentDto? SubprocessorList { get; set; }
    public LegalDocumentDto? InternationalTransferMatrix { get; set; }
    public LegalDocumentDto? RetentionDeletionPolicy { get; set; }
    public LegalDocumentDto? SecurityCompliance { get; set; }
}

public class ReconsentCheckResponseDto
{
    public List<PendingReconsentDto> PendingReconsents { get; set; } = [];
    public bool RequiresReconsent { get; set; }
    /// <summary>
    /// PendingCount is computed from the list on each read, so it always matches PendingReconsents;
    /// RequiresReconsent is set separately and nothing here keeps it in step.
    /// </summary>
    public int PendingCount => PendingReconsents.Count;

    /// <summary>
    /// Optional one-time sözleşme onayı prompt.
    /// </summary>
    public OkcAcknowledgementPromptDto? OkcAcknowledgement { get; set; }
}

/// <summary>One-time sözleşme onayı prompt payload.</summary>
public class OkcAcknowledgementPromptDto
{
    public int TermsDocumentVersionId { get; set; }
    public string TermsVersion { get; set; } = string.Empty;
    public string? Summary { get; set; }
}

public class RecordReconsentRequestDto
{
    /// <summary>
    /// Offers both a single VersionId with DocumentType and a list of DocumentVersionIds; this type
    /// does not say which one wins.
    /// </summary>
    public int? VersionId { get; set; }
    public string? DocumentType { get; set; }
    public DateTime? ConsentDate { get; set; }
    public List<int> DocumentVersionIds { get; set; } = [];

    /// <summary>
    /// Caller acknowledges the current sözleşme version in the same re-consent request.
    /// </summary>
    public bool AcknowledgedOkc { get; set; }
}

/// <summary>
/// Consent evidence submitted by public/device flows for a business session.
/// </summary>
public class PublicConsentEvidenceRequestDto
{
    public string BusinessSlug { get; set; }
    public string SessionToken { get; set; }
    public string SubjectIdentifier { get; set; }
    public string SubjectType { get; set; } = "QrVisitor";
    public string Context { get; set; }
    /// <summary>
    /// Metadata has no initializer, so it is null unless sent, while Consents starts empty.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; }
    public List<PublicConsentEvidenceItemDto> Consents { get; set; } = [];
}

public class PublicConsentEvidenceItemDto
{
    public string ConsentType { get; set; } = string.Empty;
    /// <summary>
    /// IsGranted defaults to true, so an item that omits the flag counts as granted.
    /// </summary>
    public bool IsGranted { get; set; } = true;
    public string DocumentType { get; set; }
    public int? LegalDocumentVersionId { get; set; }
    public DateTime? GrantedAt { get; set; }
    public string Purpose { get; set; }
    public string Context { get; set; }
}

public class PublicConsentEvidenceResponseDto
{
    public bool Success { get; set; }
    public int RecordedCount { get; set; }
    public List<int> EvidenceIds { get; set; } = [];
}
