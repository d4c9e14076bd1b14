/*
 * Keeps a local SQLite overlay of customer contacts created on this node, and reads each one back
 * joined to the "customer.created" journal entry that produced it. CreateSideEffect wraps a
 * contact in an object that the command journal calls with its open connection, transaction and
 * write context, so the contact row and the journal entry commit or roll back together. ReadAsync
 * and both ResolveActiveCreateContactAsync overloads return a contact only while its journal entry
 * is pending, dispatching, ack_uncertain or acked, and they reject any row whose provenance fields
 * are malformed. ReadCreateDependenciesAsync reads the same provenance from the journal table
 * alone. RemoveCanonicalizedAsync deletes overlay rows for the given ids in a single transaction.
 */
using System.Data;
using System.Globalization;
using System.IO;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCustomerContactStore
{
    /// <summary>
    /// Every SQL statement below writes this table name out literally, so renaming the table means
    /// changing the constant and each query together.
    /// </summary>
    internal const string TableName = "hybrid_edge_customer_contacts";
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Supplies the updated_at_utc stamp written by ApplyAsync, so tests can substitute a fixed
    /// clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public HybridEdgeCustomerContactStore(
        LocalNodeDatabaseService database,
        TimeProvider timeProvider)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _timeProvider = timeProvider
            ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Nothing is written here. The returned object holds the contact until the journal invokes it
    /// with its own transaction, and only then is the contact checked against the command.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateSideEffect(
        PosCustomerContactV1 contact)
    {
        return new CustomerContactSideEffect(this, contact);
    }

    /// <summary>
    /// Returns every active overlay contact for the business, sorted by stable id using byte-wise
    /// comparison, or throws if there are more than 5000 or any row is malformed.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeLocalCustomerContactV1>> ReadAsync(
        int businessId,
        CancellationToken cancellationToken)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId));
        }

        // A connection of its own with no transaction, so this read cannot see uncommitted writes
        // from other connections. Use the transactional ResolveActiveCreateContactAsync overload
        // for that case.
        await using SqliteConnection connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        // Creates the table first, since on a fresh database the SELECT would otherwise fail with
        // "no such table".
        await EnsureSchemaAsync(connection, transaction: null, cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // The inner join drops any contact whose creating journal entry is missing, has another
        // command type, or is in none of the four listed transport states. It also matches
        // business, aggregate type and id, so a receipt cannot be attached to another customer.
        // LIMIT 5001 fetches one row past the cap so that an oversized set is detected below
        // rather than silently truncated.
        command.CommandText = """
            SELECT contact.customer_stable_sync_id, contact.business_id,
                   contact.name, contact.phone, contact.email,
                   contact.address, contact.is_active,
                   contact.created_at_utc, contact.updated_at_utc,
                   journal.operation_id, journal.receipt_id,
                   journal.deterministic_result_hash
            FROM hybrid_edge_customer_contacts AS contact
            INNER JOIN hybrid_edge_command_v2_journal AS journal
                ON journal.receipt_id = contact.receipt_id
               AND journal.business_id = contact.business_id
               AND journal.aggregate_type = 'customer'
               AND journal.aggregate_id = contact.customer_stable_sync_id
               AND journal.command_type = $commandType
            WHERE contact.business_id = $businessId
              AND contact.state = 'active'
              AND journal.transport_state IN (
                  'pending', 'dispatching', 'ack_uncertain', 'acked')
            ORDER BY contact.customer_stable_sync_id COLLATE BINARY
            LIMIT 5001;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue(
            "$commandType",
            "customer.created");
        var contacts = new List<HybridEdgeLocalCustomerContactV1>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string operationId = reader.GetString(9);
            string receiptId = reader.GetString(10);
            string resultHash = reader.GetString(11);
            // A single malformed row fails the whole read instead of being skipped. The operation
            // id must be a hyphenated GUID, the receipt must pass IsSupported, and the hash must
            // be 64 lowercase hex characters.
            if (!Guid.TryParseExact(operationId, "D", out _)
                || !HybridEdgeOperationalReceiptIdV1.IsSupported(receiptId)
                || !IsLowerSha256(resultHash))
            {
                throw new InvalidDataException(
                    "The local customer creation provenance is invalid.");
            }

            // This builds the same object as CreateLocalContact, and the ordinals follow the
            // SELECT column order, so changing the column list means updating both. is_active is
            // stored as 0 or 1 and maps to true only for 1.
            contacts.Add(new HybridEdgeLocalCustomerContactV1(
                new PosCustomerContactV1(
                null,
                reader.GetString(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt64(6) == 1,
                ParseUtc(reader.GetString(7)),
                ParseUtc(reader.GetString(8)),
                1L,
                null),
                new HybridEdgeLocalCustomerCreateDependencyV1(
                    operationId,
                    receiptId,
                    resultHash)));
        }

        // With 5000 rows the read succeeds, while a 5001st row makes it throw. The business check
        // guards against the projection returning rows of another business.
        if (contacts.Count > 5000
            || contacts.Any(contact => contact.Contact.BusinessId != businessId))
        {
            throw new InvalidDataException(
                "The local customer contact projection is invalid.");
        }

        return contacts.AsReadOnly();
    }

    /// <summary>
    /// Resolves a single contact outside any transaction by loading the whole list through
    /// ReadAsync and filtering it, so it also throws whenever ReadAsync would, for example when
    /// there are more than 5000 contacts.
    /// </summary>
    internal async Task<HybridEdgeLocalCustomerContactV1?>
        ResolveActiveCreateContactAsync(
            int businessId,
            string customerStableSyncId,
            CancellationToken cancellationToken)
    {
        // Guid.Empty parses successfully in "D" format, so it is rejected separately. The original
        // string, not the parsed GUID, is used for the ordinal comparison below.
        if (businessId <= 0
            || !Guid.TryParseExact(customerStableSyncId, "D", out Guid stableId)
            || stableId == Guid.Empty)
        {
            throw new ArgumentException(
                "The local customer-create resolution binding is invalid.");
        }

        // Take(2) is enough to tell "exactly one" from "more than one" without scanning the rest
        // of the list.
        HybridEdgeLocalCustomerContactV1[] matches = (await ReadAsync(
            businessId,
            cancellationToken).ConfigureAwait(false))
            .Where(contact => string.Equals(
                contact.Contact.CustomerStableSyncId,
                customerStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // No match returns null, one match returns it, and two or more throw instead of picking
        // one.
        return matches.Length switch
        {
            0 => null,
            1 => matches[0],
            _ => throw new InvalidDataException(
                "The local customer creation provenance is ambiguous."),
        };
    }

    /// <summary>
    /// Transactional overload. The query runs on the caller's connection and transaction, so it
    /// sees rows the caller has written but not yet committed, and it is narrowed in SQL to the one
    /// stable id.
    /// </summary>
    internal async Task<HybridEdgeLocalCustomerContactV1?>
        ResolveActiveCreateContactAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string customerStableSyncId,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Rejects a transaction that belongs to a different connection, because the command below
        // is attached to both.
        if (transaction.Connection != connection
            || businessId <= 0
            || !Guid.TryParseExact(customerStableSyncId, "D", out Guid stableId)
            || stableId == Guid.Empty)
        {
            throw new ArgumentException(
                "The local customer-create resolution binding is invalid.");
        }

        // Creating the schema inside the caller's transaction means a rollback also undoes the
        // table creation.
        await EnsureSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT 2 is enough to detect ambiguity. The newest journal sequence comes first, but two
        // rows still throw below rather than letting the first one win.
        command.CommandText = """
            SELECT contact.customer_stable_sync_id, contact.business_id,
                   contact.name, contact.phone, contact.email,
                   contact.address, contact.is_active,
                   contact.created_at_utc, contact.updated_at_utc,
                   journal.operation_id, journal.receipt_id,
                   journal.deterministic_result_hash
            FROM hybrid_edge_customer_contacts AS contact
            INNER JOIN hybrid_edge_command_v2_journal AS journal
                ON journal.receipt_id = contact.receipt_id
               AND journal.business_id = contact.business_id
               AND journal.aggregate_type = 'customer'
               AND journal.aggregate_id = contact.customer_stable_sync_id
               AND journal.command_type = $commandType
            WHERE contact.business_id = $businessId
              AND contact.customer_stable_sync_id = $stableId
              AND contact.state = 'active'
              AND journal.transport_state IN (
                  'pending', 'dispatching', 'ack_uncertain', 'acked')
            ORDER BY journal.local_sequence DESC
            LIMIT 2;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$stableId", customerStableSyncId);
        command.Parameters.AddWithValue(
            "$commandType",
            "customer.created");
        var matches = new List<HybridEdgeLocalCustomerContactV1>(2);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // CreateLocalContact checks each row's provenance and throws on the first malformed
            // row.
            matches.Add(CreateLocalContact(reader));
        }

        return matches.Count switch
        {
            0 => null,
            1 => matches[0],
            _ => throw new InvalidDataException(
                "The local customer creation provenance is ambiguous."),
        };
    }

    /// <summary>
    /// Maps each customer stable id to the provenance of its "customer.created" journal entry, read
    /// only from journal entries with no branch. Only the journal table is queried, so no overlay
    /// schema is needed.
    /// </summary>
    internal async Task<
        IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>>
        ReadCreateDependenciesAsync(
            int businessId,
            CancellationToken cancellationToken)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId));
        }

        await using SqliteConnection connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // Entries for the same aggregate come out adjacent, ordered by local sequence. LIMIT 5001
        // again reads one past the cap.
        command.CommandText = """
            SELECT aggregate_id, operation_id, receipt_id,
                   deterministic_result_hash
            FROM hybrid_edge_command_v2_journal
            WHERE business_id = $businessId
              AND branch_id IS NULL
              AND aggregate_type = 'customer'
              AND command_type = $commandType
              AND transport_state IN (
                  'pending', 'dispatching', 'ack_uncertain', 'acked')
            ORDER BY aggregate_id COLLATE BINARY, local_sequence
            LIMIT 5001;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue(
            "$commandType",
            "customer.created");
        // Ordinal keys mean stable ids that differ only in letter case count as different
        // customers.
        var dependencies =
            new Dictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>(
                StringComparer.Ordinal);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string stableId = reader.GetString(0);
            string operationId = reader.GetString(1);
            string receiptId = reader.GetString(2);
            string resultHash = reader.GetString(3);
            // TryAdd fails on a second entry for an id already added, so two create entries for
            // one customer throw. A malformed field throws with the same message.
            if (!Guid.TryParseExact(stableId, "D", out _)
                || !Guid.TryParseExact(operationId, "D", out _)
                || !HybridEdgeOperationalReceiptIdV1.IsSupported(receiptId)
                || !IsLowerSha256(resultHash)
                || !dependencies.TryAdd(
                    stableId,
                    new HybridEdgeLocalCustomerCreateDependencyV1(
                        operationId,
                        receiptId,
                        resultHash)))
            {
                throw new InvalidDataException(
                    "The local customer creation dependency set is ambiguous.");
            }
        }

        // At most 5001 rows arrive, and each is a distinct key or has already thrown, so a count
        // of 5001 means the journal holds more than the cap.
        if (dependencies.Count > 5000)
        {
            throw new InvalidDataException(
                "The local customer creation dependency set is oversized.");
        }

        return dependencies;
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f. An otherwise valid hash in uppercase, or one
    /// of 63 characters, is rejected.
    /// </summary>
    private static bool IsLowerSha256(string value)
    {
        return value.Length == 64
            && value.All(static character => character
                is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Maps one row of the 12-column contact/journal SELECT after validating its provenance. The
    /// first argument is always null, the version is fixed at 1 and the last argument is null.
    /// </summary>
    private static HybridEdgeLocalCustomerContactV1 CreateLocalContact(
        SqliteDataReader reader)
    {
        string operationId = reader.GetString(9);
        string receiptId = reader.GetString(10);
        string resultHash = reader.GetString(11);
        if (!Guid.TryParseExact(operationId, "D", out _)
            || !HybridEdgeOperationalReceiptIdV1.IsSupported(receiptId)
            || !IsLowerSha256(resultHash))
        {
            throw new InvalidDataException(
                "The local customer creation provenance is invalid.");
        }

        return new HybridEdgeLocalCustomerContactV1(
            new PosCustomerContactV1(
                null,
                reader.GetString(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt64(6) == 1,
                ParseUtc(reader.GetString(7)),
                ParseUtc(reader.GetString(8)),
                1L,
                null),
            new HybridEdgeLocalCustomerCreateDependencyV1(
                operationId,
                receiptId,
                resultHash));
    }

    /// <summary>
    /// Deletes overlay rows for the given stable ids. Duplicates are collapsed with ordinal
    /// comparison, an empty set returns before any connection is opened, and ids with no row delete
    /// nothing without error.
    /// </summary>
    internal async Task RemoveCanonicalizedAsync(
        int businessId,
        IReadOnlyCollection<string> canonicalStableIds,
        CancellationToken cancellationToken)
    {
        if (businessId <= 0 || canonicalStableIds is null)
        {
            throw new ArgumentException(
                "The customer overlay reconciliation scope is invalid.");
        }

        string[] exact = canonicalStableIds.Distinct(StringComparer.Ordinal)
            .ToArray();
        if (exact.Length == 0)
        {
            return;
        }

        await using SqliteConnection connection = await _database.OpenConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        // All deletes share one transaction. If one fails or is cancelled, disposing the
        // uncommitted transaction rolls all of them back.
        await using SqliteTransaction transaction = connection.BeginTransaction();
        await EnsureSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        foreach (string stableId in exact)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                DELETE FROM hybrid_edge_customer_contacts
                WHERE business_id = $businessId
                  AND customer_stable_sync_id = $stableId;
                """;
            command.Parameters.AddWithValue("$businessId", businessId);
            command.Parameters.AddWithValue("$stableId", stableId);
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs inside the journal's transaction for a single command. The command must be a create of
    /// this exact customer in this business, with expected aggregate version 0.
    /// </summary>
    private async ValueTask ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PosCustomerContactV1 contact,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        if (!ReferenceEquals(transaction.Connection, connection)
            || context.Command.CommandType
                != "customer.created"
            || context.Command.BusinessId != contact.BusinessId
            || context.Command.AggregateId != contact.CustomerStableSyncId
            || context.Command.ExpectedAggregateVersion != 0)
        {
            throw new InvalidDataException(
                "The customer contact side effect binding is invalid.");
        }

        await EnsureSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // A new id inserts an active row. If the id already exists, the row is updated only when
        // the receipt and local sequence are identical, which is a replay of the same journal
        // write, and then only updated_at_utc is refreshed. A different receipt leaves the row
        // untouched. A clash on the separate receipt_id or local_sequence unique constraints is
        // not covered by this ON CONFLICT target and raises a SQLite error.
        command.CommandText = """
            INSERT INTO hybrid_edge_customer_contacts (
                customer_stable_sync_id, business_id, node_id, receipt_id,
                local_sequence, name, phone, email, address, is_active,
                state, created_at_utc, updated_at_utc)
            VALUES (
                $stableId, $businessId, $nodeId, $receiptId, $localSequence,
                $name, $phone, $email, $address, $isActive, 'active',
                $createdAtUtc, $updatedAtUtc)
            ON CONFLICT(business_id, customer_stable_sync_id) DO UPDATE SET
                receipt_id = excluded.receipt_id,
                local_sequence = excluded.local_sequence,
                updated_at_utc = excluded.updated_at_utc
            WHERE hybrid_edge_customer_contacts.receipt_id = excluded.receipt_id
              AND hybrid_edge_customer_contacts.local_sequence = excluded.local_sequence;
            """;
        command.Parameters.AddWithValue("$stableId", contact.CustomerStableSyncId);
        command.Parameters.AddWithValue("$businessId", contact.BusinessId);
        command.Parameters.AddWithValue("$nodeId", context.Command.NodeId);
        command.Parameters.AddWithValue("$receiptId", context.ReceiptId);
        command.Parameters.AddWithValue("$localSequence", context.LocalSequence);
        command.Parameters.AddWithValue("$name", contact.Name);
        command.Parameters.AddWithValue(
            "$phone",
            (object?)contact.Phone ?? DBNull.Value);
        command.Parameters.AddWithValue(
            "$email",
            (object?)contact.Email ?? DBNull.Value);
        command.Parameters.AddWithValue(
            "$address",
            (object?)contact.Address ?? DBNull.Value);
        // Stored as 0 or 1 to satisfy the CHECK constraint, and read back through a comparison
        // with 1.
        command.Parameters.AddWithValue("$isActive", contact.IsActive ? 1 : 0);
        command.Parameters.AddWithValue(
            "$createdAtUtc",
            FormatUtc(contact.CreatedAtUtc));
        // created_at comes from the contact, but updated_at is stamped by this store's clock at
        // write time.
        command.Parameters.AddWithValue(
            "$updatedAtUtc",
            FormatUtc(_timeProvider.GetUtcNow()));
        int affectedRows = await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // A fresh insert and an identical replay both report one affected row. Zero means the
        // existing row belongs to another receipt, and the throw lets the journal's transaction
        // roll back.
        if (affectedRows != 1)
        {
            throw new InvalidDataException(
                "The customer contact overlay conflicts with local state.");
        }
    }

    /// <summary>
    /// Idempotent because of IF NOT EXISTS, and safe to call before every operation. STRICT
    /// enforces the declared column types, and local_sequence is unique across all businesses, not
    /// per business.
    /// </summary>
    internal static async Task EnsureSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS hybrid_edge_customer_contacts (
                customer_stable_sync_id TEXT NOT NULL,
                business_id INTEGER NOT NULL,
                node_id TEXT NOT NULL,
                receipt_id TEXT NOT NULL,
                local_sequence INTEGER NOT NULL CHECK(local_sequence > 0),
                name TEXT NOT NULL,
                phone TEXT NULL,
                email TEXT NULL,
                address TEXT NULL,
                is_active INTEGER NOT NULL CHECK(is_active IN (0, 1)),
                state TEXT NOT NULL CHECK(state = 'active'),
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL,
                PRIMARY KEY (business_id, customer_stable_sync_id),
                UNIQUE (receipt_id),
                UNIQUE (local_sequence)
            ) STRICT;
            CREATE INDEX IF NOT EXISTS ix_hybrid_edge_customer_contacts_phone
                ON hybrid_edge_customer_contacts(business_id, phone);
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts to UTC before formatting, so the stored text always ends in +00:00 and ParseUtc
    /// accepts it.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value)
    {
        return value.ToUniversalTime().ToString(
            "O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts only round-trip "O" text with a zero offset. Malformed text throws from ParseExact,
    /// and a value with any other offset throws here instead of being converted.
    /// </summary>
    private static DateTimeOffset ParseUtc(string value)
    {
        DateTimeOffset parsed = DateTimeOffset.ParseExact(
            value,
            "O",
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
        if (parsed.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException(
                "The customer contact timestamp is invalid.");
        }

        return parsed;
    }

    /// <summary>
    /// The private ApplyAsync can be reached only through this wrapper, so contact rows are written
    /// only inside a transaction supplied by the journal.
    /// </summary>
    private sealed class CustomerContactSideEffect
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgeCustomerContactStore _store;
        private readonly PosCustomerContactV1 _contact;

        public CustomerContactSideEffect(
            HybridEdgeCustomerContactStore store,
            PosCustomerContactV1 contact)
        {
            _store = store;
            _contact = contact;
        }

        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            return _store.ApplyAsync(
                connection,
                transaction,
                _contact,
                context,
                cancellationToken);
        }
    }
}
