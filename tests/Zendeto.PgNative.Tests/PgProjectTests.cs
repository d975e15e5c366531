/*
 * Runs project-level commands on fresh copies of the pg-shop example, where revenue imports
 * orders. The tests inspect the files written, the printed output and the JSON from check. The
 * incremental test edits sources through Cli.Rerun and reads which modules were rebuilt. The last
 * test calls PgProjectCompiler.ResolveSettings directly to see how project.json overrides the
 * defaults.
 */
using Zendeto.PgNative;

namespace Zendeto.PgNative.Tests;

/// <summary>compile, render and check on a copy of examples/pg-shop (orders, and revenue importing it).</summary>
public sealed class PgProjectTests
{
    [Fact]
    public void CompileWritesEachModuleAndAnIncrementalRerunRecompilesOnlyWhatDependsOnAnEdit()
    {
        // Each test works on its own copy, so the generated directory and any edits stay local to
        // it.
        var root = Cli.CopyProject("pg-shop");
        var (orders, revenue) = (Path.Combine(root, "generated", "orders.sql"), Path.Combine(root, "generated", "revenue.sql"));
        // Compile prints each written output path on its own line, orders before revenue.
        Assert.Equal((0, $"{orders}\n{revenue}\n", ""), Cli.Run("compile", root, "--incremental", "--jobs", "2"));
        Assert.StartsWith("CREATE VIEW shop.orders_paid AS", File.ReadAllText(orders));
        Assert.Contains("FROM shop.orders_paid AS o", File.ReadAllText(revenue));

        // The pair reports, for orders and then revenue, whether the rerun rewrote it, so an
        // unchanged source rebuilds neither.
        Assert.Equal((false, false), Cli.Rerun(root, text => text));
        // A view's filter is not part of its contract: the importer is kept.
        Assert.Equal((true, false), Cli.Rerun(root, text => text.Replace("'paid'", "'done'")));
        // An imported value is expanded into the importer, so both are recompiled.
        Assert.Equal((true, true), Cli.Rerun(root, text => text.Replace("0.2", "0.25")));
        // The recompiled importer carries the edited rate in its own SQL.
        Assert.Contains("0.25", File.ReadAllText(revenue));
    }

    [Fact]
    public void RenderPrintsEveryModuleWithoutWritingOutputs()
    {
        var root = Cli.CopyProject("pg-shop");
        var (code, output, _) = Cli.Run("render", root);
        Assert.Equal(0, code);
        Assert.Contains($"-- {Path.Combine(root, "src", "revenue.zendeto")}\nCREATE VIEW shop.revenue_by_country AS", output);
        // render only prints, so no generated directory appears.
        Assert.False(Directory.Exists(Path.Combine(root, "generated")));
    }

    [Fact]
    public void CompileOfOneFileWritesItsSqlToTheTarget()
    {
        // A fresh temporary directory keeps the target path unique for each run.
        var target = Path.Combine(Directory.CreateTempSubdirectory("zendeto-pg-target-").FullName, "analytics.sql");
        // With --target the SQL goes to that file and nothing is printed.
        Assert.Equal((0, "", ""), Cli.Run("compile", Cli.Example(Path.Combine("pg", "analytics.zendeto")), "--target", target));
        Assert.Contains("CREATE VIEW analytics.big_spenders AS", File.ReadAllText(target));
    }

    [Fact]
    public void CheckReportsAnUnknownImportAndAnUnknownModuleSource()
    {
        var root = Cli.CopyProject("pg-shop");
        var source = Path.Combine(root, "src", "revenue.zendeto");
        File.WriteAllText(source, File.ReadAllText(source).Replace("import orders", "import order"));
        var (code, output, _) = Cli.Run("check", root);
        Assert.Equal(1, code);
        Assert.Contains("\"ok\":false", output);
        Assert.Contains("Module \\u0027revenue\\u0027 imports missing module \\u0027order\\u0027.", output);

        // A module source names a module's export without an import; an unknown one is reported with PostgreSQL's code.
        File.WriteAllText(source, File.ReadAllText(source).Replace("import order", "import orders").Replace("  paid.as(o)", "  \"shop.orders.unpaid\".as(o)"));
        (code, output, _) = Cli.Run("check", root);
        // The import is restored and the module's source is replaced by a quoted export name. The
        // failure now comes from lowering rather than from import resolution.
        Assert.Equal(1, code);
        Assert.Contains("{\"zendetoCode\":\"ZENDETO_PG_UNKNOWN_SOURCE\",\"source\":\"lowering\",\"severity\":\"error\",\"message\":\"Module source \\u0027shop.orders.unpaid\\u0027 was not found.\"", output);
    }

    [Fact]
    public void AClickHouseProjectIsRefused()
    {
        // The shop example targets ClickHouse, so compile stops with the usage exit code and the
        // dialect message on standard error.
        Assert.Equal((2, "", "Unsupported dialect 'clickhouse'. Expected 'postgresql'.\n"), Cli.Run("compile", Cli.Example("shop")));
    }

    [Fact]
    public void SettingsComeFromProjectJsonWhenThereIsOne()
    {
        var root = Directory.CreateTempSubdirectory("zendeto-pg-settings-").FullName;
        // With no project.json, the version passed in as the fallback is kept.
        Assert.Equal(16, PgProjectCompiler.ResolveSettings(root, PostgresVersion.V16).Version.Major);
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        File.WriteAllText(Path.Combine(root, "cache", "schemas.json"), "{}");
        File.WriteAllText(Path.Combine(root, "project.json"),
            """{ "target-dialect-version": "17", "jdbc-url": "jdbc:postgresql://db/shop", "username": "app", "schema-cache-path": "cache/schemas.json" }""");
        var settings = PgProjectCompiler.ResolveSettings(root, PostgresVersion.V16);
        // project.json overrides the version and supplies the connection URL and the user name.
        Assert.Equal((17, "jdbc:postgresql://db/shop", "app"), (settings.Version.Major, settings.DbUrl, settings.Username));
        // Sources are read from src under the project root, and the cache path is resolved
        // relative to the root.
        Assert.Equal((Path.Combine(root, "src"), Path.Combine(root, "cache", "schemas.json")), (settings.InputRoot, settings.CatalogPath));
    }
}
