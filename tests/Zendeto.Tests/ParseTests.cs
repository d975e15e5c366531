/*
 * Covers the parse command's JSON output: one entry per top-level statement and diagnostics with
 * spans. Macros are expanded before parsing, and expansion also runs inside macro bodies. A macro
 * mistake is reported at the line where it stands, not at the first use of the macro.
 */
using System.Text.Json;

namespace Zendeto.Tests;

public sealed class ParseTests
{
    private static JsonElement Json(string output) => JsonDocument.Parse(output).RootElement;

    [Fact]
    public void ParseListsEachStatementOfTheExample()
    {
        var (code, output, _) = Cli.Run("parse", Cli.Example("analytics.zendeto"), "--format", "pretty-json");
        Assert.Equal(0, code);
        var statements = Json(output).GetProperty("statements").EnumerateArray()
            .Select(s => $"{s.GetProperty("kind").GetString()} {(s.TryGetProperty("name", out var name) ? name : s.GetProperty("schema")).GetString()}");
        Assert.Equal(["schema analytics", "table purchases", "function net", "view big_spenders"], statements);
        Assert.Empty(Json(output).GetProperty("diagnostics").EnumerateArray());
    }

    [Fact]
    public void BrokenInputGivesAParseErrorWithItsSpan()
    {
        // The source comes from stdin. The right operand of "==" is missing, so the error points
        // at the operator.
        var (code, output, _) = Cli.RunWithInput("view v =\n  events.where(id ==).select(id)\n", "parse", "--stdin");
        Assert.Equal(1, code);
        var diagnostic = Assert.Single(Json(output).GetProperty("diagnostics").EnumerateArray());
        Assert.Equal("ZENDETO_PARSE_ERROR", diagnostic.GetProperty("code").GetString());
        var span = diagnostic.GetProperty("span");
        Assert.Equal((27, 1, 18), (span.GetProperty("startOffset").GetInt32(), span.GetProperty("start").GetProperty("line").GetInt32(), span.GetProperty("start").GetProperty("column").GetInt32()));
    }

    [Fact]
    public void MacrosExpandBeforeParsingAndAgainInsideTheirBodies()
    {
        // threshold is defined after big but used inside big's body; re-expansion still turns
        // big(amount) into amount > 100.
        var path = Cli.TempFile("m.zendeto", "macro big(x) = x > threshold\nmacro threshold = 100\nevents.where(big(amount)).select(id)\n");
        var (code, output, _) = Cli.Run("render", path, "--catalog", Cli.Example("schemas.json"));
        Assert.Equal(0, code);
        Assert.Contains("WHERE amount > 100", output);
    }

    [Fact]
    public void MacroMistakesAreReportedWhereTheyStand()
    {
        var source = "macro f(x) = f(x)\nmacro g(a) = a\nmacro g(a) = a + 1\nmacro = 3\nevents.where(g(1, 2) > f(1)).select(id)\n";
        var (code, output, _) = Cli.RunWithInput(source, "parse", "--stdin");
        Assert.Equal(1, code);
        var messages = Json(output).GetProperty("diagnostics").EnumerateArray()
            .Select(d => $"{d.GetProperty("span").GetProperty("start").GetProperty("line").GetInt32()}: {d.GetProperty("message").GetString()}");
        // The lines count from 0, the second g definition is the one flagged, and only the first
        // four diagnostics are checked.
        Assert.Equal([
            "2: Macro 'g' is already defined.",
            "3: Malformed macro definition; expected 'macro name(parameters) = body'.",
            "4: Macro 'g' expects 1 argument(s) but got 2.",
            "4: Macro 'f' is used in its own expansion."], messages.Take(4));
    }
}
