/*
 * Covers the format command. Formatted output must be stable when formatted again and must compile
 * to the same result as the source. --check, --write and --target each behave as tested, macro
 * definitions are hoisted, and --width wraps at commas without splitting tokens. Sources with line
 * comments are refused and left unchanged.
 */
namespace Zendeto.Tests;

public sealed class FormatTests
{
    [Fact]
    public void FormatOfTheExampleCompilesTheSameAndIsStable()
    {
        var example = Cli.Example("analytics.zendeto");
        var (code, output, _) = Cli.Run("format", example);
        Assert.Equal(0, code);
        // Chained calls such as innerJoin start on their own line.
        Assert.Contains("\n.innerJoin(", output);
        var formatted = Cli.TempFile("f.zendeto", output);
        // Formatting the formatted text again yields identical output.
        Assert.Equal(output, Cli.Run("format", formatted).Out);
        var catalog = Cli.Example("schemas.json");
        // The whole tuple is compared (exit code, stdout and stderr), so formatting must not
        // change compile results or warnings.
        Assert.Equal(Cli.Run("compile", example, "--catalog", catalog), Cli.Run("compile", formatted, "--catalog", catalog));
    }

    [Fact]
    public void CheckTellsFormattedFromUnformattedAndWriteFormatsInPlace()
    {
        var path = Cli.TempFile("a.zendeto", File.ReadAllText(Cli.Example("analytics.zendeto")));
        var target = path + ".out";
        // --target writes the formatted text elsewhere and leaves the source unformatted for the
        // --check calls below.
        Assert.Equal(0, Cli.Run("format", path, "--target", target).Code);
        // --check prints nothing: exit 0 means already formatted, and 1 means formatting would
        // change the file.
        Assert.Equal((0, "", ""), Cli.Run("format", target, "--check"));
        Assert.Equal((1, "", ""), Cli.Run("format", path, "--check"));
        Assert.Equal(0, Cli.Run("format", path, "--write").Code);
        // --write must produce exactly what --target wrote.
        Assert.Equal(File.ReadAllText(target), File.ReadAllText(path));
        Assert.Equal(0, Cli.Run("format", path, "--check").Code);
    }

    [Fact]
    public void MacroDefinitionsKeepLinesOfTheirOwn()
    {
        var path = Cli.TempFile("m.zendeto", "schema analytics\nmacro big(x) = x > 100\nview v = events.where(big(amount)).select(id)\n");
        var (code, output, _) = Cli.Run("format", path);
        Assert.Equal(0, code);
        // The macro, defined after the schema header in the source, is moved before it and
        // followed by a blank line.
        Assert.StartsWith("macro big(x) = x > 100\n\nschema analytics", output);
        // Rendering the formatted text through stdin shows that the macro still expands after
        // formatting.
        Assert.Contains("WHERE amount > 100", Cli.RunWithInput(output, "render", "--stdin", "--catalog", Cli.Example("schemas.json")).Out);
    }

    [Fact]
    public void WidthWrapsAtCommas()
    {
        var (code, output, _) = Cli.Run("format", Cli.Example("analytics.zendeto"), "--width", "40");
        Assert.Equal(0, code);
        // At width 40 the column list breaks after each comma, with a four-space indent.
        Assert.Contains("UInt64,\n    user_id : UInt64,\n", output);
    }

    [Theory]
    // A word after a closing bracket or brace keeps its space.
    [InlineData("view v = purchases.as(p).innerJoin(users.as(u) on p.user_id == u.id)\n", "100", "(users.as(u) on p.user_id")]
    [InlineData("procedure p(x: Int32) {\n  if x > 1 {\n    return 1\n  } else {\n    return 2\n  }\n}\n", "100", "    } else {\n")]
    // A comma after an escaped quote in a quoted name is no place to wrap.
    [InlineData("view v = \"m.s.a\\\"b, cdefghijklmnopqrstuvwxyz\".where(user_id > 1)\n", "40", "v = \"m.s.a\\\"b, cdefghijklmnopqrstuvwxyz\"\n")]
    public void FormatKeepsEachTokenWhole(string source, string width, string expected)
    {
        // Each case checks that its expected substring survives formatting intact at the given
        // width.
        var (code, output, _) = Cli.Run("format", Cli.TempFile("t.zendeto", source), "--width", width);
        Assert.Equal(0, code);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void LineCommentIsRefusedButSlashesInAStringAreNot()
    {
        var path = Cli.TempFile("c.zendeto", "schema analytics\n// note\nview v = purchases.select(id)\n");
        var (code, output, error) = Cli.Run("format", path, "--write");
        // The refusal exits 1 with empty stdout, and even with --write the file keeps its comment.
        Assert.Equal((1, ""), (code, output));
        Assert.StartsWith("unsupported_comments: 2:1:", error);
        Assert.Contains("// note", File.ReadAllText(path));
        // "//" inside a quoted string is not a comment, so this source formats normally.
        var quoted = Cli.TempFile("q.zendeto", "view v = purchases.where(url == 'http://x').select(id)\n");
        Assert.Equal(0, Cli.Run("format", quoted).Code);
    }
}
