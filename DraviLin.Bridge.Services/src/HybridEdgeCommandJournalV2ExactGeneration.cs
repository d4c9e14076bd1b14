/*
 * Pairs a dispatch bundle pin with a private copy of a canonical UTF-8 payload and a UTC freshness
 * window, and rejects any input that breaks the window or lacks a verified envelope signature.
 * Dispose wipes the payload in place and releases it. After that, reading CanonicalPayloadUtf8
 * throws ObjectDisposedException, while the pin and timestamps stay readable.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal sealed class HybridEdgeCommandJournalV2ExactGeneration : IDisposable
    {
        /// <summary>
        /// The payload must be 1 to 16777216 bytes (16 MiB), so an empty payload also fails.
        /// </summary>
        private const int MaximumCanonicalPayloadOctets = 16777216;

        /// <summary>
        /// Owned payload copy; null once disposed, and the getter treats null as the disposed
        /// state.
        /// </summary>
        private byte[]? _canonicalPayloadUtf8;

        internal HybridEdgeCommandJournalV2ExactGeneration(
            HybridEdgeCommandDispatchBundlePinV2 pin,
            ReadOnlySpan<byte> canonicalPayloadUtf8,
            DateTimeOffset issuedAtUtc,
            DateTimeOffset freshUntilUtc,
            DateTimeOffset staleUntilUtc,
            bool isEnvelopeSignatureVerified)
        {
            ArgumentNullException.ThrowIfNull(pin);
            if (canonicalPayloadUtf8.IsEmpty || canonicalPayloadUtf8.Length > MaximumCanonicalPayloadOctets)
            {
                throw new ArgumentOutOfRangeException(nameof(canonicalPayloadUtf8));
            }

            // All three times need a zero offset. The window must then satisfy issued < fresh <=
            // stale: issued 10:00 with fresh 10:05 and stale 10:05 passes, while stale 10:04
            // fails. The checks run in order, so the first bad argument is the one named.
            if (issuedAtUtc == default || issuedAtUtc.Offset != TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(issuedAtUtc));
            }

            if (freshUntilUtc.Offset != TimeSpan.Zero || freshUntilUtc <= issuedAtUtc)
            {
                throw new ArgumentOutOfRangeException(nameof(freshUntilUtc));
            }

            if (staleUntilUtc.Offset != TimeSpan.Zero || staleUntilUtc < freshUntilUtc)
            {
                throw new ArgumentOutOfRangeException(nameof(staleUntilUtc));
            }

            // Because an unverified signature throws, IsEnvelopeSignatureVerified is true on every
            // constructed instance.
            if (!isEnvelopeSignatureVerified)
            {
                throw new InvalidDataException("Exact generation envelope signature verification is required.");
            }

            Pin = pin;
            // ToArray copies the caller's span, so later changes to the caller's buffer do not
            // reach this instance.
            _canonicalPayloadUtf8 = canonicalPayloadUtf8.ToArray();
            IssuedAtUtc = issuedAtUtc;
            FreshUntilUtc = freshUntilUtc;
            StaleUntilUtc = staleUntilUtc;
            IsEnvelopeSignatureVerified = isEnvelopeSignatureVerified;
        }

        internal HybridEdgeCommandDispatchBundlePinV2 Pin { get; }

        internal DateTimeOffset IssuedAtUtc { get; }

        internal DateTimeOffset FreshUntilUtc { get; }

        internal DateTimeOffset StaleUntilUtc { get; }

        internal bool IsEnvelopeSignatureVerified { get; }

        internal ReadOnlyMemory<byte> CanonicalPayloadUtf8
        {
            get
            {
                // The returned memory wraps the stored array rather than a copy, so memory
                // obtained before Dispose reads as zeros afterwards.
                return _canonicalPayloadUtf8 ?? throw new ObjectDisposedException(nameof(HybridEdgeCommandJournalV2ExactGeneration));
            }
        }

        public void Dispose()
        {
            // Only the caller that swaps out a non-null array zeroes it, so repeated or concurrent
            // Dispose calls wipe it once.
            byte[]? payload = Interlocked.Exchange(ref _canonicalPayloadUtf8, null);
            if (payload is not null)
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
    }
}
