/*
 * SQLite SQL fragments for reading order projections, written with the JSON functions
 * json_extract, json_type and json_each. They are fragments, not full statements, and both expect
 * a row alias named projection with payload_json and entity_id columns.
 */
namespace DraviLin.Bridge.Services;

static class HybridEdgeReadEnvelopeSql
{
    /// <summary>
    /// Takes the first non-null of orderSyncId, syncId, localOrderId and id from the payload,
    /// falling back to entity_id, then trims it, strips hyphens and lowercases it. For example, '
    /// AB-12-CD ' becomes 'ab12cd'. Numeric JSON ids are cast to text first, so 42 and '42' give
    /// the same key.
    /// </summary>
    internal const string OrderMergeKey = """
        lower(replace(trim(COALESCE(CAST(json_extract(projection.payload_json, '$.orderSyncId') AS TEXT),CAST(json_extract(projection.payload_json, '$.syncId') AS TEXT),CAST(json_extract(projection.payload_json, '$.localOrderId') AS TEXT),CAST(json_extract(projection.payload_json, '$.id') AS TEXT),projection.entity_id)), '-', ''))
        """;
    /// <summary>
    /// Passes an order whose lowercased status is none of completed, cancelled, refunded,
    /// partiallyrefunded or merged (a missing status passes) and whose hasCustomerAccountCharge is
    /// not JSON true. The order also needs one sign of open work: a numeric amountDue or
    /// changeAmount above 0.01; hasOperationalWork true; finalAmount, else totalAmount, minus a
    /// numeric amountPaid above 0.01; or an item with numeric quantity above 0 that is neither
    /// cancelled nor delivered. For example, finalAmount 20 and amountPaid 19.995 leave 0.005,
    /// which does not count. An amountDue stored as text is ignored.
    /// </summary>
    internal const string PotentiallyOpenOrder = """
        lower(COALESCE(CAST(json_extract(projection.payload_json, '$.status') AS TEXT), '')) NOT IN ('completed', 'cancelled', 'refunded', 'partiallyrefunded', 'merged')
        AND COALESCE(json_type(projection.payload_json, '$.hasCustomerAccountCharge'), '') <> 'true'
        AND ((json_type(projection.payload_json, '$.amountDue') IN ('integer', 'real') AND CAST(json_extract(projection.payload_json, '$.amountDue') AS REAL) > 0.01)
            OR (json_type(projection.payload_json, '$.changeAmount') IN ('integer', 'real') AND CAST(json_extract(projection.payload_json, '$.changeAmount') AS REAL) > 0.01)
            OR json_type(projection.payload_json, '$.hasOperationalWork') = 'true'
            OR ((json_type(projection.payload_json, '$.finalAmount') IN ('integer', 'real') OR json_type(projection.payload_json, '$.totalAmount') IN ('integer', 'real'))
                AND (COALESCE(CAST(json_extract(projection.payload_json, '$.finalAmount') AS REAL), CAST(json_extract(projection.payload_json, '$.totalAmount') AS REAL), 0)
                     - CASE WHEN json_type(projection.payload_json, '$.amountPaid') IN ('integer', 'real') THEN CAST(json_extract(projection.payload_json, '$.amountPaid') AS REAL) ELSE 0 END) > 0.01)
            OR EXISTS (
                SELECT 1 FROM json_each(projection.payload_json, '$.items') AS item
                WHERE json_type(item.value, '$.quantity') IN ('integer', 'real')
                AND CAST(json_extract(item.value, '$.quantity') AS REAL) > 0
                AND lower(COALESCE(CAST(json_extract(item.value, '$.status') AS TEXT), '')) <> 'cancelled'
                AND lower(COALESCE(CAST(json_extract(item.value, '$.preparationStatus') AS TEXT), '')) <> 'delivered'))
        """;
}
