/*
 * Checks top-level CLI behaviour: the capabilities line for each artifact profile, the schema and
 * table counts that inspect-catalog reports for both catalog layouts, the JSON message for a
 * missing catalog, and exit code 2 for usage errors.
 */
using System.Text.Json;

namespace Zendeto.Tests;

public sealed class CliTests
{
    [Fact]
    public void CapabilitiesListsTheFullProfile()
    {
        var (code, output, _) = Cli.Run("capabilities");
        Assert.Equal(0, code);
        // An exact match, including the trailing newline, so any change to the capability list or
        // its order breaks this test.
        Assert.Equal("clickhouse compile=true reverse=true debugger=true formatter-hooks=true mcp=true\n", output);
    }

    [Fact]
    public void CapabilitiesOfTheDemoProfileDropReverseDebuggerAndMcp()
    {
        var (code, output, _) = Cli.Run("capabilities", "--artifact-profile", "demo");
        Assert.Equal(0, code);
        // The demo profile turns off only reverse, debugger and mcp.
        Assert.Equal("clickhouse compile=true reverse=false debugger=false formatter-hooks=true mcp=false\n", output);
    }

    [Fact]
    public void InspectCatalogCountsSchemasUnderTheWrapper()
    {
        // The catalog is passed as a positional path here and with --catalog in the next test;
        // both forms are accepted.
        var (code, output, _) = Cli.Run("inspect-catalog", Cli.Example("schemas.json"));
        Assert.Equal(0, code);
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal("analytics", root.GetProperty("defaultSchema").GetString());
        Assert.Equal(1, root.GetProperty("schemaCount").GetInt32());
        Assert.Equal(2, root.GetProperty("tableCount").GetInt32());
    }

    [Fact]
    public void InspectCatalogSkipsDefaultSchemaBesideSchemasAtTheRoot()
    {
        // There is no "schemas" wrapper, so the root keys are the schemas themselves and
        // defaultSchema is not counted: s has 2 tables and t has 1, giving 2 schemas and 3 tables.
        var path = Cli.TempFile("schemas.json", """{ "defaultSchema": "s", "s": { "tables": { "a": {}, "b": {} } }, "t": { "tables": { "c": {} } } }""");
        var (code, output, _) = Cli.Run("inspect-catalog", "--catalog", path);
        Assert.Equal(0, code);
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal("s", root.GetProperty("defaultSchema").GetString());
        Assert.Equal(2, root.GetProperty("schemaCount").GetInt32());
        Assert.Equal(3, root.GetProperty("tableCount").GetInt32());
    }

    [Fact]
    public void InspectCatalogOnAMissingPathSaysSoAndFails()
    {
        // A path that does not exist exits 1 and still writes a JSON object with a message to
        // stdout.
        var (code, output, _) = Cli.Run("inspect-catalog", Path.Combine(Cli.Root, "no-such-catalog.json"));
        Assert.Equal(1, code);
        Assert.Equal("No JSON catalog path supplied.", JsonDocument.Parse(output).RootElement.GetProperty("message").GetString());
    }

    [Fact]
    public void UsageErrorsExitWithTwo()
    {
        // An option the command does not support is a usage error: exit 2, with the explanation on
        // stderr.
        var (code, _, error) = Cli.Run("capabilities", "--catalog", "x.json");
        Assert.Equal(2, code);
        Assert.Contains("--catalog is not supported by capabilities.", error);
    }
}
