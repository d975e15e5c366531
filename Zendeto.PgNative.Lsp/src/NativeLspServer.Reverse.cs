/*
 * Serves three PostgreSQL requests: inspecting SQL against a catalog, previewing a reverse
 * translation of SQL into ZendeTo, and comparing the local catalog with a live server schema.
 * Inspection and reverse preview share CatalogForInspection and VersionForInspection, which choose
 * a catalog from inline JSON, an explicit path or the cached workspace snapshot, and a version
 * from the request or the server options. A catalog error makes inspection answer with a protocol
 * error and makes reverse preview return diagnostics only. Schema comparison walks tables and then
 * columns by case-insensitive key, and each entry added through AddEntry is also tallied per kind
 * for Summary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zendeto.PgNative;

internal sealed partial class NativeLspServer
{
    private async Task InspectSqlAsync(JsonRpcConnection rpc, JsonNode requestId, JsonObject parameters)
    {
        // A missing or null sql parameter is inspected as an empty string rather than rejected.
        var sql = parameters["sql"]?.GetValue<string>() ?? "";
        var (catalog, catalogDiagnostics) = CatalogForInspection(parameters);
        var version = VersionForInspection(parameters);
        // Only the first catalog error is reported, and inspection is skipped entirely.
        var catalogError = catalogDiagnostics.FirstOrDefault(diagnostic => diagnostic.Severity == Zendeto.Native.Core.DiagnosticSeverity.Error);
        if (catalogError is not null)
        {
            await rpc.ResponseAsync(requestId, ProtocolError(catalogError.Message, "ZENDETO_PG_CATALOG_LOAD", "catalog"));
            return;
        }

        // Warnings from the catalog are not forwarded here; only the inspector's payload is
        // serialized into the response, so each call sends exactly one response on either path.
        var result = PgSqlInspector.Inspect(sql, catalog, version);
        await rpc.ResponseAsync(requestId, JsonSerializer.SerializeToNode(result.Payload));
    }

    /// <summary>
    /// Checks run in order: artifact capability, dialect, then non-blank SQL, and each failure
    /// returns the error shape with statementCount 0. The dialect check ignores case, and errors
    /// echo the caller's spelling, while a successful response always reports lowercase
    /// "postgresql".
    /// </summary>
    private JsonObject ReversePreview(JsonObject parameters)
    {
        var dialect = parameters["dialect"]?.GetValue<string>() ?? "postgresql";
        if (!options.ArtifactCapabilities.Contains("reverse"))
        {
            return ReversePreviewError(dialect, "SQL-to-ZendeTo reverse preview is not available in the '" + options.ArtifactProfile + "' artifact profile.");
        }
        if (!dialect.Equals("postgresql", StringComparison.OrdinalIgnoreCase))
        {
            return ReversePreviewError(dialect, "Unsupported dialect '" + dialect + "'. Expected 'postgresql'.");
        }
        var sql = parameters["sql"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(sql))
        {
            return ReversePreviewError(dialect, "No SQL was provided for reverse preview.");
        }
        var (catalog, catalogDiagnostics) = CatalogForInspection(parameters);
        var version = VersionForInspection(parameters);
        var parser = SqlDialectParserRegistry.Resolve("postgresql");
        // Parsing runs even when the catalog failed, so statementCount still reflects the
        // submitted SQL when Reverse is skipped.
        var parse = parser.Parse(sql);
        PostgresReverseResult result;
        // On any catalog error Reverse is not called; the result carries every catalog diagnostic,
        // warnings included, and no ZendeTo text.
        if (catalogDiagnostics.Any(diagnostic => diagnostic.Severity == Zendeto.Native.Core.DiagnosticSeverity.Error))
        {
            result = new PostgresReverseResult(null, catalogDiagnostics, null);
        }
        else
        {
            result = parser.Reverse(sql, catalog, version);
        }

        // Trailing whitespace is trimmed and exactly one newline appended; null output becomes "".
        // Output made only of whitespace becomes "\n", which still counts as blank below, so ok is
        // false.
        var zendeto = result.Zendeto == null ? "" : result.Zendeto.TrimEnd() + "\n";
        var diagnostics = result.Diagnostics.Select(ReversePreviewDiagnostic).ToArray();
        // Message rule: with no output, the first diagnostic's message or a fallback; with output,
        // "generated" when there are no diagnostics and "partial" otherwise. For example, output
        // plus two diagnostics gives ok true with the partial message.
        return new JsonObject
        {
            ["ok"] = !string.IsNullOrWhiteSpace(zendeto),
            ["dialect"] = "postgresql",
            ["canonicalZendeto"] = zendeto,
            ["statementCount"] = parse.Statements.Count,
            ["diagnostics"] = new JsonArray(diagnostics),
            ["message"] = string.IsNullOrWhiteSpace(zendeto)
                ? diagnostics.FirstOrDefault()?["message"]?.GetValue<string>() ?? "Reverse preview did not produce ZendeTo."
                : diagnostics.Length == 0 ? "Reverse preview generated ZendeTo." : "Reverse preview generated partial ZendeTo with diagnostics."
        };
    }

    /// <summary>
    /// Uses the same field set as a successful preview, so a client reads one shape whichever path
    /// answered.
    /// </summary>
    private static JsonObject ReversePreviewError(string dialect, string message)
    {
        return new JsonObject
        {
            ["ok"] = false,
            ["dialect"] = dialect,
            ["canonicalZendeto"] = "",
            ["statementCount"] = 0,
            ["diagnostics"] = new JsonArray(),
            ["message"] = message
        };
    }

    private static JsonObject ReversePreviewDiagnostic(Zendeto.Native.Core.ZendetoDiagnostic diagnostic)
    {
        return new JsonObject
        {
            ["code"] = diagnostic.Code,
            ["message"] = diagnostic.Message,
            ["statementIndex"] = 0,
            ["line"] = Math.Max(0, diagnostic.Span.Start.Line - 1),
            ["column"] = Math.Max(0, diagnostic.Span.Start.Column - 1),
            ["endLine"] = Math.Max(0, diagnostic.Span.End.Line - 1),
            ["endColumn"] = Math.Max(0, diagnostic.Span.End.Column - 1),
        };
    }

    private async Task<JsonObject> SchemaComparisonAsync()
    {
        // The comparison is gated on the "debugger" capability and on project.json existing
        // directly under the workspace root.
        if (!options.ArtifactCapabilities.Contains("debugger"))
        {
            return new JsonObject
            {
                ["ok"] = false,
                ["message"] = "Schema comparison is not available in the '" + options.ArtifactProfile + "' artifact profile."
            };
        }
        if (!File.Exists(Path.Combine(options.WorkspaceRoot, "project.json")))
        {
            return new JsonObject
            {
                ["ok"] = false,
                ["message"] = "Schema comparison requires a loaded `project.json` workspace."
            };
        }

        try
        {
            // Exceptions of the four types caught below, raised while reading the cache or
            // building the result, become ok false with the exception message; other exception
            // types propagate.
            var snapshot = _catalogCache.Get();
            var settings = snapshot.Settings;
            // Once any error exists, localError joins the messages of all diagnostics, not only
            // the errors, one per line.
            var localError = snapshot.Diagnostics.Any(diagnostic => diagnostic.Severity == Zendeto.Native.Core.DiagnosticSeverity.Error)
                ? string.Join("\n", snapshot.Diagnostics.Select(diagnostic => diagnostic.Message))
                : null;
            PgCatalog? serverCatalog = null;
            string? serverError = null;
            var serverWarnings = new JsonArray();

            // A missing db-url is not fatal: the comparison still runs with no server catalog, and
            // serverError explains why.
            if (string.IsNullOrWhiteSpace(settings.DbUrl))
            {
                serverError = "No PostgreSQL db-url is configured for this workspace.";
            }
            else
            {
                try
                {
                    var live = await new PgLiveSchemaReader().ReadAsync(settings);
                    serverCatalog = live.Catalog;
                    foreach (var warning in live.Warnings)
                    {
                        serverWarnings.Add(warning);
                    }
                }
                catch (Exception ex) when (ex is Npgsql.NpgsqlException or TimeoutException or IOException or InvalidOperationException)
                {
                    serverError = PgLiveSchemaReader.RedactConnectionDetails(ex.Message, settings);
                }
            }

            // ok stays true even when the server could not be read; serverConnected tells the
            // client whether server data took part.
            var comparison = CompareCatalogs(snapshot.Catalog, serverCatalog);
            return new JsonObject
            {
                ["ok"] = true,
                ["dialect"] = "postgresql",
                ["baselinePath"] = settings.CatalogPath ?? Path.Combine(options.WorkspaceRoot, "schemas.json"),
                ["serverConnected"] = serverCatalog != null,
                ["serverError"] = serverError,
                ["serverWarnings"] = serverWarnings,
                ["localError"] = localError,
                ["summary"] = comparison.Summary,
                ["entries"] = comparison.Entries
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            return new JsonObject
            {
                ["ok"] = false,
                ["message"] = ex.Message
            };
        }
    }

    private static SchemaComparisonPayload CompareCatalogs(PgCatalog localCatalog, PgCatalog? serverCatalog)
    {
        var entries = new JsonArray();
        var counts = new Dictionary<string, SchemaComparisonCounts>(StringComparer.OrdinalIgnoreCase);
        // Without a server catalog every local table is reported as missing on the server, sorted
        // by display name, and no columns are compared.
        if (serverCatalog == null)
        {
            foreach (var table in localCatalog.Tables.OrderBy(table => CatalogTableName(table), StringComparer.OrdinalIgnoreCase))
            {
                AddEntry(entries, counts, "table", CatalogTableName(table), "missing", "present", "present", "Server schema was not available for comparison.");
            }
            return new SchemaComparisonPayload(entries, Summary(counts));
        }

        // Keys are always schema plus "." plus name, so a table with an empty schema keys as
        // ".users" while its display name is just "users".
        var local = localCatalog.Tables.ToDictionary(CatalogTableKey, StringComparer.OrdinalIgnoreCase);
        var server = serverCatalog.Tables.ToDictionary(CatalogTableKey, StringComparer.OrdinalIgnoreCase);
        // The sorted union gives a stable alphabetical order; tables found on both sides produce
        // no table-level entry and go straight to column comparison.
        foreach (var key in local.Keys.Union(server.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(key => key, StringComparer.OrdinalIgnoreCase))
        {
            var hasLocal = local.TryGetValue(key, out var localTable);
            var hasServer = server.TryGetValue(key, out var serverTable);
            if (hasLocal && !hasServer)
            {
                AddEntry(entries, counts, "table", CatalogTableName(localTable!), "missing", "present", "present", "Table exists in the local catalog but not on the server.");
                continue;
            }
            if (!hasLocal && hasServer)
            {
                AddEntry(entries, counts, "table", CatalogTableName(serverTable!), "added", "missing", "missing", "Table exists on the server but not in the local catalog.");
                continue;
            }

            CompareColumns(entries, counts, localTable!, serverTable!);
        }
        return new SchemaComparisonPayload(entries, Summary(counts));
    }

    /// <summary>
    /// Emits entries only for columns present on one side or with differing type families; matching
    /// columns add nothing. Because Union keeps local keys first, a column present on both sides is
    /// named with its local casing.
    /// </summary>
    private static void CompareColumns(JsonArray entries, Dictionary<string, SchemaComparisonCounts> counts, PgTable localTable, PgTable serverTable)
    {
        var local = localTable.Columns.ToDictionary(column => column.Name, StringComparer.OrdinalIgnoreCase);
        var server = serverTable.Columns.ToDictionary(column => column.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var key in local.Keys.Union(server.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            var hasLocal = local.TryGetValue(key, out var localColumn);
            var hasServer = server.TryGetValue(key, out var serverColumn);
            // The local table's display name prefixes every entry except server-only columns,
            // which use the server table's name.
            var qualifiedName = CatalogTableName(localTable) + "." + key;
            if (hasLocal && !hasServer)
            {
                AddEntry(entries, counts, "column", qualifiedName, "missing", "present", "present", "Column exists in the local catalog but not on the server.");
            }
            else if (!hasLocal && hasServer)
            {
                AddEntry(entries, counts, "column", CatalogTableName(serverTable) + "." + key, "added", "missing", "missing", "Column exists on the server but not in the local catalog.");
            }
            else if (!TypesMatch(localColumn!, serverColumn!))
            {
                AddEntry(entries, counts, "column", qualifiedName, "changed", "changed", "different", $"Column type differs: server={serverColumn!.Type.DisplayName}, local={localColumn!.Type.DisplayName}.");
            }
        }
    }

    /// <summary>
    /// Compares type families only, and an Unknown family on either side counts as a match; a local
    /// Unknown against any server family yields no entry.
    /// </summary>
    private static bool TypesMatch(PgColumn localColumn, PgColumn serverColumn)
    {
        return localColumn.Type.Family == PgTypeFamily.Unknown || serverColumn.Type.Family == PgTypeFamily.Unknown || localColumn.Type.Family == serverColumn.Type.Family;
    }

    /// <summary>
    /// Appends the entry and updates the tally for its kind in one step, so entries and summary
    /// counts always agree.
    /// </summary>
    private static void AddEntry(JsonArray entries, Dictionary<string, SchemaComparisonCounts> counts, string kind, string name, string serverStatus, string localStatus, string baselineStatus, string message)
    {
        entries.Add(new JsonObject
        {
            ["name"] = name,
            ["kind"] = kind,
            ["serverStatus"] = serverStatus,
            ["localStatus"] = localStatus,
            ["baselineStatus"] = baselineStatus,
            ["message"] = message
        });
        // When the kind has not been counted yet, current keeps its default value and the tally
        // starts from it.
        counts.TryGetValue(kind, out var current);
        counts[kind] = current.Add(serverStatus, localStatus);
    }

    /// <summary>
    /// byKind lists one row per kind sorted by name, and the top-level figures sum those rows; with
    /// no entries all totals are 0 and byKind is empty.
    /// </summary>
    private static JsonObject Summary(Dictionary<string, SchemaComparisonCounts> counts)
    {
        var byKind = new JsonArray(counts
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new JsonObject
            {
                ["kind"] = pair.Key,
                ["serverChanged"] = pair.Value.ServerChanged,
                ["localChanged"] = pair.Value.LocalChanged,
                ["bothChanged"] = pair.Value.BothChanged
            })
            .Cast<JsonNode>()
            .ToArray());
        return new JsonObject
        {
            ["serverChanged"] = counts.Values.Sum(count => count.ServerChanged),
            ["localChanged"] = counts.Values.Sum(count => count.LocalChanged),
            ["bothChanged"] = counts.Values.Sum(count => count.BothChanged),
            ["byKind"] = byKind
        };
    }

    private static string CatalogTableKey(PgTable table)
    {
        return table.SchemaName + "." + table.Name;
    }

    private static string CatalogTableName(PgTable table)
    {
        return string.IsNullOrWhiteSpace(table.SchemaName) ? table.Name : table.SchemaName + "." + table.Name;
    }

    /// <summary>
    /// Precedence: inline catalog JSON, then the cached snapshot when no path is given or the path
    /// matches the configured one, then the file at the path. A load failure yields an empty
    /// catalog plus one error diagnostic with code ZENDETO_PG_CATALOG_LOAD, which both callers
    /// treat as fatal.
    /// </summary>
    private (PgCatalog Catalog, IReadOnlyList<Zendeto.Native.Core.ZendetoDiagnostic> Diagnostics) CatalogForInspection(JsonObject parameters)
    {
        var inlineCatalogJson = InlineCatalogJson(parameters);
        if (!string.IsNullOrWhiteSpace(inlineCatalogJson))
        {
            try
            {
                return (PgCatalog.FromJson(inlineCatalogJson), Array.Empty<Zendeto.Native.Core.ZendetoDiagnostic>());
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return (PgCatalog.Empty, new[] { new Zendeto.Native.Core.ZendetoDiagnostic("ZENDETO_PG_CATALOG_LOAD", Zendeto.Native.Core.DiagnosticSeverity.Error, "Could not load inline catalog: " + ex.Message, Zendeto.Native.Core.SourceSpan.None, null) });
            }
        }

        var snapshot = _catalogCache.Get();
        var requestedPath = parameters["catalogPath"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(requestedPath))
        {
            return (snapshot.Catalog, snapshot.Diagnostics);
        }

        // Relative paths resolve against the workspace root, so "db/schemas.json" under root /w
        // becomes /w/db/schemas.json.
        var catalogPath = Path.IsPathRooted(requestedPath)
            ? Path.GetFullPath(requestedPath)
            : Path.GetFullPath(Path.Combine(options.WorkspaceRoot, requestedPath));
        // The comparison is ordinal, so a path differing only in letter case is not matched and
        // the file is read afresh.
        if (snapshot.Settings.CatalogPath != null && string.Equals(Path.GetFullPath(snapshot.Settings.CatalogPath), catalogPath, StringComparison.Ordinal))
        {
            return (snapshot.Catalog, snapshot.Diagnostics);
        }

        // A nonexistent file is not an error: inspection proceeds against an empty catalog with no
        // diagnostics.
        if (!File.Exists(catalogPath))
        {
            return (PgCatalog.Empty, Array.Empty<Zendeto.Native.Core.ZendetoDiagnostic>());
        }

        try
        {
            return (PgCatalog.FromJson(File.ReadAllText(catalogPath)), Array.Empty<Zendeto.Native.Core.ZendetoDiagnostic>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return (PgCatalog.Empty, new[] { new Zendeto.Native.Core.ZendetoDiagnostic("ZENDETO_PG_CATALOG_LOAD", Zendeto.Native.Core.DiagnosticSeverity.Error, "Could not load catalog '" + catalogPath + "': " + ex.Message, Zendeto.Native.Core.SourceSpan.None, null) });
        }
    }

    private PostgresVersion VersionForInspection(JsonObject parameters)
    {
        // targetDialectVersion wins over dialectVersion, and blank values are skipped; when both
        // are blank the server's configured target version is used.
        var versionText = new[] { parameters["targetDialectVersion"]?.GetValue<string>(), parameters["dialectVersion"]?.GetValue<string>() }.FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        if (!string.IsNullOrWhiteSpace(versionText))
        {
            return PostgresVersion.Parse(versionText);
        }

        return new PostgresVersion(options.TargetDialectVersion);
    }

    /// <summary>
    /// A present catalogJson must be a JSON string and takes precedence over catalog. catalog may
    /// be a string, used as is, or an object or array, which is re-serialized to JSON text.
    /// </summary>
    private static string? InlineCatalogJson(JsonObject parameters)
    {
        var nested = parameters["catalogJson"];
        if (nested != null)
        {
            return nested.GetValue<string>();
        }

        var inlineNode = parameters["catalog"];
        if (inlineNode == null)
        {
            return null;
        }

        return inlineNode is JsonValue value ? value.GetValue<string>() : inlineNode.ToJsonString();
    }
}
