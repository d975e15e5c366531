/*
 * Provides the ClickHouse command-line tool's entry logic, input reading, output writing and JSON
 * summaries. Run checks arguments against a fixed command set, hands the parsed options to
 * RunCommand, and turns exceptions into exit codes. ReadSource gets the source text from a file or
 * redirected stdin and finds a schemas.json next to that file. The Write* helpers send text or
 * JSON to stdout or to a file and add a trailing newline where needed. The summary methods turn
 * diagnostics, statements, SQL statements and catalog files into anonymous objects for JSON
 * serialization.
 */
using System.Text.Json;
using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

/// <summary>
/// Run catches this, writes the message to stderr and returns exit code 2.
/// </summary>
internal sealed class CliUsageException : Exception
{
    public CliUsageException(string message) : base(message) { }
}

/// <summary>
/// Carries help text; Run prints it to stdout and returns 0, so asking for help counts as success.
/// </summary>
internal sealed class CliHelpException : Exception
{
    public CliHelpException(string message) : base(message) { }
}

internal static class PrettyJsonOptions
{
    /// <summary>
    /// One shared indented-options instance; WriteJson and GetJsonOptions use null instead when
    /// compact output is wanted.
    /// </summary>
    public static JsonSerializerOptions Instance { get; } = new() { WriteIndented = true };
}

