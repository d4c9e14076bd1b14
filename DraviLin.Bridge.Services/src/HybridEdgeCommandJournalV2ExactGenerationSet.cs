/*
 * Groups exact generations so that each bundle type appears at most once, and hands out one
 * generation per requested type. The set owns its generations. Disposing it, once, disposes every
 * member, so payloads taken through Require become unreadable. After disposal, Generations and
 * Require throw ObjectDisposedException.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services
{
    internal sealed class HybridEdgeCommandJournalV2ExactGenerationSet : IDisposable
    {
        private readonly ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> _generations;
        private int _disposed;

        internal HybridEdgeCommandJournalV2ExactGenerationSet(
            ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> generations)
        {
            // Rejects a default or empty array, any null element, and duplicate bundle types
            // compared ordinally, so "A" and "a" count as different. The null check comes first,
            // so the Pin lookup never reaches a null element.
            if (generations.IsDefaultOrEmpty ||
                generations.Any(static generation => generation is null) ||
                generations.Select(static generation => generation.Pin.BundleType).Distinct(StringComparer.Ordinal).Count() != generations.Length)
            {
                throw new ArgumentException(
                    "A non-empty exact generation set with unique bundle types is required.",
                    nameof(generations));
            }

            _generations = [.. generations];
        }

        internal ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> Generations
        {
            get
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                return _generations;
            }
        }

        internal HybridEdgeCommandJournalV2ExactGeneration Require(string bundleType)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(bundleType);
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

            HybridEdgeCommandJournalV2ExactGeneration[] matches =
                _generations.Where(
                    generation => string.Equals(generation.Pin.BundleType, bundleType, StringComparison.Ordinal))
                .ToArray();
            // The constructor already rules out duplicates, so a failure here means no generation
            // has the requested type.
            if (matches.Length != 1)
            {
                throw new InvalidDataException("The exact Hybrid Edge bundle generation set is incomplete.");
            }

            return matches[0];
        }

        public void Dispose()
        {
            // The flag flips only once, so a second Dispose returns without disposing the
            // generations again.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Every contained generation is disposed here, which wipes its payload even if a
            // caller still holds it.
            foreach (HybridEdgeCommandJournalV2ExactGeneration generation in _generations)
            {
                generation.Dispose();
            }
        }
    }
}
