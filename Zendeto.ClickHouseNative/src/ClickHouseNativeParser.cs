/*
 * Turns ClickHouse SQL into ZendeTo text with diagnostics, and also exposes parsing through a
 * tree-sitter based parser. The public Reverse overloads default to an empty catalog and version
 * V24_8 and then call the shared static Reverse. That shared method first refuses publication and
 * subscription SQL, then either validates a fast-path rendering or runs the semantic check and
 * renders the parse. In both cases it validates the result by parsing the rendered text and
 * compiling it again. The ReverseToZendeto wrappers turn a refused result into an empty string.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed class ClickHouseNativeParser
{
    /// <summary>
    /// Each instance keeps one parser; Parse and ParseDetailed both call it, and Parse keeps only
    /// the document and drops the rest of the result.
    /// </summary>
    private readonly ClickHouseTreeSitterSqlParser _treeSitterParser = new();

    public SqlDocument Parse(string sql) => ParseDetailed(sql).Document;

    public SqlDialectParseResult ParseDetailed(string sql) => _treeSitterParser.Parse(sql);

    public ClickHouseReverseResult Reverse(string sql) => Reverse(sql, ClickHouseCatalog.Empty, ClickHouseVersion.V24_8);

    public ClickHouseReverseResult Reverse(string sql, ClickHouseCatalog catalog, ClickHouseVersion version)
    {
        // The fast-path rendering is tried before the shared call, so it runs even for SQL that is
        // later refused. The refusal check inside still returns first, so that rendering is never
        // used in that case.
        var (zendeto, diagnostics, document) = Reverse(
            sql,
            NativeSqlDialect.ClickHouse(catalog, version),
            ClickHouseReverser.TryRenderClickHouseNativeSelect(sql, out var rendered) ? rendered : null,
            parsed => new ClickHouseReverser().Render(parsed),
            text => new ZendetoParser().Parse(text),
            document => new ClickHouseCompiler().Compile(document, catalog, version, false, null).Diagnostics);
        return new ClickHouseReverseResult(zendeto, diagnostics, document);
    }

    /// <summary>
    /// The reverse both dialects share (PostgreSQL's dialect parser calls it too): publication and
    /// subscription SQL is refused; the SQL is parsed, checked and rendered; the rendered text is
    /// parsed and compiled again as validation. A fast-path rendering (ClickHouse only) skips the
    /// parse and check.
    /// </summary>
    internal static (string? Zendeto, IReadOnlyList<ZendetoDiagnostic> Diagnostics, ZendetoDocument? Document) Reverse(
        string sql,
        NativeSqlDialect dialect,
        string? fastPath,
        Func<SqlDialectParseResult, string> render,
        Func<string, ZendetoParseResult> parseZendeto,
        Func<ZendetoDocument, IReadOnlyList<ZendetoDiagnostic>> compile)
    {
        // This check only looks at the start of the whole text. The statement loop below catches
        // later statements, so "SELECT 1; DROP PUBLICATION p" passes here but is refused there.
        var unsupportedDiagnostic = UnsupportedReverseDiagnostic(sql, dialect);
        if (unsupportedDiagnostic is not null)
        {
            return (null, [unsupportedDiagnostic], null);
        }

        if (fastPath is not null)
        {
            // No semantic check ran on the fast path, so there are no earlier diagnostics to carry
            // forward.
            return ValidateRenderedReverse(fastPath, parseZendeto, compile, []);
        }

        var semantic = ClickHouseSqlSemanticChecker.Check(sql, dialect, dialect.Parse(sql));
        if (semantic.HasErrors)
        {
            // The result carries all semantic diagnostics, warnings included, and no text or
            // document.
            return (null, semantic.Diagnostics, null);
        }

        foreach (var statement in semantic.Parse.Statements)
        {
            var statementUnsupported = UnsupportedReverseDiagnostic(statement.RawText, statement.Span, sql, dialect);
            if (statementUnsupported is not null)
            {
                return (null, [.. semantic.Diagnostics, statementUnsupported], null);
            }
        }

        var zendeto = render(semantic.Parse);
        // A line beginning with "rawSql64 " means the reverser could not express part of the SQL
        // structurally, so the whole result is refused rather than returned with an opaque
        // fragment; so is SQL with a ClickHouse-only clause, which the structured reverse would drop.
        if (ContainsRawSqlFallback(zendeto) || semantic.Parse.Statements.Any(statement => statement.HasClickHouseOnlyClause))
        {
            return (null, [.. semantic.Diagnostics, UnsupportedStructuredReverseDiagnostic(sql, dialect)], null);
        }

        return ValidateRenderedReverse(zendeto, parseZendeto, compile, semantic.Diagnostics);
    }

    private static (string? Zendeto, IReadOnlyList<ZendetoDiagnostic> Diagnostics, ZendetoDocument? Document) ValidateRenderedReverse(
        string rendered,
        Func<string, ZendetoParseResult> parseZendeto,
        Func<ZendetoDocument, IReadOnlyList<ZendetoDiagnostic>> compile,
        IReadOnlyList<ZendetoDiagnostic> existingDiagnostics)
    {
        // Compile is never run when parsing the rendered text reports an error. In that case the
        // parse diagnostics are returned after the earlier ones.
        var parsed = parseZendeto(rendered);
        var diagnostics = parsed.Diagnostics.ToArray();
        if (diagnostics.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error))
        {
            return (null, [.. existingDiagnostics, .. diagnostics], null);
        }

        // Diagnostics keep their order: earlier ones first, then parse, then compile.
        var combined = existingDiagnostics.Concat(diagnostics).Concat(compile(parsed.Document)).ToArray();
        // The parsed document is returned even when compile errors null out the text, so callers
        // can still inspect it.
        return (combined.Any(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error) ? null : rendered, combined, parsed.Document);
    }

    /// <summary>
    /// A refused or failed reverse yields "", so callers can't tell it apart from an empty
    /// rendering.
    /// </summary>
    public string ReverseToZendeto(string sql) => Reverse(sql).Zendeto ?? "";

    public string ReverseToZendeto(string sql, string? schemaJson, ClickHouseVersion? version = null) =>
        Reverse(sql, ClickHouseCatalog.FromJson(schemaJson), version ?? ClickHouseVersion.V24_8).Zendeto ?? "";

    public string ReverseToZendeto(string sql, ClickHouseCatalog catalog, ClickHouseVersion? version = null) =>
        Reverse(sql, catalog, version ?? ClickHouseVersion.V24_8).Zendeto ?? "";

    private static ZendetoDiagnostic? UnsupportedReverseDiagnostic(string sql, NativeSqlDialect dialect)
    {
        var trimmed = sql.TrimStart();
        if (!StartsWithUnsupportedReverseSurface(trimmed))
        {
            return null;
        }

        // The span starts at the first non-whitespace character and covers at most 32 characters.
        // For example, "  CREATE PUBLICATION p FOR ALL TABLES" gives offset 2 and length 32.
        var span = SourceText.From(sql).GetSpan(Math.Max(0, sql.IndexOf(trimmed, StringComparison.Ordinal)), Math.Min(trimmed.Length, 32));
        return MakeUnsupportedReverseDiagnostic(span, dialect);
    }

    private static ZendetoDiagnostic? UnsupportedReverseDiagnostic(string sql, SourceSpan statementSpan, string source, NativeSqlDialect dialect)
    {
        var trimmed = sql.TrimStart();
        if (!StartsWithUnsupportedReverseSurface(trimmed))
        {
            return null;
        }

        var length = Math.Min(trimmed.Length, 32);
        // Offsets are moved from statement-relative to source-relative. A statement starting at
        // offset 10 whose raw text is "\n DROP SUBSCRIPTION s" gets offset 12 and length 19.
        var offset = statementSpan.Start.Offset + (sql.Length - trimmed.Length);
        var span = SourceText.From(source).GetSpan(offset, length);
        return MakeUnsupportedReverseDiagnostic(span, dialect);
    }

    /// <summary>
    /// The code is "sql_parse_error" for every dialect; only the message names the dialect.
    /// </summary>
    private static ZendetoDiagnostic MakeUnsupportedReverseDiagnostic(SourceSpan span, NativeSqlDialect dialect) => new(
        "sql_parse_error",
        DiagnosticSeverity.Error,
        $"Unsupported {dialect.Name} publication/replication SQL cannot be reversed by the native prototype.",
        span,
        null);

    /// <summary>
    /// The span marks just the first character, or has zero length when the SQL is empty.
    /// </summary>
    private static ZendetoDiagnostic UnsupportedStructuredReverseDiagnostic(string sql, NativeSqlDialect dialect) => new(
        dialect.UnsupportedFeatureCode,
        DiagnosticSeverity.Error,
        "SQL statement cannot be reversed to structured ZendeTo by the native C# prototype.",
        SourceText.From(sql).GetSpan(0, Math.Min(sql.Length, 1)),
        null);

    /// <summary>
    /// Prefixes are compared case-insensitively, so "drop subscription s" matches as well.
    /// </summary>
    private static bool StartsWithUnsupportedReverseSurface(string sql) =>
        sql.StartsWith("CREATE PUBLICATION", StringComparison.OrdinalIgnoreCase)
        || sql.StartsWith("ALTER PUBLICATION", StringComparison.OrdinalIgnoreCase)
        || sql.StartsWith("DROP PUBLICATION", StringComparison.OrdinalIgnoreCase)
        || sql.StartsWith("CREATE SUBSCRIPTION", StringComparison.OrdinalIgnoreCase)
        || sql.StartsWith("ALTER SUBSCRIPTION", StringComparison.OrdinalIgnoreCase)
        || sql.StartsWith("DROP SUBSCRIPTION", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The trailing space in the marker is required, and indented lines count. Splitting on '\n'
    /// also handles CRLF text, because a trailing '\r' does not affect a prefix match.
    /// </summary>
    private static bool ContainsRawSqlFallback(string zendeto) =>
        zendeto.Split('\n').Any(line => line.TrimStart().StartsWith("rawSql64 ", StringComparison.Ordinal));
}