internal partial class Program
{
    private static int Run(string[] args)
    {
        // Command names match without regard to case, so "Parse" and "parse" are the same command.
        HashSet<string> commands = new(StringComparer.OrdinalIgnoreCase)
        {
            "parse", "lower", "render", "check", "reverse", "inspect-sql",
            "inspect-catalog", "compile", "format", "capabilities"
        };

        // Exit codes: 0 for help, 2 for usage errors and expected I/O, JSON or invalid-operation
        // failures, 3 for any other exception.
        try
        {
            return RunCommand(CliOptions.Parse(args, commands));
        }
        catch (CliUsageException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        catch (CliHelpException ex)
        {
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
    /// The out paths are set only when a real file is read; for stdin both stay null.
    /// </summary>
    internal static string ReadSource(CliOptions options, out string? sourcePath, out string? siblingCatalogPath)
    {
        sourcePath = null;
        siblingCatalogPath = null;
        if (options.InputPath is null)
        {
            // Without a path, stdin is read only when redirected; otherwise ReadToEnd would wait
            // on the interactive terminal, so a usage error is raised.
            if (!Console.IsInputRedirected) throw new CliUsageException("Input file is required.");
            return Console.In.ReadToEnd();
        }
        // "-" reads stdin explicitly, even when it is not redirected.
        if (options.InputPath == "-") return Console.In.ReadToEnd();
        if (!File.Exists(options.InputPath)) throw new CliUsageException($"Input file not found: {options.InputPath}");
        sourcePath = Path.GetFullPath(options.InputPath);
        // A schemas.json in the same directory as the source file is reported as its catalog; it
        // is null when no such file exists.
        string sibling = Path.Combine(Path.GetDirectoryName(sourcePath)!, "schemas.json");
        siblingCatalogPath = File.Exists(sibling) ? sibling : null;
        return File.ReadAllText(sourcePath);
    }

    internal static string NormalizeFormatterText(string source)
    {
        // CRLF is replaced first so each pair becomes one newline; for example "a\r\nb\r" becomes
        // "a\nb\n", not "a\n\nb\n".
        string normalized = source.Replace("\r\n", "\n").Replace('\r', '\n');
        return normalized.EndsWith('\n') ? normalized : normalized + "\n";
    }

    internal static string Capabilities(IReadOnlySet<string> capabilities)
    {
        // Key order is fixed; bool.ToString gives "True", which is lowered, so the output reads
        // "clickhouse compile=true reverse=false ...".
        var keys = new[] { "compile", "reverse", "debugger", "formatter-hooks", "mcp" };
        return "clickhouse " + string.Join(" ", keys.Select(capability => $"{capability}={capabilities.Contains(capability).ToString().ToLowerInvariant()}"));
    }

    internal static void WriteDiagnostics(IEnumerable<ZendetoDiagnostic> diagnostics)
    {
        foreach (ZendetoDiagnostic diagnostic in diagnostics)
        {
            Console.Error.WriteLine($"{diagnostic.Code}: {diagnostic.ToDisplayString()}");
        }
    }

    internal static void WriteJson(object value, JsonOutputFormat format, string? targetPath)
    {
        JsonSerializerOptions? options = format == JsonOutputFormat.PrettyJson ? PrettyJsonOptions.Instance : null;
        WriteTextOutput(JsonSerializer.Serialize(value, options), targetPath);
    }

    internal static JsonSerializerOptions? GetJsonOptions(JsonOutputFormat format) => format == JsonOutputFormat.PrettyJson ? PrettyJsonOptions.Instance : null;

    internal static void WriteTextOutput(string text, string? targetPath)
    {
        // Adds a newline only when the text lacks one, so output never ends with two newlines
        // added here.
        WriteRawOutput(text.EndsWith('\n') ? text : text + "\n", targetPath);
    }

    internal static void WriteRawOutput(string text, string? targetPath)
    {
        if (targetPath is null)
        {
            Console.Write(text);
            return;
        }
        // A relative target resolves against the current directory; missing parent directories are
        // created and an existing file is overwritten.
        string destination = Path.GetFullPath(targetPath);
        string? directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(destination, text);
    }

    internal static object Diagnostic(ZendetoDiagnostic diagnostic) => new
    {
        code = diagnostic.Code,
        family = diagnostic.Code == "ZENDETO_PARSE_ERROR" ? "parse" : "lowering",
        severity = diagnostic.Severity.ToString().ToLowerInvariant(),
        message = diagnostic.Message,
        span = diagnostic.Span.IsEmpty ? null : new
        {
            startOffset = diagnostic.Span.Start.Offset,
            endOffset = diagnostic.Span.End.Offset,
            start = new { line = Math.Max(0, diagnostic.Span.Start.Line - 1), column = Math.Max(0, diagnostic.Span.Start.Column - 1) },
            end = new { line = Math.Max(0, diagnostic.Span.End.Line - 1), column = Math.Max(0, diagnostic.Span.End.Column - 1) }
        },
        spanConfidence = diagnostic.Span.IsEmpty ? "unknown" : "exact"
    };

    /// <summary>
    /// The first matching case wins. Unknown statement types fall back to their runtime type name,
    /// and a call reports only how many arguments it has.
    /// </summary>
    internal static object StatementSummary(ZendetoStatement statement) => statement switch
    {
        SchemaStatement value => new { kind = "schema", schema = value.SchemaName },
        UsingStatement value => new { kind = "using", schema = value.SchemaName },
        QueryStatement => new { kind = "query" },
        ViewStatement value => new { kind = "view", name = value.Name },
        MaterializedViewStatement value => new { kind = "materializedView", name = value.Name },
        RefreshMaterializedViewStatement value => new { kind = "refreshMaterializedView", name = value.Name },
        DropMaterializedViewStatement value => new { kind = "dropMaterializedView", name = value.Name },
        TableDeclarationStatement value => new { kind = "table", name = value.Name, columns = value.Columns.Select(c => c.Name) },
        FunctionDeclarationStatement value => new { kind = "function", name = value.Name, parameters = value.Parameters.Select(p => p.Name) },
        TableFunctionDeclarationStatement value => new { kind = "tableFunction", name = value.Name, parameters = value.Parameters.Select(p => p.Name) },
        ProcedureDeclarationStatement value => new { kind = "procedure", name = value.Name, parameters = value.Parameters.Select(p => p.Name) },
        CallStatement value => new { kind = "call", callee = value.Call.Name, arguments = value.Call.Arguments.Count },
        UnsupportedNativeRoutineWrapperStatement value => new { kind = "unsupportedNativeRoutine", routineKind = value.Kind },
        _ => new { kind = statement.GetType().Name }
    };

    /// <summary>
    /// The Materialized and ReturnsTable flags pick between two kinds for one SQL statement type.
    /// </summary>
    internal static object SqlStatementSummary(SqlStatement statement) => statement switch
    {
        SqlSelectStatement => new { kind = "select" },
        SqlCreateViewStatement value => new { kind = value.Materialized ? "createMaterializedView" : "createView", name = value.NameSql },
        SqlRefreshMaterializedViewStatement value => new { kind = "refreshMaterializedView", name = value.NameSql },
        SqlDropMaterializedViewStatement value => new { kind = "dropMaterializedView", name = value.NameSql },
        SqlCreateTableStatement value => new { kind = "createTable", name = value.NameSql, columns = value.Columns.Select(c => c.NameSql) },
        SqlCreateFunctionStatement value => new { kind = value.ReturnsTable ? "createTableFunction" : "createFunction", name = value.NameSql },
        SqlCreateProcedureStatement value => new { kind = "createProcedure", name = value.NameSql },
        SqlCallStatement value => new { kind = "call", name = value.NameSql },
        SqlRawStatement => new { kind = "raw" },
        _ => new { kind = statement.GetType().Name }
    };

    internal static object CatalogSummary(string? path)
    {
        // A null path and a path to a missing file both give this same status-1 result.
        if (path is null || !File.Exists(path)) return new { status = 1, command = "inspect-catalog", path = path ?? "<none>", message = "No JSON catalog path supplied." };
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
        JsonElement root = doc.RootElement;
        // Accepts a root that wraps the map under "schemas" or a root that is the schema map
        // itself.
        JsonElement schemas = root.TryGetProperty("schemas", out JsonElement value) ? value : root;
        int schemaCount = 0, tableCount = 0;
        foreach (JsonProperty item in schemas.EnumerateObject())
        {
            // Only object entries with a "tables" property count. For
            // {"a":{"tables":{"t1":{},"t2":{}}},"b":5} this gives schemaCount 1 and tableCount 2.
            // A non-object root or tables value makes EnumerateObject throw
            // InvalidOperationException, which Run maps to 2.
            if (item.Value.ValueKind == JsonValueKind.Object && item.Value.TryGetProperty("tables", out JsonElement tables)) { schemaCount++; tableCount += tables.EnumerateObject().Count(); }
        }
        // GetString throws InvalidOperationException when defaultSchema is not a string or null.
        return new { status = 1, command = "inspect-catalog", path, defaultSchema = root.TryGetProperty("defaultSchema", out JsonElement def) ? def.GetString() : null, schemaCount, tableCount };
    }
}
