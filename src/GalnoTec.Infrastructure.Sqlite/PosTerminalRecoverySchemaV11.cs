/*
 * Adds the tables that track a POS checkout through payment-terminal work. One pos_checkout_intent
 * row holds the request and its state, and each terminal attempt hangs off an intent by
 * part_index. Both tables carry (state, updated_at) indexes for finding stalled rows.
 */
namespace GalnoTec.Infrastructure.Sqlite;

internal static class PosTerminalRecoverySchemaV11
{
    /// <summary>
    /// The partial unique index permits only one intent per fingerprint while it is in one of the
    /// five listed states; once the state leaves that list, the same fingerprint can start a new
    /// intent. UNIQUE (checkout_intent_id, part_index) allows one attempt per payment part.
    /// Deleting an intent cascades to its attempts when foreign keys are enabled.
    /// </summary>
    public const string CreateSql = """
        CREATE TABLE IF NOT EXISTS pos_checkout_intent (
            id TEXT PRIMARY KEY,
            fingerprint TEXT NOT NULL,
            request_json TEXT NOT NULL,
            state TEXT NOT NULL,
            sale_id TEXT,
            last_error TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE UNIQUE INDEX IF NOT EXISTS ux_pos_checkout_intent_active
            ON pos_checkout_intent (fingerprint)
            WHERE state IN (
                'planned',
                'terminal_processing',
                'terminal_unknown',
                'terminal_succeeded',
                'committing'
            );

        CREATE INDEX IF NOT EXISTS ix_pos_checkout_intent_recovery
            ON pos_checkout_intent (state, updated_at);

        CREATE TABLE IF NOT EXISTS pos_terminal_attempt (
            operation_id TEXT PRIMARY KEY,
            checkout_intent_id TEXT NOT NULL,
            part_index INTEGER NOT NULL,
            payment_method TEXT NOT NULL,
            amount TEXT NOT NULL,
            state TEXT NOT NULL,
            external_id TEXT,
            vendor_code TEXT,
            message TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            UNIQUE (checkout_intent_id, part_index),
            FOREIGN KEY (checkout_intent_id)
                REFERENCES pos_checkout_intent(id) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS ix_pos_terminal_attempt_recovery
            ON pos_terminal_attempt (state, updated_at);
        """;
}
