using System.Collections.Generic;
using Npgsql;

namespace Zendeto.PgNative;

// ──────────────────────────────────────────────────────────────────────────
// PgLiveSchemaReadResult — the live schema reader's return value.
//
// Carries the catalog AND a list of soft warnings the reader collected.
// ──────────────────────────────────────────────────────────────────────────

public sealed record PgLiveSchemaReadResult(
    PgCatalog Catalog,
    IReadOnlyList<string> Warnings);
