/*
 * Runs the PostgreSQL command line end to end through Cli, which returns the exit code, standard
 * output and standard error, and checks the JSON or text each command prints. Exit code 0 means
 * success. Code 1 means a failure in the input, such as a parse error, a failed format check or an
 * absent catalog. Code 2 means a usage error, such as a bad option value or another dialect.
 */
using System.Text.Json;

namespace Zendeto.PgNative.Tests;

/// <summary>The PostgreSQL program's own commands, run through its Main.</summary>
public sealed class PgCliTests
{
    private static string Example => Cli.Example(Path.Combine("pg", "analytics.zendeto"));

    [Fact]
    public void ParseSummarisesTheExampleWithPostgresqlCodes()
    {
        var (code, output, _) = Cli.Run("parse", Example);
        Assert.Equal(0, code);
        var root = JsonDocument.Parse(output).RootElement;
        // Statement kinds come back in source order, and the clean example yields an empty
        // diagnostics array.
        Assert.Equal(["schema", "table", "function", "view"], root.GetProperty("statements").EnumerateArray().Select(s => s.GetProperty("kind").GetString()));
        Assert.Empty(root.GetProperty("diagnostics").EnumerateArray());

        // Read from standard input, an outerApply step yields an unsupported-feature diagnostic
        // from parse itself.
        var refused = JsonDocument.Parse(Cli.RunWithInput("users.outerApply(x)", "parse", "--stdin").Out).RootElement.GetProperty("diagnostics")[0];
        Assert.Equal("ZENDETO_PG_UNSUPPORTED_FEATURE", refused.GetProperty("zendetoCode").GetString());
        Assert.EndsWith("not supported by PostgreSQL.", refused.GetProperty("message").GetString());
    }

    [Fact]
    public void BrokenInputGivesAParseErrorWithItsSpan()
    {
        // The where call is left open, so the parser reports an error located by its span and
        // exits 1.
        var (code, output, _) = Cli.RunWithInput("view x =\n  users.where(\n", "parse", "--stdin");
        Assert.Equal(1, code);
        var diagnostic = JsonDocument.Parse(output).RootElement.GetProperty("diagnostics")[0];
        Assert.Equal("ZENDETO_PARSE_ERROR", diagnostic.GetProperty("zendetoCode").GetString());
        Assert.Equal(1, diagnostic.GetProperty("span").GetProperty("start").GetProperty("line").GetInt32());
    }

    [Fact]
    public void FormatCheckFailsOnTheExampleAndPassesOnItsOutput()
    {
        var (code, output, _) = Cli.Run("format", Example);
        Assert.Equal(0, code);
        // With --check, nothing is printed and the result shows only in the exit code: 1 for the
        // unformatted example, 0 for text that format already produced.
        Assert.Equal((1, "", ""), Cli.Run("format", Example, "--check"));
        Assert.Equal((0, "", ""), Cli.Run("format", Cli.TempFile("f.zendeto", output), "--check"));
    }

    [Fact]
    public void CapabilitiesNamePostgresqlAndTheDemoProfileDropsReverse()
    {
        Assert.Equal((0, "postgresql compile=true reverse=true debugger=true formatter-hooks=true mcp=true\n", ""), Cli.Run("capabilities"));
        // The demo profile turns off reverse, debugger and mcp, while compile and formatter hooks
        // stay on.
        Assert.Equal("postgresql compile=true reverse=false debugger=false formatter-hooks=true mcp=false\n", Cli.Run("capabilities", "--artifact-profile", "demo").Out);
    }

    [Fact]
    public void InspectCatalogCountsTheExampleCatalogAndReportsAMissingOne()
    {
        var root = JsonDocument.Parse(Cli.Run("inspect-catalog", Cli.Example(Path.Combine("pg", "schemas.json"))).Out).RootElement;
        Assert.Equal((1, 2), (root.GetProperty("schemas").GetInt32(), root.GetProperty("tables").GetInt32()));
        // Here the schema sits at the top level beside defaultSchema instead of under a schemas
        // object, and it is still counted as 1 schema with 2 tables.
        var unwrapped = Cli.TempFile("schemas.json", """{ "defaultSchema": "s", "s": { "tables": { "a": {}, "b": {} } } }""");
        root = JsonDocument.Parse(Cli.Run("inspect-catalog", unwrapped).Out).RootElement;
        Assert.Equal(("s", 1, 2), (root.GetProperty("defaultSchema").GetString(), root.GetProperty("schemas").GetInt32(), root.GetProperty("tables").GetInt32()));
        var (code, output, _) = Cli.Run("inspect-catalog", "--catalog", "missing.json");
        Assert.Equal(1, code);
        Assert.Equal("No JSON catalog path supplied.", JsonDocument.Parse(output).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void UsageErrorsExitTwo()
    {
        // A non-numeric port and a dialect other than postgresql are both usage errors.
        Assert.Equal(2, Cli.Run("parse", "--port", "x").Code);
        Assert.Equal(2, Cli.Run("parse", "--dialect", "clickhouse", Example).Code);
    }
}
