/*
 * Drives the command-line tool's compile, render and check commands against the shop example, in a
 * copy made by Cli.CopyProject or in a hand-built temporary folder. The tests check which files
 * compile writes and the SQL they hold, and what an incremental rerun rewrites after an edit. They
 * also cover import renames, import cycles and the removal of a deleted module's output. Cli.Run
 * returns the exit code, standard output and standard error, and most checks compare them as one
 * tuple.
 */
namespace Zendeto.Tests;

/// <summary>compile, render and check on a copy of examples/shop (orders, and revenue importing it).</summary>
public sealed class ProjectCompileTests
{
    [Fact]
    public void CompileWritesEachModuleAndAnIncrementalRerunRecompilesOnlyWhatDependsOnAnEdit()
    {
        var root = Cli.CopyProject("shop");
        // The expected output paths, in the order compile is expected to print them: orders first,
        // then its importer revenue.
        var (orders, revenue) = (Path.Combine(root, "generated", "orders.sql"), Path.Combine(root, "generated", "revenue.sql"));
        var first = Cli.Run("compile", root, "--incremental", "--jobs", "2");
        // Success means exit code 0, each written path on its own line, and nothing on standard
        // error.
        Assert.Equal((0, $"{orders}\n{revenue}\n", ""), first);
        // Exact equality: the view is rendered with one clause per line and no trailing newline.
        Assert.Equal("CREATE VIEW shop.orders_paid AS\nSELECT *\nFROM shop.orders\nWHERE status = 'paid';", File.ReadAllText(orders));
        // The imported VAT rate appears as the literal 0.2 inside revenue's SQL, not as a
        // reference to orders.
        Assert.Contains("sum(o.amount * (1 + 0.2)) AS gross", File.ReadAllText(revenue));
        // The imported view is used as a relation in revenue's FROM clause.
        Assert.Contains("FROM shop.orders_paid AS o INNER JOIN shop.customers AS c", File.ReadAllText(revenue));

        // The outputs under generated/ are not read back as sources, and nothing changed is rewritten.
        Assert.Equal((false, false), Cli.Rerun(root, text => text));
        // A view's filter is not part of its contract: the importer is kept.
        Assert.Equal((true, false), Cli.Rerun(root, text => text.Replace("'paid'", "'done'")));
        // An imported value is expanded into the importer, so both are recompiled.
        Assert.Equal((true, true), Cli.Rerun(root, text => text.Replace("0.2", "0.25")));
        // The new rate reached the importer's output through the recompile.
        Assert.Contains("(1 + 0.25)", File.ReadAllText(revenue));
        // Exactly two files remain under generated, so the reruns produced no extra outputs.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(root, "generated"), "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void AFolderWithoutProjectJsonCompilesAgainWithoutReadingItsOutputsBack()
    {
        // A bare folder with no project.json, holding only a catalog and one module.
        var root = Directory.CreateTempSubdirectory("zendeto-bare-").FullName;
        // GetFileName drops the src/ prefix, so orders.zendeto sits directly in the root beside
        // schemas.json.
        foreach (var file in new[] { "schemas.json", "src/orders.zendeto" }) File.Copy(Path.Combine(Cli.Example("shop"), file), Path.Combine(root, Path.GetFileName(file)));
        // Even without a project file, the output goes to generated/orders.sql.
        var written = (0, Path.Combine(root, "generated", "orders.sql") + "\n", "");
        Assert.Equal(written, Cli.Run("compile", root));
        // The second run prints the same single path, so the generated orders.sql from the first
        // run was not compiled as a module.
        Assert.Equal(written, Cli.Run("compile", root));
    }

    [Fact]
    public void RenderPrintsEveryModuleWithoutWritingOutputs()
    {
        var root = Cli.CopyProject("shop");
        var (code, output, _) = Cli.Run("render", root);
        Assert.Equal(0, code);
        // Render prints a "-- path" header line before each module's SQL.
        Assert.Contains($"-- {Path.Combine(root, "src", "orders.zendeto")}\nCREATE VIEW shop.orders_paid AS", output);
        Assert.Contains($"-- {Path.Combine(root, "src", "revenue.zendeto")}\nCREATE VIEW shop.revenue_by_country AS", output);
        // Render creates no generated folder at all.
        Assert.False(Directory.Exists(Path.Combine(root, "generated")));
    }

    [Fact]
    public void AnImportWithoutARenameBindsTheExportedName()
    {
        var root = Cli.CopyProject("shop");
        // The baseline output, with the import written as explicit "name -> name" renames.
        var renamed = Cli.Run("render", root);
        var source = Path.Combine(root, "src", "revenue.zendeto");
        // Replaces the renames with bare names, which must bind the same exported names.
        File.WriteAllText(source, File.ReadAllText(source).Replace("{ paid -> paid, vat_rate -> vat_rate }", "{ paid, vat_rate }"));
        Assert.Equal(renamed, Cli.Run("render", root));
    }

    [Fact]
    public void CheckReportsAnImportCycle()
    {
        var root = Cli.CopyProject("shop");
        var source = Path.Combine(root, "src", "orders.zendeto");
        // Inserts an import of revenue right after the schema line, so orders and revenue now
        // import each other.
        File.WriteAllText(source, File.ReadAllText(source).Replace("schema shop\n", "schema shop\nimport revenue { by_country -> by_country }\n"));
        var (code, output, _) = Cli.Run("check", root);
        Assert.Equal(1, code);
        Assert.Contains("\"ok\":false", output);
        Assert.Contains("Module import cycle detected: orders -\\u003E revenue -\\u003E orders.", output);
    }

    [Fact]
    public void DeleteStaleOutputsRemovesTheOutputOfADeletedModule()
    {
        var root = Cli.CopyProject("shop");
        // Adds a third module so compile writes a third output file.
        File.WriteAllText(Path.Combine(root, "src", "big.zendeto"), "schema shop\n\nview large = orders.where(amount > 100)\n");
        Assert.Equal(0, Cli.Run("compile", root, "--incremental").Code);
        var big = Path.Combine(root, "generated", "big.sql");
        Assert.True(File.Exists(big));
        File.Delete(Path.Combine(root, "src", "big.zendeto"));
        // Only this flag removes big.sql, now that its source is gone.
        Assert.Equal(0, Cli.Run("compile", root, "--incremental", "--delete-stale-outputs").Code);
        Assert.False(File.Exists(big));
        // Outputs of modules that still exist are kept.
        Assert.True(File.Exists(Path.Combine(root, "generated", "revenue.sql")));
    }
}
