/*
 * Adapts the shared project compiler to PostgreSQL. A ZendetoProjectTarget bundles the PostgreSQL
 * syntax gate, SQL parser, type mapping and per-module callbacks into PgCompiler, and both public
 * methods pass through it. Versions go in as a ClickHouseVersion with minor 0, and each callback
 * or result rebuilds a PostgresVersion from its Major. Results are copied into the Pg records. The
 * one ClickHouse-coded diagnostic the shared compiler writes by itself is renamed to its
 * PostgreSQL code.
 */
using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

namespace Zendeto.PgNative;

public sealed record PgCompiledProjectModule(string SourcePath, string OutputPath, string Sql);

public sealed record PgProjectCompilationResult(
    IReadOnlyList<PgCompiledProjectModule> Modules,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics,
    string OutputRoot);

/// <summary>The switches of ClickHouseProjectCompilationOptions: a parameterless instance emits outputs and nothing else.</summary>
public sealed record PgProjectCompilationOptions(
    int? MaxDegreeOfParallelism = null,
    bool Incremental = false,
    bool Force = false,
    string? CachePath = null,
    bool DeleteStaleOutputs = false,
    bool EmitOutputs = true);

/// <summary>
/// Compiles a PostgreSQL project folder with Zendeto.ClickHouseNative's project compiler (project.json, imports, the incremental
/// cache and the dependency graph), PgCompiler compiling each module. The version travels through it as a
/// ClickHouseVersion whose Major is the PostgreSQL major.
/// </summary>
public static class PgProjectCompiler
{
    /// <summary>
    /// Built once for the type and shared by every call. The default version text is "18", and
    /// version text from project.json is parsed as a PostgresVersion before it is narrowed. Each
    /// .zendeto module is compiled against a PgCatalog over the shared catalog. Native .sql modules
    /// are checked with the PostgreSQL dialect and rendered by PgSqlRenderer.Render.
    /// </summary>
    private static ZendetoProjectTarget Target { get; } = new(
        "postgresql",
        "18",
        text => Shared(PostgresVersion.Parse(text)),
        TreeSitterPostgresqlSyntaxGate.Dialect,
        sql => SqlDialectParserRegistry.Resolve("postgresql").Parse(sql),
        PgLowering.Type,
        (document, catalog, version, parseDiagnostics) => Output(new PgCompiler().Compile(
            document, new PgCatalog(catalog), new PostgresVersion(version.Major), parseDiagnostics: parseDiagnostics)),
        (sql, catalog, version) => ZendetoProjectTarget.NativeSql(
            sql, PgSqlSemanticChecker.Dialect(new PgCatalog(catalog), new PostgresVersion(version.Major)), new PgSqlRenderer().Render));

    public static PgProjectCompilationResult CompileDirectory(
        string rootPath,
        string dialect = "postgresql",
        PostgresVersion? explicitVersion = null,
        string? explicitCatalogPath = null,
        PgProjectCompilationOptions? options = null)
    {
        // The deconstruction follows the record's positional order, and four of the switches are
        // bools. Reordering the record's parameters would therefore swap switches without any
        // compile error, so this line and the options built below must stay in step.
        var (jobs, incremental, force, cachePath, deleteStaleOutputs, emitOutputs) = options ?? new PgProjectCompilationOptions();
        // A null explicitVersion stays null through Shared, which leaves the version to
        // project.json or the target's default.
        var result = new ClickHouseProjectCompiler(Target).CompileDirectory(
            rootPath,
            dialect,
            Shared(explicitVersion),
            explicitCatalogPath,
            new ClickHouseProjectCompilationOptions(jobs, incremental, force, cachePath, deleteStaleOutputs, emitOutputs));
        // Modules and diagnostics are copied into arrays, so the returned result holds no deferred
        // query over the shared result.
        return new PgProjectCompilationResult(
            result.Modules.Select(module => new PgCompiledProjectModule(module.SourcePath, module.OutputPath, module.Sql)).ToArray(),
            // The one code the project compiler writes itself that names ClickHouse.
            result.Diagnostics.Select(diagnostic => diagnostic.Code == ClickHouseDiagnosticCodes.UnknownSource
                ? diagnostic with { Code = PgDiagnosticCodes.UnknownSource }
                : diagnostic).ToArray(),
            result.OutputRoot);
    }

    /// <summary>As ClickHouseProjectCompiler.ResolveSettings: project.json, when present, decides the version; the dialect must be postgresql.</summary>
    public static PgProjectSettings ResolveSettings(string rootPath, PostgresVersion? explicitVersion = null, string? explicitCatalogPath = null)
    {
        // The target supplies the version parser, so a version in project.json is read as
        // PostgreSQL version text before only its Major comes back below.
        var settings = ClickHouseProjectCompiler.ResolveSettings(rootPath, "postgresql", Shared(explicitVersion), explicitCatalogPath, Target);
        return new PgProjectSettings(
            settings.RootPath,
            settings.ProjectJson,
            new PostgresVersion(settings.Version.Major),
            settings.InputRoot,
            settings.OutputRoot,
            settings.CatalogPath,
            settings.CatalogJson,
            settings.DbUrl,
            settings.Username,
            settings.Password);
    }

    /// <summary>
    /// The minor is fixed at 0 and read back nowhere here; for example, PostgresVersion 17 becomes
    /// ClickHouseVersion(17, 0), and only 17 returns.
    /// </summary>
    private static ClickHouseVersion Shared(PostgresVersion version) => new(version.Major, 0);

    /// <summary>
    /// Keeps "no explicit version" as null rather than turning it into a version.
    /// </summary>
    private static ClickHouseVersion? Shared(PostgresVersion? version) => version is { } value ? Shared(value) : null;

    /// <summary>
    /// Only Sql and Diagnostics reach the shared compiler; the SqlDocument of the result is not
    /// passed on.
    /// </summary>
    private static ZendetoModuleOutput Output(PgCompilationResult result) => new(result.Sql, result.Diagnostics);
}
