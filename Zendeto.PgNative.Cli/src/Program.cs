/*
 * Entry point of a command-line tool. Main parses the arguments against a fixed set of command
 * names, hands the options to Run, and turns exceptions into exit codes: 0 for help, 2 for usage,
 * I/O and JSON problems, and 3 for anything else. The helpers read source text from a file or
 * standard input. They shape diagnostics, statements and catalog files into anonymous objects and
 * write text or JSON to the console or to a file.
 */
using System.Text.Json;
using Zendeto.Native.Core;
using Zendeto.PgNative;

internal partial class Program
{
    private static int Main(string[] args)
    {
        // The comparer is case-insensitive, so "Parse" and "PARSE" both match "parse".
        var commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "parse", "lower", "render", "check", "reverse", "inspect-sql", "inspect-catalog",
            "compile", "format", "capabilities"
        };

        try
        {
            // Errors thrown by option parsing and errors thrown by Run both reach the catch
            // clauses below.
            return Run(CliOptions.Parse(args, commands));
        }
        catch (CliUsageException ex)
        {
            Console.Error.WriteLine(ex.Message);
            // A usage error shares exit code 2 with the filtered I/O and data failures; only
            // unexpected exceptions get 3.
            return 2;
        }
        catch (CliHelpException ex)
        {
            // Help is thrown as an exception so it can unwind from the parser; its text goes to
            // stdout with exit code 0.
            Console.WriteLine(ex.Message);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 3;
        }
    }

    /// <summary>
    /// Input is chosen in this order: with no path, stdin is used only if it is redirected,
    /// otherwise it is a usage error; "-" always reads stdin; otherwise the file is read. Both out
    /// values stay null whenever stdin is used.
    /// </summary>
    internal static string ReadSource(CliOptions options, out string? sourcePath, out string? siblingCatalogPath)
    {
        sourcePath = null;
        siblingCatalogPath = null;
        if (options.InputPath is null)
        {
            if (!Console.IsInputRedirected)
                throw new CliUsageException("Input file is required.");
            return Console.In.ReadToEnd();
        }
        if (options.InputPath == "-")
            return Console.In.ReadToEnd();
        if (!File.Exists(options.InputPath))
            throw new CliUsageException($"Input file not found: {options.InputPath}");
        // Resolving the full path gives GetDirectoryName a real directory even for a bare name
        // such as "q.sql", so the schemas.json lookup happens next to the input file.
        sourcePath = Path.GetFullPath(options.InputPath);
        var sibling = Path.Combine(Path.GetDirectoryName(sourcePath)!, "schemas.json");
        // The sibling catalog is reported only when it exists; otherwise callers see null.
        siblingCatalogPath = File.Exists(sibling) ? sibling : null;
        return File.ReadAllText(sourcePath);
    }

    internal static string NormalizeFormatterText(string source)
    {
        // CRLF is replaced first so each pair becomes one "\n" rather than two; "a\r\nb\rc"
        // becomes "a\nb\nc", and the next line appends the final "\n".
        var normalized = source.Replace("\r\n", "\n").Replace('\r', '\n');
        return normalized.EndsWith('\n') ? normalized : normalized + "\n";
    }

    internal static string Capabilities(IReadOnlySet<string> capabilities)
    {
        string[] names = ["compile", "reverse", "debugger", "formatter-hooks", "mcp"];
        // The names are reported in a fixed order, each with a lowercase flag; the set {"compile"}
        // yields "postgresql compile=true reverse=false debugger=false formatter-hooks=false
        // mcp=false".
        return "postgresql " + string.Join(" ", names.Select(capability => capability + "=" + capabilities.Contains(capability).ToString().ToLowerInvariant()));
    }

    internal static void WriteDiagnostics(IEnumerable<ZendetoDiagnostic> diagnostics)
    {
        // Each diagnostic is written as one stderr line, prefixed with its code.
        foreach (var diagnostic in diagnostics)
            Console.Error.WriteLine(diagnostic.Code + ": " + diagnostic.ToDisplayString());
    }

    internal static void WriteJson(object value, JsonOutputFormat format, string? targetPath)
        => WriteTextOutput(JsonSerializer.Serialize(value, GetJsonOptions(format)), targetPath);

    internal static JsonSerializerOptions? GetJsonOptions(JsonOutputFormat format)
        => format == JsonOutputFormat.PrettyJson ? PrettyJsonOptions.Instance : null;

    internal static void WriteTextOutput(string text, string? targetPath)
        => WriteRawOutput(text.EndsWith('\n') ? text : text + "\n", targetPath);

    internal static void WriteRawOutput(string text, string? targetPath)
    {
        if (targetPath is null)
        {
            Console.Write(text);
        }
        else
        {
            var output = Path.GetFullPath(targetPath);
            var directory = Path.GetDirectoryName(output);
            // Parent directories are created before writing, and File.WriteAllText replaces any
            // existing file.
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(output, text);
        }
    }

    internal static object Diagnostic(ZendetoDiagnostic diagnostic)
    {
        // Only the parse-error code is attributed to "parse"; every other code is labelled
        // "lowering".
        var source = diagnostic.Code == "ZENDETO_PARSE_ERROR" ? "parse" : "lowering";
        var severity = diagnostic.Severity.ToString().ToLowerInvariant();
        var sourceSpan = diagnostic.Span.IsEmpty ? null : new
        {
            startOffset = diagnostic.Span.Start.Offset,
            endOffset = diagnostic.Span.End.Offset,
            start = new { line = Math.Max(0, diagnostic.Span.Start.Line - 1), column = Math.Max(0, diagnostic.Span.Start.Column - 1) },
            end = new { line = Math.Max(0, diagnostic.Span.End.Line - 1), column = Math.Max(0, diagnostic.Span.End.Column - 1) }
        };
        return new
        {
            zendetoCode = diagnostic.Code,
            source,
            severity,
            message = diagnostic.Message,
            span = sourceSpan,
            rangeQuality = diagnostic.Span.IsEmpty ? "unknown" : "exact",
        };
    }

    /// <summary>
    /// Arms are tested top to bottom, and any type not listed falls back to its CLR type name.
    /// Column and parameter names are lazy Select sequences that are enumerated only when
    /// serialized.
    /// </summary>
    internal static object StatementSummary(ZendetoStatement statement) => statement switch
    {
        SchemaStatement schema => new { kind = "schema", schema = schema.SchemaName },
        UsingStatement schema => new { kind = "using", schema = schema.SchemaName },
        QueryStatement => new { kind = "query" },
        ViewStatement view => new { kind = "view", name = view.Name },
        MaterializedViewStatement view => new { kind = "materializedView", name = view.Name },
        RefreshMaterializedViewStatement view => new { kind = "refreshMaterializedView", name = view.Name },
        DropMaterializedViewStatement view => new { kind = "dropMaterializedView", name = view.Name },
        TableDeclarationStatement table => new { kind = "table", name = table.Name, columns = table.Columns.Select(c => c.Name) },
        FunctionDeclarationStatement routine => new { kind = "function", name = routine.Name, parameters = routine.Parameters.Select(p => p.Name) },
        TableFunctionDeclarationStatement routine => new { kind = "tableFunction", name = routine.Name, parameters = routine.Parameters.Select(p => p.Name) },
        ProcedureDeclarationStatement routine => new { kind = "procedure", name = routine.Name, parameters = routine.Parameters.Select(p => p.Name) },
        CallStatement call => new { kind = "call", name = call.Call.Name, arguments = call.Call.Arguments.Count },
        UnsupportedNativeRoutineWrapperStatement wrapper => new { kind = "unsupportedNativeRoutine", routineKind = wrapper.Kind },
        _ => new { kind = statement.GetType().Name }
    };

    /// <summary>
    /// The same tag scheme applies to lowered SQL: one view type covers both view kinds through
    /// Materialized, and functions split on ReturnsTable.
    /// </summary>
    internal static object SqlStatementSummary(SqlStatement statement) => statement switch
    {
        SqlSelectStatement => new { kind = "select" },
        SqlUpdateStatement sqlUpdate => new { kind = "update", target = sqlUpdate.TargetSql },
        SqlInsertOnConflictStatement sqlInsert => new { kind = "insertOnConflict", target = sqlInsert.TargetSql, source = sqlInsert.SourceSql },
        SqlCreateViewStatement create => new { kind = create.Materialized ? "createMaterializedView" : "createView", name = create.NameSql },
        SqlRefreshMaterializedViewStatement refresh => new { kind = "refreshMaterializedView", name = refresh.NameSql },
        SqlDropMaterializedViewStatement drop => new { kind = "dropMaterializedView", name = drop.NameSql },
        SqlCreateTableStatement create => new { kind = "createTable", name = create.NameSql, columns = create.Columns.Select(c => c.NameSql) },
        SqlCreateFunctionStatement routine => new { kind = routine.ReturnsTable ? "createTableFunction" : "createFunction", name = routine.NameSql },
        SqlCreateProcedureStatement routine => new { kind = "createProcedure", name = routine.NameSql },
        SqlCallStatement call => new { kind = "call", name = call.NameSql },
        SqlRawStatement => new { kind = "raw" },
        _ => new { kind = statement.GetType().Name }
    };

    internal static object InspectCatalog(string? path)
    {
        if (path is null || !File.Exists(path))
            return new { version = 1, command = "inspect-catalog", path = path ?? "<none>", error = "No JSON catalog path supplied." };
        // A malformed file throws JsonException; the document is disposed when the method returns.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        // Schemas may sit under a "schemas" property or directly at the root.
        var schemas = root.TryGetProperty("schemas", out var nested) ? nested : root;
        var schemaCount = 0;
        var tableCount = 0;
        foreach (var schema in schemas.EnumerateObject())
        {
            // Entries that are not objects with a "tables" property are skipped and not counted, so top-level keys
            // such as "defaultSchema" in an unwrapped root do not inflate the schema count.
            if (schema.Value.ValueKind != JsonValueKind.Object || !schema.Value.TryGetProperty("tables", out var schemaTables)) continue;
            schemaCount++;
            // Counts the properties of each schema's "tables" object:
            // {"public":{"tables":{"a":{},"b":{}}}} gives 1 schema and 2 tables.
            tableCount += schemaTables.EnumerateObject().Count();
        }
        // defaultSchema is read from the root only, even when the schemas are nested.
        return new { version = 1, command = "inspect-catalog", path, defaultSchema = root.TryGetProperty("defaultSchema", out var defaultSchemaElement) ? defaultSchemaElement.GetString() : null, schemas = schemaCount, tables = tableCount };
    }
}

/// <summary>
/// Thrown for bad arguments or missing input; Main prints the message to stderr and returns 2.
/// </summary>
internal sealed class CliUsageException : Exception
{
    public CliUsageException(string message) : base(message) { }
}

/// <summary>
/// Carries help text as its message so it can unwind to Main and print on stdout.
/// </summary>
internal sealed class CliHelpException : Exception
{
    public CliHelpException(string message) : base(message) { }
}

internal static class PrettyJsonOptions
{
    /// <summary>
    /// One shared instance lets System.Text.Json reuse its cached type metadata across calls.
    /// </summary>
    public static JsonSerializerOptions Instance { get; } = new() { WriteIndented = true };
}
