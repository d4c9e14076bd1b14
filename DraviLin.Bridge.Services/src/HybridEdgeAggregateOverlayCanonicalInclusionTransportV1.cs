/*
 * Posts a canonical inclusion request to the cloud command endpoint and accepts the reply only
 * after layered checks. SendAsync first confirms that the local configuration matches the scope
 * and builds the endpoint from the configured API authority. It then sends the bytes with the
 * device bearer token under a linked 60-second timeout. The reply must have status 200 and an
 * unchanged request URI, use a JSON content type, declare a length within the cap, and normalize
 * to the same canonical bundle bytes as the request. Every failure, including exceptions and
 * cancellation, becomes an Unavailable result with a reason code instead of a throw.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging.Abstractions;
namespace DraviLin.Bridge.Services;
/// <summary>
/// Available always carries reason ok; Unavailable carries an empty array rather than null, so
/// callers can read CanonicalEnvelopeUtf8 without a null check.
/// </summary>
internal sealed record HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1(bool IsAvailable,string Reason,byte[] CanonicalEnvelopeUtf8){internal static HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1 Available(byte[] canonicalEnvelopeUtf8)=>new(true,"ok",canonicalEnvelopeUtf8);internal static HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1 Unavailable(string reason)=>new(false,reason,Array.Empty<byte>());}
/// <summary>
/// The constructor rejects null dependencies at once. Replies are refused unless their declared
/// Content-Length is at most MaximumResponseBytes, and the body read is capped at the same limit.
/// </summary>
internal sealed class HybridEdgeAggregateOverlayCanonicalInclusionCloudClientV1 : IHybridEdgeAggregateOverlayCanonicalInclusionCloudClientV1{internal const string CommandPath="/api/hybrid-edge/commands/aggregate-overlay-canonical-inclusions";internal static readonly TimeSpan RequestTimeout=TimeSpan.FromSeconds(60);const int MaximumResponseBytes=4259840;readonly ConfigurationService _configurationService;readonly IHttpClientFactory _httpClientFactory;public HybridEdgeAggregateOverlayCanonicalInclusionCloudClientV1(ConfigurationService configurationService,IHttpClientFactory httpClientFactory){_configurationService=configurationService??throw new ArgumentNullException(nameof(configurationService));_httpClientFactory=httpClientFactory??throw new ArgumentNullException(nameof(httpClientFactory));}
/// <summary>
/// The request memory is copied once so the bytes sent are exactly the bytes normalized later for
/// comparison. ResponseHeadersRead lets status, URI, content type and declared length be checked
/// before any body is read. A reply without Content-Length, such as a chunked one, is rejected. The
/// reply counts as valid only when the request, normalized under the request schema, and the
/// response, normalized under the response schema, are byte-equal.
/// </summary>
public async Task<HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1> SendAsync(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,ReadOnlyMemory<byte> canonicalRequestUtf8,CancellationToken cancellationToken){if(!TryPrepare(_configurationService.GetConfiguration(),scope,out var endpoint,out var deviceToken))return Unavailable("canonical_inclusion_context_unavailable");byte[] requestBytes=canonicalRequestUtf8.ToArray();HttpRequestMessage? request=null;CancellationTokenSource? timeout=null;try{request=new(HttpMethod.Post,endpoint);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",deviceToken);request.Content=new ByteArrayContent(requestBytes);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json"){CharSet="utf-8"};timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(RequestTimeout);var client=_httpClientFactory.CreateClient(HybridEdgeBundleCloudDeliveryClient.HttpClientName);using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);if(response.StatusCode!=HttpStatusCode.OK||!ExpectedResponseUri(response,endpoint))return Unavailable("canonical_inclusion_cloud_unavailable");if(!HasJsonContentType(response.Content.Headers.ContentType))return Unavailable("canonical_inclusion_cloud_unavailable");if(response.Content.Headers.ContentLength is not long length||length>MaximumResponseBytes)return Unavailable("canonical_inclusion_cloud_unavailable");byte[] canonicalResponse=await ReadBoundedAsync(response.Content,MaximumResponseBytes,timeout.Token).ConfigureAwait(false);if(!HybridEdgeTransportCanonicalization.TryNormalizeExactBundle(requestBytes,HybridEdgeAggregateOverlayCanonicalInclusionCloudRequestCodecV1.ContainerSchemaId,HybridEdgeAggregateOverlayCanonicalInclusionCloudRequestCodecV1.MaximumEnvelopeBytes,out var canonicalRequest)||!HybridEdgeTransportCanonicalization.TryNormalizeExactBundle(canonicalResponse,HybridEdgeAggregateOverlayCanonicalInclusionCloudResponseV1.ContainerSchemaId,HybridEdgeAggregateOverlayCanonicalInclusionCloudResponseV1.MaximumEnvelopeBytes,out var returnedCanonical)||!canonicalRequest.AsSpan().SequenceEqual(returnedCanonical))return Unavailable("canonical_inclusion_cloud_unavailable");return HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1.Available(canonicalResponse);}catch
{
    // Catching everything turns timeouts, caller cancellation, network errors and body-limit
    // failures into the same unavailable reason. The finally block disposes the timeout source and
    // request, while the response is disposed by its using.
    return Unavailable("canonical_inclusion_cloud_unavailable");}finally{timeout?.Dispose();request?.Dispose();}}
/// <summary>
/// Every check must pass. The business id must be present and equal the scope's. The device id's
/// "D" string form must match CloudBridgeDeviceId ordinally, so differently cased or braced forms
/// fail. The node id must match, and the device token must pass the credential format check with
/// limit 256. The scope's local device id must already be in normalized form, since normalizing it
/// must not change it. On failure, the outputs are left as null and an empty token.
/// </summary>
static bool TryPrepare(Configuration configuration,HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,out Uri endpoint,out string deviceToken){endpoint=null!;deviceToken=string.Empty;if(configuration.BusinessId is not {} businessId||businessId!=scope.BusinessId||configuration.DeviceId is null||!string.Equals(configuration.DeviceId.Value.ToString("D"),scope.CloudBridgeDeviceId,StringComparison.Ordinal)||!string.Equals(configuration.LocalNode?.NodeId,scope.NodeId,StringComparison.Ordinal)||!HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(configuration.DeviceToken,256)||!HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(scope.LocalDeviceId,out var localDevice)||!string.Equals(localDevice,scope.LocalDeviceId,StringComparison.Ordinal)||!TryResolveApiBaseUri(configuration.ApiUrl,out var baseUri))return false;endpoint=new(baseUri,CommandPath);deviceToken=configuration.DeviceToken;return true;}
/// <summary>
/// Accepts only an absolute http or https URL with no user info after trimming, and allows plain
/// http only for loopback hosts or localhost. Only scheme, host and port are kept, so a configured
/// path such as /v1 is dropped and CommandPath, which starts with a slash, always resolves from the
/// root.
/// </summary>
static bool TryResolveApiBaseUri(string? value,out Uri baseUri){baseUri=null!;if(!Uri.TryCreate(value?.Trim(),UriKind.Absolute,out var parsed)||parsed.Scheme is not ("http" or "https")||!string.IsNullOrEmpty(parsed.UserInfo))return false;var loopback=parsed.IsLoopback||parsed.Host.Equals("localhost",StringComparison.OrdinalIgnoreCase);if(!parsed.Scheme.Equals(Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase)&&!loopback)return false;baseUri=new(parsed.GetLeftPart(UriPartial.Authority));return true;}
/// <summary>
/// ExpectedResponseUri rejects a reply whose request message is missing or whose request URI no
/// longer equals the endpoint, for example after a followed redirect.
/// </summary>
static Task<byte[]> ReadBoundedAsync(HttpContent content,int maximumBytes,CancellationToken cancellationToken)=>HybridEdgeBoundedHttpBodyReader.ReadAsync(content,maximumBytes,cancellationToken);static bool ExpectedResponseUri(HttpResponseMessage response,Uri expected){var actual=response.RequestMessage?.RequestUri;return actual is not null&&Uri.Compare(actual,expected,UriComponents.AbsoluteUri,UriFormat.SafeUnescaped,StringComparison.Ordinal)==0;}
/// <summary>
/// Media type and charset compare case-insensitively, and quotes around the charset are stripped,
/// so charset="UTF-8" passes while a missing charset is also accepted.
/// </summary>
static bool HasJsonContentType(MediaTypeHeaderValue? value)=>value is not null&&string.Equals(value.MediaType,"application/json",StringComparison.OrdinalIgnoreCase)&&(string.IsNullOrEmpty(value.CharSet)||string.Equals(value.CharSet.Trim('"'),"utf-8",StringComparison.OrdinalIgnoreCase));
static HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1 Unavailable(string reason)=>HybridEdgeAggregateOverlayCanonicalInclusionCloudResultV1.Unavailable(reason);}
