/*
 * Replays finalized durable realtime events to a stream in batches of up to 256 and returns the
 * highest event id the client has been given. Each step that touches storage runs under its own
 * short projection-serving reader lease, released in a finally block: the batch query, each
 * candidate publication and each opaque cursor write. Candidates are published, hidden or
 * deferred. When hidden events leave the scan ahead of the last published id, an opaque cursor
 * covers the gap. A null result at any step stops the replay.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Win32;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Outcome of one candidate. Deferred ends the sequence. Hidden advances only the scan cursor.
    /// Published advances both the scan cursor and the last published id.
    /// </summary>
    private enum LocalNodeRealtimeCandidatePublication
    {
        Deferred,
        Hidden,
        Published
    }

    /// <summary>
    /// Writes an opaque cursor spanning lastPublishedEventId to scannedEventId under a fresh reader
    /// lease. It returns null without writing when no lease is available, and otherwise returns
    /// whatever id PublishRealtimeOpaqueCursorAsync reports.
    /// </summary>
    [LocalNodeOperationalWriteBoundary(
        LocalNodeResponsibilityBoundary.LocalNodeHost,
        "Generated migration exception locator = LOC-00425. This is a transport-only Local Node host replay/framing path. It performs no packaged projection materialization, no SQLite write/migration/checkpoint, no cloud/customer/Ana write, and no operational success authority.")]
    private async Task<long?> TryPublishRealtimeOpaqueCursorAsync(
        Stream stream,
        LocalNodeDurableRealtimeReader durableReader,
        LocalNodeRealtimeReplayScope replayScope,
        LocalNodeRealtimePublicationContext publicationContext,
        long lastPublishedEventId,
        long scannedEventId,
        CancellationToken cancellationToken)
    {
        LocalNodeDatabaseAccessGate.LocalNodeDatabaseAccessGateLease? projectionLease =
            await TryAcquireProjectionServingReaderAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (projectionLease == null)
            {
                return null;
            }

            return await PublishRealtimeOpaqueCursorAsync(
                    stream,
                    durableReader,
                    replayScope,
                    publicationContext,
                    lastPublishedEventId,
                    scannedEventId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The lease is null when acquisition failed, so only a granted lease is released.
            if (projectionLease != null)
            {
                await projectionLease.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Walks candidates after lastEventId and returns the new published lower bound, or null when a
    /// lease or cursor write fails. Deferred candidates and short batches both end the walk after
    /// flushing any hidden tail as an opaque cursor.
    /// </summary>
    [LocalNodeOperationalWriteBoundary(
        LocalNodeResponsibilityBoundary.LocalNodeHost,
        "Generated migration exception locator = LOC-00428. This is a transport-only Local Node host replay/candidate publication path. It performs no packaged projection materialization, no SQLite write/migration/checkpoint, no cloud/customer/Ana write, and no operational success authority.")]
    private async Task<long?> PublishRealtimeCandidateSequenceAsync(
        Stream stream,
        LocalNodeRealtimeReplayScope replayScope,
        LocalNodeRealtimePublicationContext publicationContext,
        long lastEventId,
        CancellationToken cancellationToken)
    {
        var durableReader = _durableRealtimeReader
            ?? throw new InvalidOperationException("Durable realtime replay requires the durable event reader.");
        // scanCursor marks how far events have been examined. It can run ahead of lastEventId
        // while candidates are hidden.
        var scanCursor = lastEventId;

        while (true)
        {
            LocalNodeRealtimeReplayBatch replayBatch;
            LocalNodeDatabaseAccessGate.LocalNodeDatabaseAccessGateLease? batchLease =
                await TryAcquireProjectionServingReaderAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                if (batchLease == null)
                {
                    return null;
                }

                // The lease covers only the query. It is released before candidates are published,
                // and each candidate then takes its own lease.
                replayBatch = await durableReader.GetFinalizedBatchAfterAsync(
                    replayScope,
                    scanCursor,
                    256,
                    cancellationToken,
                    lastEventId)
                    .ConfigureAwait(false);

                // The test hook runs while the batch lease is still held, right after the query.
                if (_realtimeReplayFaultInjector != null)
                {
                    await _realtimeReplayFaultInjector.Invoke(
                            LocalNodeRealtimeReplayFaultStage.AfterBatchQuery,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                if (batchLease != null)
                {
                    await batchLease.DisposeAsync();
                }
            }

            // Every scanned event must come back as a candidate, and the last candidate must equal
            // ScannedThroughEventId. Otherwise the scan position would drift from the ids actually
            // seen.
            if (replayBatch.CandidateEventIds.Count != replayBatch.ScannedCount ||
                (replayBatch.CandidateEventIds.Count > 0 &&
                    replayBatch.CandidateEventIds[^1] != replayBatch.ScannedThroughEventId))
            {
                throw new InvalidDataException("Durable realtime replay candidate batch is inconsistent.");
            }

            foreach (var candidateEventId in replayBatch.CandidateEventIds)
            {
                // Ids must rise strictly past the scan cursor. A repeat or a step backwards would
                // republish events or move the cursor back.
                if (candidateEventId <= scanCursor)
                {
                    throw new InvalidDataException("Durable realtime replay returned a non-monotonic event id.");
                }

                // The timestamp is taken before the lease wait, so the measured hydration time
                // includes that wait.
                var hydrationStartedTimestamp = Stopwatch.GetTimestamp();
                LocalNodeRealtimeCandidatePublication publication;
                LocalNodeDatabaseAccessGate.LocalNodeDatabaseAccessGateLease? projectionLease =
                    await TryAcquireProjectionServingReaderAsync(cancellationToken).ConfigureAwait(false);

                try
                {
                    if (projectionLease == null)
                    {
                        return null;
                    }

                    publication = await PublishRealtimeCandidateAsync(
                            stream,
                            durableReader,
                            replayScope,
                            publicationContext,
                            lastEventId,
                            candidateEventId,
                            cancellationToken,
                            hydrationStartedTimestamp)
                        .ConfigureAwait(false);
                }
                finally
                {
                    if (projectionLease != null)
                    {
                        await projectionLease.DisposeAsync();
                    }
                }

                if (publication == LocalNodeRealtimeCandidatePublication.Deferred)
                {
                    // Example: lastEventId 10, then 11 is hidden, 12 is hidden and 13 is deferred.
                    // scanCursor is 12 here, so a cursor for 10 to 12 is written before returning.
                    // If the first candidate defers, scanCursor equals lastEventId and nothing is
                    // written.
                    if (scanCursor > lastEventId)
                    {
                        var publishedLowerBound = await TryPublishRealtimeOpaqueCursorAsync(
                                stream,
                                durableReader,
                                replayScope,
                                publicationContext,
                                lastEventId,
                                scanCursor,
                                cancellationToken)
                            .ConfigureAwait(false);
                        if (!publishedLowerBound.HasValue)
                        {
                            return null;
                        }

                        lastEventId = publishedLowerBound.Value;
                    }

                    // The deferred candidate is not consumed, so the returned bound stays below
                    // it.
                    return lastEventId;
                }

                // The scan cursor moves only after a non-deferred outcome. Hidden events are
                // therefore skipped by later batch queries without raising the published bound.
                scanCursor = candidateEventId;
                if (publication == LocalNodeRealtimeCandidatePublication.Published)
                {
                    lastEventId = candidateEventId;
                }
            }

            // A batch shorter than 256 means the replay has caught up. A full batch loops to query
            // again from scanCursor. An empty batch also ends here and still flushes a hidden tail
            // left by an earlier full batch.
            if (replayBatch.ScannedCount < 256)
            {
                // Example: lastEventId 10, candidates 11 published, 12 hidden, 13 hidden, 3
                // scanned. lastEventId becomes 11 and scanCursor becomes 13, so a cursor for 11 to
                // 13 is written. Its returned id becomes the result.
                if (scanCursor > lastEventId)
                {
                    var publishedLowerBound = await TryPublishRealtimeOpaqueCursorAsync(
                            stream,
                            durableReader,
                            replayScope,
                            publicationContext,
                            lastEventId,
                            scanCursor,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (!publishedLowerBound.HasValue)
                    {
                        return null;
                    }

                    lastEventId = publishedLowerBound.Value;
                }

                return lastEventId;
            }
        }
    }
}
