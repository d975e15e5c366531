/*
 * Compiles a directory of .zendeto and .sql sources into one .sql output per source for a project
 * target, ClickHouse by default, with an optional incremental cache. CompileDirectory resolves
 * settings from project.json or the arguments, then reads, hashes and parses every source. It runs
 * project-wide checks on imports, module names, schema headers and module sources, and any such
 * error ends the run early with no compiled modules. Otherwise it infers each module's exported
 * relations, builds per-module catalogs and import-expanded documents, uses cached symbols and
 * dependency edges to decide which modules to rebuild, and compiles in parallel. It then writes
 * outputs through temporary files, may delete stale outputs, and writes a new cache when
 * incremental mode is on.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// The only instance state is the readonly target, so nothing carries over from one
/// CompileDirectory call to the next; each run keeps all its data in locals.
/// </summary>
public sealed class ClickHouseProjectCompiler
{
    /// <summary>
    /// Supplies the dialect name, default version, parser syntax, type parsing, SQL parsing and the
    /// module and SQL compilers; every compile step goes through it.
    /// </summary>
    private readonly ZendetoProjectTarget _target;

    /// <summary>
    /// Fixes the target to ClickHouse.
    /// </summary>
    public ClickHouseProjectCompiler()
        : this(ZendetoProjectTarget.ClickHouse)
    {
    }

    /// <summary>
    /// Takes any ZendetoProjectTarget; settings resolution, parsing, type parsing and compilation
    /// all use it instead of the ClickHouse default.
    /// </summary>
    internal ClickHouseProjectCompiler(ZendetoProjectTarget target)
    {
        _target = target;
    }

    /// <summary>
    /// Runs the full pipeline with a freshly constructed ClickHouseProjectCompilationOptions.
    /// </summary>
    public ClickHouseProjectCompilationResult CompileDirectory(string rootPath, string dialect = "clickhouse", ClickHouseVersion? explicitVersion = null, string? explicitCatalogPath = null)
    {
        return CompileDirectory(rootPath, dialect, explicitVersion, explicitCatalogPath, new ClickHouseProjectCompilationOptions());
    }

    /// <summary>
    /// Runs the whole pipeline and returns the compiled modules, all diagnostics and the output
    /// root. It throws for an unsupported dialect, a missing input folder, an input folder with no
    /// sources, or two sources sharing a module name. Project-level errors, such as a missing
    /// import, an import cycle or an unknown module source, come back as diagnostics in a result
    /// with no modules, before anything is compiled or written. Per-module compile errors do not
    /// stop the other modules.
    /// </summary>
    public ClickHouseProjectCompilationResult CompileDirectory(
        string rootPath,
        string dialect,
        ClickHouseVersion? explicitVersion,
        string? explicitCatalogPath,
        ClickHouseProjectCompilationOptions options)
    {
        // See ResolveSettings for how project.json values and the arguments take precedence over
        // each other.
        var settings = ResolveSettings(rootPath, dialect, explicitVersion, explicitCatalogPath, _target);
        var projectRoot = settings.RootPath;
        var version = settings.Version;
        var inputRoot = settings.InputRoot;
        var outputRoot = settings.OutputRoot;
        // Fails before enumeration with a message that names the resolved input folder.
        if (!Directory.Exists(inputRoot))
        {
            throw new DirectoryNotFoundException($"Project input folder '{inputRoot}' does not exist.");
        }

        // Null when no catalog file was found by ResolveSettings.
        var catalogJson = settings.CatalogJson;
        var catalog = ClickHouseCatalog.FromJson(catalogJson, _target.ParseType);
        // The ordinal sort fixes the order of work items, and so the order of diagnostics in the
        // result, whatever order the file system enumerates in.
        var files = Directory.EnumerateFiles(inputRoot, "*", SearchOption.AllDirectories)
            .Where(IsProjectSourceFile)
            // An output folder inside the input root, as "generated" is without a project.json, holds
            // no sources, so its outputs are not read back.
            .Where(path => !outputRoot.StartsWith(inputRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || !path.StartsWith(outputRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        // An empty project is an error, not an empty result.
        if (files.Length == 0)
        {
            throw new InvalidOperationException($"No .zendeto or .sql source files found under '{inputRoot}'.");
        }

        // Replaces a null or non-positive degree of parallelism before it is used below.
        var normalizedOptions = NormalizeOptions(options);
        // Each hash is SHA-256 over the text; an absent project.json and an absent catalog both
        // hash as the empty string.
        var cachePath = ResolveCachePath(projectRoot, normalizedOptions);
        var projectHash = StableHash(settings.ProjectJson);
        var catalogHash = StableHash(catalogJson ?? "");
        // When the project file, the catalog text, the target's major version or the compiler
        // assembly changes, the fingerprint changes and DetermineModulesToCompile rebuilds every
        // module.
        var compilerFingerprint = CompilerFingerprint(version, projectHash, catalogHash);
        // With incremental off an empty cache stands in, so no entry can match and the cache file
        // is not read.
        var cache = normalizedOptions.Incremental ? ReadCache(cachePath) : new ProjectCompilationCache();
        // Each source is read exactly once here; its text is reused for parsing, macro import,
        // dependency analysis and compilation.
        var workItems = files.Select(sourcePath =>
        {
            var relativeSourcePath = Path.GetRelativePath(inputRoot, sourcePath);
            // The output mirrors the source's path under the output root with a .sql extension, so
            // "src/sales/daily.zendeto" becomes "generated/sales/daily.sql" under the default
            // folders.
            var outputPath = Path.Combine(outputRoot, RelativeSqlPath(inputRoot, sourcePath));
            var sourceText = File.ReadAllText(sourcePath);
            var sourceHash = StableHash(sourceText);
            var cacheKey = CacheKey(relativeSourcePath, sourceHash, projectHash, catalogHash, version, compilerFingerprint);
            // The extension test ignores case, so ".SQL" files go through the SQL path too.
            var kind = string.Equals(Path.GetExtension(sourcePath), ".sql", StringComparison.OrdinalIgnoreCase)
                ? CompileWorkItemKind.Sql
                : CompileWorkItemKind.Zendeto;
            return new CompileWorkItem(sourcePath, relativeSourcePath, outputPath, sourceText, sourceHash, cacheKey, kind);
        }).ToArray();
        // Module names compare case-insensitively. This also rejects "a.zendeto" next to "a.sql",
        // which would otherwise both write "a.sql" in the output folder.
        if (workItems.GroupBy(item => ModuleName(item.RelativeSourcePath), StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1) is { } clash)
        {
            throw new InvalidOperationException($"Sources {string.Join(" and ", clash.Select(item => item.RelativeSourcePath))} share the module name '{clash.Key}'.");
        }

        // Parsing includes the reparse with macros taken from imported modules.
        var parsedModules = ParseProjectModules(workItems);
        // Relative paths come from distinct files, so the ordinal keys cannot collide.
        var parsedModulesByPath = parsedModules.ToDictionary(module => module.RelativeSourcePath, StringComparer.Ordinal);
        // Reports imports of unknown modules and import cycles.
        var importDiagnostics = ValidateProjectImports(parsedModules);
        // Exports are inferred before the next two checks because both look relations up by
        // exported and physical name.
        var exportsByModule = InferProjectExports(parsedModules, catalog);
        var moduleDiagnostics = ValidateProjectModules(parsedModules, exportsByModule);
        var moduleSourceDiagnostics = ValidateProjectModuleSources(parsedModules, exportsByModule);
        // Parse diagnostics are not counted here; only these project-level errors stop the run
        // before compilation.
        var projectDiagnostics = importDiagnostics
            .Concat(moduleDiagnostics)
            .Concat(moduleSourceDiagnostics)
            .ToArray();
        // On this early return nothing is written and the cache is left as it was, and every
        // module's parse diagnostics are returned along with the project errors.
        if (projectDiagnostics.Length > 0)
        {
            return new ClickHouseProjectCompilationResult(
                Array.Empty<ClickHouseCompiledProjectModule>(),
                parsedModules.SelectMany(module => module.Diagnostics).Concat(projectDiagnostics).ToArray(),
                outputRoot);
        }

        // Dependency analysis gets every source as text, so its symbols and edges cover .sql as
        // well as .zendeto modules.
        var dependencyAnalysis = ZendetoProjectDependencyGraph.Analyze(workItems.Select(item => new ZendetoProjectSourceSnapshot(
            ModuleName(item.RelativeSourcePath),
            item.RelativeSourcePath,
            item.SourceText)), _target);
        // Keyed by relative source path; each catalog adds project-wide, local and imported
        // relations plus imported SQL callables to the base catalog.
        var moduleCatalogs = BuildModuleCatalogs(parsedModules, catalog, exportsByModule);
        // Keyed by relative source path; a module with compile-time imports gets the imported
        // declarations placed before its own statements.
        var moduleDocuments = BuildCompileTimeImportedDocuments(parsedModules);
        var dependencyInfoByPath = dependencyAnalysis.Modules.ToDictionary(module => module.RelativeSourcePath, StringComparer.Ordinal);
        // The full set of current paths when incremental is off, forced or the fingerprint
        // changed; otherwise only the modules whose own input or whose providers changed.
        var modulesToCompile = DetermineModulesToCompile(workItems, cache, normalizedOptions, compilerFingerprint, dependencyAnalysis);
        // Stale outputs are outputs recorded in the cache whose source file no longer exists in
        // the project, unless a current source writes the same output.
        var staleOutputs = cache.Entries.Keys
            .Except(workItems.Select(item => item.RelativeSourcePath), StringComparer.Ordinal)
            .Select(relative => cache.Entries[relative].OutputPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Except(workItems.Select(item => item.OutputPath), StringComparer.Ordinal)
            .ToArray();

        // Indexed like workItems, so each parallel iteration writes only its own slot and the
        // results keep source order.
        var results = new CompileWorkResult?[workItems.Length];
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = normalizedOptions.MaxDegreeOfParallelism ?? Environment.ProcessorCount
        };
        Parallel.ForEach(Enumerable.Range(0, workItems.Length), parallelOptions, index =>
        {
            var item = workItems[index];
            // A reused module skips parsing-dependent compilation entirely and its output file is
            // read back as the module's SQL.
            if (TryReadCachedModule(item, cache, normalizedOptions, modulesToCompile, out var cachedModule))
            {
                results[index] = CompileWorkResult.Cached(cachedModule);
                return;
            }

            if (item.Kind == CompileWorkItemKind.Sql)
            {
                // SQL sources also compile against their module catalog, so they can see relations
                // and callables exported by other modules.
                var sqlCatalog = moduleCatalogs.TryGetValue(item.RelativeSourcePath, out var moduleCatalog)
                    ? moduleCatalog
                    : catalog;
                results[index] = CompileSqlWorkItem(item, version, sqlCatalog);
                return;
            }

            var moduleCatalogForCompile = moduleCatalogs.TryGetValue(item.RelativeSourcePath, out var importedCatalog)
                ? importedCatalog
                : catalog;
            var parsedModule = parsedModulesByPath[item.RelativeSourcePath];
            // Prefers the document with imported compile-time declarations prepended;
            // BuildCompileTimeImportedDocuments has an entry for each module, so the fallback
            // applies only if that changes.
            var document = moduleDocuments.TryGetValue(item.RelativeSourcePath, out var importedDocument)
                ? importedDocument
                : parsedModule.Document;
            // Renaming happens after the import expansion, so only this module's own declarations
            // take their schema-qualified physical names.
            document = ApplyPhysicalRelationNames(document, parsedModule.ModuleName, exportsByModule);
            // The parse diagnostics are handed to the target compiler together with the document,
            // and its returned diagnostics are what the result keeps.
            var compiled = _target.CompileModule(document, moduleCatalogForCompile, version, parsedModule.Diagnostics);
            // A null SQL text means compilation failed; the module then has no output, no written
            // file and no cache entry.
            var compiledModule = compiled.Sql is null
                ? null
                : new ClickHouseCompiledProjectModule(item.SourcePath, item.OutputPath, compiled.Sql);
            results[index] = CompileWorkResult.Compiled(item, compiledModule, compiled.Diagnostics.ToArray());
        });

        // Every path of the loop body assigns its slot, so no result is null here. Cached results
        // carry no diagnostics, so warnings from the earlier compile are not repeated.
        var diagnosticsResult = results.SelectMany(result => result!.Diagnostics).ToArray();
        var modules = results
            .Select(result => result!.Module)
            .Where(module => module is not null)
            .Cast<ClickHouseCompiledProjectModule>()
            .OrderBy(module => module.SourcePath, StringComparer.Ordinal)
            .ToArray();
        if (normalizedOptions.EmitOutputs)
        {
            // Cached outputs already match the recorded hash on disk, so only freshly compiled
            // modules are rewritten.
            foreach (var result in results.Where(result => result!.Module is not null && !result.FromCache))
            {
                WriteFileAtomic(result!.Module!.OutputPath, result.Module.Sql);
            }

            // Deletion is nested under EmitOutputs, so a run that writes nothing also deletes
            // nothing.
            if (normalizedOptions.DeleteStaleOutputs)
            {
                foreach (var stalePath in staleOutputs)
                {
                    // Cached output paths are full paths as written by this method; a relative
                    // path is resolved against the project root.
                    var fullPath = Path.IsPathRooted(stalePath)
                        ? stalePath
                        : Path.GetFullPath(Path.Combine(projectRoot, stalePath));
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                    }
                }
            }
        }

        // The cache is written even when EmitOutputs is false; the next run's output existence and
        // hash checks then decide whether an entry can be reused.
        if (normalizedOptions.Incremental)
        {
            var nextCache = new ProjectCompilationCache
            {
                CompilerFingerprint = compilerFingerprint,
                GeneratedAtUtc = DateTimeOffset.UtcNow,
                Entries = workItems
                    .Select((item, index) => (item, result: results[index]!))
                    .Where(pair => pair.result.Module is not null)
                    .ToDictionary(pair => pair.item.RelativeSourcePath, pair =>
                    {
                        // A source the dependency analysis did not report still gets an entry,
                        // with its module name derived from the path and empty symbol and
                        // dependency lists.
                        var hasDependencyInfo = dependencyInfoByPath.TryGetValue(pair.item.RelativeSourcePath, out var dependencyInfo);
                        return new ProjectCompilationCacheEntry
                        {
                            ModuleName = hasDependencyInfo ? dependencyInfo!.ModuleName : ModuleName(pair.item.RelativeSourcePath),
                            CacheKey = pair.item.CacheKey,
                            SourceHash = pair.item.SourceHash,
                            OutputPath = pair.item.OutputPath,
                            OutputHash = StableHash(pair.result.Module!.Sql),
                            Symbols = hasDependencyInfo ? dependencyInfo!.Symbols.ToList() : new List<ZendetoProjectSymbolSummary>(),
                            Dependencies = hasDependencyInfo ? dependencyInfo!.Dependencies.ToList() : new List<ZendetoProjectDependencyEdge>()
                        };
                    }, StringComparer.Ordinal)
            };
            WriteCache(cachePath, nextCache);
        }

        return new ClickHouseProjectCompilationResult(modules, diagnosticsResult, outputRoot);
    }

    /// <summary>
    /// Public entry that resolves settings for the ClickHouse target.
    /// </summary>
    public static ClickHouseProjectSettings ResolveSettings(
        string rootPath,
        string dialect = "clickhouse",
        ClickHouseVersion? explicitVersion = null,
        string? explicitCatalogPath = null)
        => ResolveSettings(rootPath, dialect, explicitVersion, explicitCatalogPath, ZendetoProjectTarget.ClickHouse);

    /// <summary>
    /// Reads project.json from the root when it exists and falls back to the arguments otherwise.
    /// With project.json, the dialect comes from "target-dialect", then from the db url, then from
    /// the dialect argument; without it, from the argument alone. The resolved dialect must equal
    /// the target's, ignoring case, or an InvalidOperationException is thrown. Input defaults to
    /// "src" with a project file and to the root itself without one; output defaults to "generated"
    /// in both cases.
    /// </summary>
    internal static ClickHouseProjectSettings ResolveSettings(
        string rootPath,
        string dialect,
        ClickHouseVersion? explicitVersion,
        string? explicitCatalogPath,
        ZendetoProjectTarget target)
    {
        // All later paths are made absolute from this root.
        var root = Path.GetFullPath(rootPath);
        var projectConfigPath = Path.Combine(root, "project.json");
        var projectExists = File.Exists(projectConfigPath);
        // The empty text when there is no project file feeds the project hash, so adding or
        // removing project.json changes every cache key.
        var projectJson = projectExists ? File.ReadAllText(projectConfigPath) : "";
        var projectValues = projectExists ? ReadProject(projectConfigPath, projectJson) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Looked up on an empty dictionary when there is no project file, so it is then null.
        var dbUrl = DbUrl(projectValues);
        var resolvedDialect = projectExists
            ? Value(projectValues, "target-dialect") ?? InferDialectFromDbUrl(dbUrl, target.Dialect) ?? dialect
            : dialect;
        if (!string.Equals(resolvedDialect, target.Dialect, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Unsupported dialect '{resolvedDialect}'. Expected '{target.Dialect}'.");
        }

        // When project.json exists, its version, defaulting to the target's ("24.8"), takes precedence and
        // explicitVersion is ignored. The dialect argument is likewise only a fallback behind
        // target-dialect and the db url.
        var version = projectExists
            ? target.ParseVersion(Value(projectValues, "target-dialect-version") ?? target.DefaultVersion)
            : explicitVersion ?? target.ParseVersion(target.DefaultVersion);
        // Both folder values are resolved against the project root below, so an absolute folder
        // value in project.json replaces the root through Path.Combine.
        var inputRoot = projectExists ? Value(projectValues, "input-folder") ?? "src" : ".";
        var outputRoot = projectExists ? Value(projectValues, "output-folder") ?? "generated" : "generated";
        var resolvedInputRoot = Path.GetFullPath(Path.Combine(root, inputRoot));
        var resolvedOutputRoot = Path.GetFullPath(Path.Combine(root, outputRoot));
        // Catalog precedence is the explicit path, then "schema-cache-path" from project.json if
        // that file exists, then "schemas.json" in the root. An explicit path is used without an
        // existence check, so a missing file surfaces from ReadAllText.
        var catalogPath = explicitCatalogPath
            ?? (ResolveOptional(root, Value(projectValues, "schema-cache-path")) is { } cachePath && File.Exists(cachePath) ? cachePath : null)
            ?? (File.Exists(Path.Combine(root, "schemas.json")) ? Path.Combine(root, "schemas.json") : null);
        var catalogJson = catalogPath is null ? null : File.ReadAllText(catalogPath);
        return new ClickHouseProjectSettings(
            root,
            projectJson,
            version,
            resolvedInputRoot,
            resolvedOutputRoot,
            catalogPath,
            catalogJson,
            dbUrl,
            Value(projectValues, "username"),
            Value(projectValues, "password"));
    }

    /// <summary>
    /// Keeps only string-valued top-level properties; numbers, booleans, arrays and objects are
    /// dropped, so a numeric version value is ignored and the default is used. Invalid JSON throws
    /// from JsonDocument.Parse, and a root that is not an object throws InvalidOperationException.
    /// Keys compare case-insensitively, so a later key differing only in case replaces an earlier
    /// one.
    /// </summary>
    private static Dictionary<string, string> ReadProject(string path, string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException($"Project config '{path}' must be a JSON object.");
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                values[property.Name] = property.Value.GetString() ?? "";
            }
        }

        return values;
    }

    /// <summary>
    /// Blank values count as missing, and present values are trimmed, so "  src " becomes "src".
    /// </summary>
    private static string? Value(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// "db-url" wins over "jdbc-url" when both are set.
    /// </summary>
    private static string? DbUrl(IReadOnlyDictionary<string, string> values)
        => Value(values, "db-url") ?? Value(values, "jdbc-url");

    private static string? InferDialectFromDbUrl(string? dbUrl, string dialect)
    {
        if (string.IsNullOrWhiteSpace(dbUrl))
        {
            return null;
        }

        var trimmed = dbUrl.Trim();
        return trimmed.StartsWith($"jdbc:{dialect}:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith($"{dialect}:", StringComparison.OrdinalIgnoreCase)
            ? dialect
            : null;
    }

    /// <summary>
    /// Blank input gives null; relative paths are taken against the project root.
    /// </summary>
    private static string? ResolveOptional(string root, string? relativeOrAbsolute)
    {
        if (string.IsNullOrWhiteSpace(relativeOrAbsolute))
        {
            return null;
        }

        return Path.IsPathRooted(relativeOrAbsolute)
            ? Path.GetFullPath(relativeOrAbsolute)
            : Path.GetFullPath(Path.Combine(root, relativeOrAbsolute));
    }

    /// <summary>
    /// Matches ".zendeto" and ".sql" extensions, ignoring case.
    /// </summary>
    private static bool IsProjectSourceFile(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".zendeto", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".sql", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the directory part, so "sales/daily.zendeto" maps to "sales/daily.sql".
    /// </summary>
    private static string RelativeSqlPath(string inputRoot, string sourcePath)
    {
        return Path.ChangeExtension(Path.GetRelativePath(inputRoot, sourcePath), ".sql");
    }

    private static string ModuleName(string relativeSourcePath)
    {
        // Both separator kinds become dots and the extension is dropped. For example,
        // "sales/daily.zendeto" becomes "sales.daily".
        return Path.ChangeExtension(relativeSourcePath, null)
            .Replace(Path.DirectorySeparatorChar, '.')
            .Replace(Path.AltDirectorySeparatorChar, '.');
    }

    /// <summary>
    /// Copies the options with a record with-expression; a null, zero or negative degree of
    /// parallelism becomes the processor count, and all other settings are left as given.
    /// </summary>
    private static ClickHouseProjectCompilationOptions NormalizeOptions(ClickHouseProjectCompilationOptions options)
    {
        return options with
        {
            MaxDegreeOfParallelism = options.MaxDegreeOfParallelism is null or <= 0
                ? Environment.ProcessorCount
                : options.MaxDegreeOfParallelism
        };
    }

    /// <summary>
    /// A relative CachePath is taken against the project root; without one the cache lives in a
    /// ".zendeto" folder in the root.
    /// </summary>
    private static string ResolveCachePath(string root, ClickHouseProjectCompilationOptions options)
    {
        return Path.GetFullPath(options.CachePath is null
            ? Path.Combine(root, ".zendeto", "pg-native-cache.json")
            : Path.IsPathRooted(options.CachePath)
                ? options.CachePath
                : Path.Combine(root, options.CachePath));
    }

    /// <summary>
    /// SQL files get an empty statement list whose span covers the whole text, so statement-based
    /// checks see nothing in them, while their exported views and callables come from the target's
    /// SQL parse. Zendeto files are parsed as written and start with no SQL exports. Each result
    /// then goes through the macro reparse.
    /// </summary>
    private IReadOnlyList<ParsedProjectModule> ParseProjectModules(IReadOnlyList<CompileWorkItem> workItems)
    {
        var parser = new ZendetoParser(_target.Syntax);
        var parsed = workItems.Select(item =>
        {
            if (item.Kind == CompileWorkItemKind.Sql)
            {
                // The span covers the full source text so diagnostics anchored on the document
                // span point at the file as a whole.
                var span = SourceText.From(item.SourceText).GetSpan(0, item.SourceText.Length);
                var sqlParse = _target.ParseSql(item.SourceText);
                return new ParsedProjectModule(
                    item.RelativeSourcePath,
                    ModuleName(item.RelativeSourcePath),
                    new ZendetoDocument(Array.Empty<ZendetoStatement>(), span),
                    sqlParse.Diagnostics,
                    ExtractSqlTableExports(sqlParse),
                    ExtractSqlCallableExports(sqlParse));
            }

            var parse = parser.Parse(item.SourceText);
            return new ParsedProjectModule(
                item.RelativeSourcePath,
                ModuleName(item.RelativeSourcePath),
                parse.Document,
                parse.Diagnostics,
                new Dictionary<string, ClickHouseTable>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, ClickHouseCallableSignature>(StringComparer.OrdinalIgnoreCase));
        }).ToArray();
        return ReparseModulesWithImportedMacros(workItems, parsed, parser);
    }

    /// <summary>
    /// For each Zendeto module, takes the macro definitions found in the text of every imported
    /// module and parses them placed before the module's own text, each part separated by a blank
    /// line. Only definitions written in the imported file itself are taken, not those it imports
    /// in turn. Spans in the reparsed document are offsets into that combined text. Modules without
    /// imported macros, and SQL modules, are returned unchanged.
    /// </summary>
    private static IReadOnlyList<ParsedProjectModule> ReparseModulesWithImportedMacros(
        IReadOnlyList<CompileWorkItem> workItems,
        IReadOnlyList<ParsedProjectModule> modules,
        ZendetoParser parser)
    {
        var modulesByName = modules.ToDictionary(module => module.ModuleName, module => module, StringComparer.OrdinalIgnoreCase);
        var workItemsByRelativePath = workItems.ToDictionary(item => item.RelativeSourcePath, StringComparer.Ordinal);
        return modules.Select(module =>
        {
            if (!workItemsByRelativePath.TryGetValue(module.RelativeSourcePath, out var item) || item.Kind != CompileWorkItemKind.Zendeto)
            {
                return module;
            }

            // Imports of unknown modules map to null and are dropped; the missing import is
            // reported by ValidateProjectImports instead.
            var macroSources = module.Document.Statements
                .OfType<ImportStatement>()
                .Select(import => modulesByName.TryGetValue(import.ModuleName, out var imported)
                    ? workItemsByRelativePath.TryGetValue(imported.RelativeSourcePath, out var importedItem)
                        ? importedItem.SourceText
                        : ""
                    : null)
                .Where(source => source is not null)
                .SelectMany(source => ZendetoMacroExpander.ExtractDefinitionTexts(source!))
                .ToArray();
            if (macroSources.Length == 0)
            {
                return module;
            }

            // The new parse replaces both the document and the diagnostics of the first parse.
            var reparsed = parser.Parse(string.Join("\n\n", macroSources) + "\n\n" + item.SourceText);
            return module with
            {
                Document = reparsed.Document,
                Diagnostics = reparsed.Diagnostics
            };
        }).ToArray();
    }

    /// <summary>
    /// Compiles a .sql source through the target; a null SQL result gives a module-less result
    /// carrying the diagnostics.
    /// </summary>
    private CompileWorkResult CompileSqlWorkItem(CompileWorkItem item, ClickHouseVersion version, ClickHouseCatalog catalog)
    {
        var (compiledSql, diagnostics) = _target.CompileSql(item.SourceText, catalog, version);
        var module = compiledSql is null
            ? null
            : new ClickHouseCompiledProjectModule(item.SourcePath, item.OutputPath, compiledSql);
        return CompileWorkResult.Compiled(item, module, diagnostics);
    }

    /// <summary>
    /// Exports only views and materialized views, keyed by bare name and ignoring case; a later
    /// declaration with the same name replaces an earlier one. Statements without a declared name
    /// are skipped. Column types come from the view column metadata through the target's type
    /// parser.
    /// </summary>
    private IReadOnlyDictionary<string, ClickHouseTable> ExtractSqlTableExports(SqlDialectParseResult sqlParse)
    {
        var tables = new Dictionary<string, ClickHouseTable>(StringComparer.OrdinalIgnoreCase);
        foreach (var statement in sqlParse.Statements.Where(statement =>
                     statement.NodeKind is "create_view_statement" or "create_materialized_view_statement"))
        {
            var objectName = statement.Metadata.DeclaredObject;
            if (objectName is null || string.IsNullOrWhiteSpace(objectName.Name))
            {
                continue;
            }

            tables[objectName.Name] = new ClickHouseTable(
                objectName.Schema,
                objectName.Name,
                statement.Metadata.ViewColumns
                    .Select(column => new ClickHouseColumn(column.Name, _target.ParseType(column.TypeName)))
                    .ToArray());
        }

        return tables;
    }

    /// <summary>
    /// Exports functions and procedures keyed by the declared object's Key. A function returning
    /// columns gets the TABLE type with those columns; otherwise its declared return type, or
    /// UNKNOWN when none is given. Procedures have neither a return type nor return columns.
    /// </summary>
    private IReadOnlyDictionary<string, ClickHouseCallableSignature> ExtractSqlCallableExports(SqlDialectParseResult sqlParse)
    {
        var callables = new Dictionary<string, ClickHouseCallableSignature>(StringComparer.OrdinalIgnoreCase);
        foreach (var statement in sqlParse.Statements.Where(statement =>
                     statement.NodeKind is "create_function_statement" or "create_procedure_statement"))
        {
            var objectName = statement.Metadata.DeclaredObject;
            if (objectName is null || string.IsNullOrWhiteSpace(objectName.Name))
            {
                continue;
            }

            if (statement.NodeKind == "create_function_statement")
            {
                var returnColumns = statement.Metadata.RoutineReturnColumns
                    .Select(column => new ClickHouseColumn(column.Name, _target.ParseType(column.TypeName)))
                    .ToArray();
                callables[objectName.Key] = new ClickHouseCallableSignature(
                    objectName.Name,
                    ParseSqlRoutineParameterTypes(statement.Metadata.RoutineParameters),
                    returnColumns.Length > 0 ? _target.ParseType("TABLE") : _target.ParseType(statement.Metadata.RoutineReturnType ?? "UNKNOWN"),
                    returnColumns.Length > 0 ? returnColumns : null);
            }
            else
            {
                callables[objectName.Key] = new ClickHouseCallableSignature(
                    objectName.Name,
                    ParseSqlRoutineParameterTypes(statement.Metadata.RoutineParameters),
                    null,
                    null);
            }
        }

        return callables;
    }

    /// <summary>
    /// OUT parameters are left out of the call signature, so a routine with modes IN, OUT, INOUT
    /// yields two parameter types; modes compare ignoring case.
    /// </summary>
    private IReadOnlyList<ClickHouseTypeRef> ParseSqlRoutineParameterTypes(IReadOnlyList<SqlDialectRoutineParameter> parameters)
    {
        return parameters
            .Where(parameter => !string.Equals(parameter.Mode, "OUT", StringComparison.OrdinalIgnoreCase))
            .Select(parameter => _target.ParseType(parameter.TypeName))
            .ToArray();
    }

    /// <summary>
    /// Strips everything up to the last dot, so "analytics.fn" gives "fn" and a name without dots
    /// is returned as is.
    /// </summary>
    private static string UnqualifiedName(string name)
    {
        var index = name.LastIndexOf('.');
        return index < 0 ? name : name[(index + 1)..];
    }

    /// <summary>
    /// Reports two kinds of error: an import naming a module not in the project, and an import
    /// cycle. Cycles are found by a depth-first walk over import edges to existing modules, started
    /// from each module in path order. Both loops sort their input, so diagnostics come out in a
    /// repeatable order.
    /// </summary>
    private static IReadOnlyList<ZendetoDiagnostic> ValidateProjectImports(IReadOnlyList<ParsedProjectModule> modules)
    {
        var modulesByName = modules.ToDictionary(module => module.ModuleName, module => module, StringComparer.OrdinalIgnoreCase);
        var diagnostics = new List<ZendetoDiagnostic>();
        foreach (var module in modules.OrderBy(module => module.RelativeSourcePath, StringComparer.Ordinal))
        {
            foreach (var import in module.Document.Statements.OfType<ImportStatement>().OrderBy(import => import.ModuleName, StringComparer.OrdinalIgnoreCase))
            {
                if (!modulesByName.ContainsKey(import.ModuleName))
                {
                    diagnostics.Add(new ZendetoDiagnostic(
                        "ZENDETO_TYPE_CHECK",
                        DiagnosticSeverity.Error,
                        $"Module '{module.ModuleName}' imports missing module '{import.ModuleName}'.",
                        import.Span));
                }
            }
        }

        // Edges to missing modules are left out; those imports were already reported above and
        // must not trigger cycle reports.
        var importsByModule = modules.ToDictionary(module => module.ModuleName, module => module.Document.Statements
            .OfType<ImportStatement>()
            .Where(import => modulesByName.ContainsKey(import.ModuleName))
            .Select(import => new ModuleImportEdge(module.ModuleName, import.ModuleName, import.Span))
            .OrderBy(edge => edge.ProviderModuleName, StringComparer.OrdinalIgnoreCase)
            .ToArray(), StringComparer.OrdinalIgnoreCase);
        // A module with no state is unvisited; Visiting means it is on the current walk stack.
        var states = new Dictionary<string, ModuleVisitState>(StringComparer.OrdinalIgnoreCase);
        var stack = new List<string>();
        // Maps each module on the stack to its position, so a cycle can be cut from the stack
        // starting at the repeated module.
        var stackIndexByModule = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var emittedCycles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A module already Visiting or Visited is not walked again, so each module is expanded at
        // most once.
        void Visit(string moduleName)
        {
            if (states.TryGetValue(moduleName, out var state))
            {
                return;
            }

            states[moduleName] = ModuleVisitState.Visiting;
            stackIndexByModule[moduleName] = stack.Count;
            stack.Add(moduleName);
            if (importsByModule.TryGetValue(moduleName, out var imports))
            {
                foreach (var import in imports)
                {
                    // An unvisited provider is walked recursively; a Visited provider needs
                    // nothing more, since any cycle through it was reported when it was walked.
                    if (!states.TryGetValue(import.ProviderModuleName, out var providerState))
                    {
                        Visit(import.ProviderModuleName);
                        continue;
                    }

                    // Reaching a module still on the stack closes a cycle. With a importing b and
                    // b importing a, the walk from a has stack [a, b] when b's import of a is
                    // seen, giving "a -> b -> a"; a self-import gives "a -> a".
                    if (providerState == ModuleVisitState.Visiting && stackIndexByModule.TryGetValue(import.ProviderModuleName, out var cycleStart))
                    {
                        var cycle = stack.Skip(cycleStart).Append(import.ProviderModuleName).ToArray();
                        // The lowercased text deduplicates the same cycle seen through names that
                        // differ only in case.
                        var normalizedCycle = string.Join(" -> ", cycle.Select(part => part.ToLowerInvariant()));
                        if (emittedCycles.Add(normalizedCycle))
                        {
                            diagnostics.Add(new ZendetoDiagnostic(
                                "ZENDETO_TYPE_CHECK",
                                DiagnosticSeverity.Error,
                                $"Module import cycle detected: {string.Join(" -> ", cycle)}.",
                                import.Span));
                        }
                    }
                }
            }

            // Popping before marking Visited keeps the stack and index map equal to the current
            // walk path.
            stack.RemoveAt(stack.Count - 1);
            stackIndexByModule.Remove(moduleName);
            states[moduleName] = ModuleVisitState.Visited;
        }

        foreach (var module in modules.OrderBy(module => module.RelativeSourcePath, StringComparer.Ordinal))
        {
            Visit(module.ModuleName);
        }

        return diagnostics;
    }

    /// <summary>
    /// Checks each module's shape: no underscores in module path segments, at most one schema
    /// header, and the header before any statement other than schema, using and import. It then
    /// reports physical names produced by more than one export. Underscores are reserved because
    /// physical names join module segments and export name with them.
    /// </summary>
    private static IReadOnlyList<ZendetoDiagnostic> ValidateProjectModules(
        IReadOnlyList<ParsedProjectModule> modules,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        var diagnostics = new List<ZendetoDiagnostic>();
        foreach (var module in modules.OrderBy(module => module.RelativeSourcePath, StringComparer.Ordinal))
        {
            // For "sales_eu.daily" the segment "sales_eu" is reported.
            foreach (var segment in module.ModuleName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (segment.Contains('_', StringComparison.Ordinal))
                {
                    diagnostics.Add(new ZendetoDiagnostic(
                        "ZENDETO_TYPE_CHECK",
                        DiagnosticSeverity.Error,
                        $"Module path segment '{segment}' in module '{module.ModuleName}' must not contain underscores because physical SQL names use underscores as separators.",
                        module.Document.Span));
                }
            }

            var schemaStatements = module.Document.Statements.OfType<SchemaStatement>().ToArray();
            // The diagnostic points at the second header.
            if (schemaStatements.Length > 1)
            {
                diagnostics.Add(new ZendetoDiagnostic(
                    "ZENDETO_TYPE_CHECK",
                    DiagnosticSeverity.Error,
                    $"Module '{module.ModuleName}' declares multiple schema headers; declare exactly one physical schema.",
                    schemaStatements[1].Span));
            }

            var firstSchemaIndex = Array.FindIndex(module.Document.Statements.ToArray(), statement => statement is SchemaStatement);
            // The first statement that is not a schema, using or import statement counts as the
            // body start.
            var firstBodyIndex = Array.FindIndex(module.Document.Statements.ToArray(), statement => statement is not (SchemaStatement or UsingStatement or ImportStatement));
            if (firstSchemaIndex >= 0 && firstBodyIndex >= 0 && firstSchemaIndex > firstBodyIndex)
            {
                diagnostics.Add(new ZendetoDiagnostic(
                    "ZENDETO_TYPE_CHECK",
                    DiagnosticSeverity.Error,
                    $"Module '{module.ModuleName}' must declare its schema header before relation and routine statements.",
                    schemaStatements[0].Span));
            }
        }

        // Only exports with a schema have physical names. Module "a.b" exporting "c" and module
        // "a" exporting "b_c" both become "a_b_c" in the same schema, which this catches because
        // export names may still contain underscores.
        foreach (var duplicate in ProjectRelationExports(modules, exportsByModule)
                     .Where(export => !string.IsNullOrWhiteSpace(export.Table.SchemaName))
                     .GroupBy(export => $"{export.Table.SchemaName}\u001F{export.Table.Name}", StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            var exports = duplicate.ToArray();
            diagnostics.Add(new ZendetoDiagnostic(
                "ZENDETO_TYPE_CHECK",
                DiagnosticSeverity.Error,
                $"Physical relation name '{exports[0].Table.SchemaName}.{exports[0].Table.Name}' is produced by multiple module exports: {string.Join(", ", exports.Select(export => export.FullName))}.",
                exports[1].Span));
        }

        return diagnostics;
    }

    /// <summary>
    /// Each module source reference in a query must resolve to a project export by its full
    /// "module.export" name, ignoring case. A reference that resolves to a module without a schema
    /// header is also an error, since such an export has no physical schema-qualified name.
    /// </summary>
    private static IReadOnlyList<ZendetoDiagnostic> ValidateProjectModuleSources(
        IReadOnlyList<ParsedProjectModule> modules,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        var diagnostics = new List<ZendetoDiagnostic>();
        // On duplicate full names the first export wins; duplicates of physical names are reported
        // by ValidateProjectModules.
        var relationExports = ProjectRelationExports(modules, exportsByModule)
            .GroupBy(export => export.FullName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var module in modules.OrderBy(module => module.RelativeSourcePath, StringComparer.Ordinal))
        {
            foreach (var source in ModuleSources(module.Document))
            {
                if (!relationExports.TryGetValue(source.FullName, out var export))
                {
                    diagnostics.Add(new ZendetoDiagnostic(
                        "ZENDETO_CLICKHOUSE_UNKNOWN_SOURCE",
                        DiagnosticSeverity.Error,
                        $"Module source '{source.FullName}' was not found.",
                        source.Span));
                    continue;
                }

                if (string.IsNullOrWhiteSpace(export.Table.SchemaName))
                {
                    diagnostics.Add(new ZendetoDiagnostic(
                        "ZENDETO_TYPE_CHECK",
                        DiagnosticSeverity.Error,
                        $"Module source '{source.FullName}' resolves to module '{export.ModuleName}', but that module does not declare a schema header.",
                        source.Span));
                }
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Builds one catalog per module, keyed by relative path, from the base catalog plus transient
    /// relations and the callables the module imports from SQL modules. Relation maps are merged as
    /// project-wide, then local, then imported, and a later map wins on equal keys, so an imported
    /// local name hides a local export of the same name.
    /// </summary>
    private static IReadOnlyDictionary<string, ClickHouseCatalog> BuildModuleCatalogs(
        IReadOnlyList<ParsedProjectModule> modules,
        ClickHouseCatalog baseCatalog,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        var modulesByName = modules.ToDictionary(module => module.ModuleName, module => module, StringComparer.OrdinalIgnoreCase);
        var projectWideTables = BuildProjectWideTables(modules, exportsByModule);
        return modules.ToDictionary(module => module.RelativeSourcePath, module => baseCatalog.WithTransientObjects(
            MergeTables(
                projectWideTables,
                BuildLocalTables(module, exportsByModule),
                BuildImportedTables(module, modulesByName, exportsByModule)),
            BuildImportedCallables(module, modulesByName)), StringComparer.Ordinal);
    }

    /// <summary>
    /// Every export in the project appears under "module.export" and, when it has a schema, under
    /// "schema.physical". Later modules replace earlier ones on equal keys.
    /// </summary>
    private static IReadOnlyDictionary<string, ClickHouseTable> BuildProjectWideTables(
        IReadOnlyList<ParsedProjectModule> modules,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        var tables = new Dictionary<string, ClickHouseTable>(StringComparer.OrdinalIgnoreCase);
        foreach (var export in ProjectRelationExports(modules, exportsByModule))
        {
            tables[export.FullName] = export.Table;
            if (!string.IsNullOrWhiteSpace(export.Table.SchemaName))
            {
                tables[$"{export.Table.SchemaName}.{export.Table.Name}"] = export.Table;
            }
        }

        return tables;
    }

    /// <summary>
    /// The module's own exports under their bare name, "module.export" and, when a schema exists,
    /// "schema.physical"; an empty map for a module with no exports entry.
    /// </summary>
    private static IReadOnlyDictionary<string, ClickHouseTable> BuildLocalTables(
        ParsedProjectModule module,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        var local = new Dictionary<string, ClickHouseTable>(StringComparer.OrdinalIgnoreCase);
        if (!exportsByModule.TryGetValue(module.ModuleName, out var moduleExports))
        {
            return local;
        }

        foreach (var export in moduleExports)
        {
            local[export.Key] = export.Value;
            local[$"{module.ModuleName}.{export.Key}"] = export.Value;
            if (!string.IsNullOrWhiteSpace(export.Value.SchemaName))
            {
                local[$"{export.Value.SchemaName}.{export.Value.Name}"] = export.Value;
            }
        }

        return local;
    }

    /// <summary>
    /// Later maps win; all keys compare ignoring case.
    /// </summary>
    private static IReadOnlyDictionary<string, ClickHouseTable> MergeTables(params IReadOnlyDictionary<string, ClickHouseTable>[] tableMaps)
    {
        var tables = new Dictionary<string, ClickHouseTable>(StringComparer.OrdinalIgnoreCase);
        foreach (var map in tableMaps)
        {
            foreach (var pair in map)
            {
                tables[pair.Key] = pair.Value;
            }
        }

        return tables;
    }

    /// <summary>
    /// Lazily yields one record per export, following module order and each module's export order;
    /// the span points at the declaring statement where one is found.
    /// </summary>
    private static IEnumerable<ProjectRelationExport> ProjectRelationExports(
        IReadOnlyList<ParsedProjectModule> modules,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        foreach (var module in modules)
        {
            if (!exportsByModule.TryGetValue(module.ModuleName, out var moduleExports))
            {
                continue;
            }

            foreach (var export in moduleExports)
            {
                yield return new ProjectRelationExport(
                    module.ModuleName,
                    export.Key,
                    $"{module.ModuleName}.{export.Key}",
                    export.Value,
                    RelationExportSpan(module, export.Key));
            }
        }
    }

    /// <summary>
    /// Returns the first view, materialized view or table declaration whose name matches ignoring
    /// case, else the whole document span, which is what SQL modules get since they hold no
    /// statements.
    /// </summary>
    private static SourceSpan RelationExportSpan(ParsedProjectModule module, string exportName)
    {
        foreach (var statement in module.Document.Statements)
        {
            if (statement is ViewStatement view && NamesMatch(view.Name, exportName))
            {
                return view.Span;
            }
            if (statement is MaterializedViewStatement materializedView && NamesMatch(materializedView.Name, exportName))
            {
                return materializedView.Span;
            }
            if (statement is TableDeclarationStatement table && NamesMatch(table.Name, exportName))
            {
                return table.Span;
            }
        }

        return module.Document.Span;
    }

    /// <summary>
    /// Collects every module source reference reachable from the document's statements.
    /// </summary>
    private static IEnumerable<ModuleSource> ModuleSources(ZendetoDocument document)
    {
        return document.Statements.SelectMany(ModuleSources);
    }

    /// <summary>
    /// Statement kinds not listed here contribute no module sources.
    /// </summary>
    private static IEnumerable<ModuleSource> ModuleSources(ZendetoStatement statement)
    {
        return statement switch
        {
            QueryStatement query => ModuleSources(query.Query),
            ViewStatement view => ModuleSources(view.Query),
            MaterializedViewStatement materializedView => ModuleSources(materializedView.Query),
            TableFunctionDeclarationStatement tableFunction => ModuleSources(tableFunction.Body),
            ColumnRecipeDeclarationStatement recipe => ModuleSources(recipe.Query),
            ExtensionDeclarationStatement extension => extension.Methods.SelectMany(method => ModuleSources(method.Body)),
            ProcedureDeclarationStatement procedure => procedure.Body.SelectMany(ModuleSources),
            _ => Array.Empty<ModuleSource>()
        };
    }

    /// <summary>
    /// Walks procedure control flow into nested bodies; a for loop contributes both its query and
    /// its body.
    /// </summary>
    private static IEnumerable<ModuleSource> ModuleSources(ExecutableStatement statement)
    {
        return statement switch
        {
            ProcedureIfStatement ifStatement => ifStatement.ThenBody.SelectMany(ModuleSources)
                .Concat(ifStatement.ElseBody.SelectMany(ModuleSources)),
            ProcedureCaseStatement caseStatement => caseStatement.WhenClauses.SelectMany(when => when.Body.SelectMany(ModuleSources))
                .Concat(caseStatement.ElseBody.SelectMany(ModuleSources)),
            ProcedureWhileStatement whileStatement => whileStatement.Body.SelectMany(ModuleSources),
            ProcedureForStatement forStatement => ModuleSources(forStatement.Query)
                .Concat(forStatement.Body.SelectMany(ModuleSources)),
            ProcedureLoopStatement loop => loop.Body.SelectMany(ModuleSources),
            ProcedureEmbeddedQueryStatement embedded => ModuleSources(embedded.Query),
            ProcedureEmbeddedStatement embedded => ModuleSources(embedded.Statement),
            _ => Array.Empty<ModuleSource>()
        };
    }

    /// <summary>
    /// Gathers references from bindings, the main source, set operations, cross-apply subqueries
    /// and joins marked as module sources; a join gets a new ModuleSource built from its source
    /// name and span.
    /// </summary>
    private static IEnumerable<ModuleSource> ModuleSources(QueryExpression query)
    {
        var sources = query.Bindings?.SelectMany(binding => ModuleSources(binding.Query)) ?? Array.Empty<ModuleSource>();
        sources = sources.Concat(ModuleSources(query.Source));
        foreach (var operation in query.Operations)
        {
            sources = operation switch
            {
                SetOperation set => sources.Concat(ModuleSources(set.Query)),
                CrossApplySubqueryOperation subquery => sources.Concat(ModuleSources(subquery.Query)),
                JoinOperation { IsModuleSource: true } join => sources.Concat(new[] { new ModuleSource(join.SourceName, join.Span) }),
                _ => sources
            };
        }

        return sources;
    }

    /// <summary>
    /// Only module sources and subqueries nest references; plain table sources give none.
    /// </summary>
    private static IEnumerable<ModuleSource> ModuleSources(QuerySource source)
    {
        return source switch
        {
            ModuleSource moduleSource => new[] { moduleSource },
            SubquerySource subquery => ModuleSources(subquery.Query),
            _ => Array.Empty<ModuleSource>()
        };
    }

    /// <summary>
    /// Renames the module's own relation declarations, and the table named by its index
    /// declarations, to the physical "schema.physical" name. For module "sales.daily" with schema
    /// "analytics" and view "totals", the view becomes "analytics.sales_daily_totals". A module
    /// without an exports entry is returned unchanged.
    /// </summary>
    private static ZendetoDocument ApplyPhysicalRelationNames(
        ZendetoDocument document,
        string moduleName,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        if (!exportsByModule.TryGetValue(moduleName, out var moduleExports))
        {
            return document;
        }

        var statements = document.Statements.Select(statement => ApplyPhysicalRelationNames(statement, moduleExports)).ToArray();
        return document with { Statements = statements };
    }

    /// <summary>
    /// Procedure bodies are walked so renames reach embedded statements; other statements pass
    /// through unchanged.
    /// </summary>
    private static ZendetoStatement ApplyPhysicalRelationNames(
        ZendetoStatement statement,
        IReadOnlyDictionary<string, ClickHouseTable> moduleExports)
    {
        return statement switch
        {
            ViewStatement view => view with { Name = PhysicalRelationName(view.Name, moduleExports) },
            MaterializedViewStatement view => view with { Name = PhysicalRelationName(view.Name, moduleExports) },
            TableDeclarationStatement table => table with { Name = PhysicalRelationName(table.Name, moduleExports) },
            IndexDeclarationStatement index => index with { TableName = PhysicalRelationName(index.TableName, moduleExports) },
            ProcedureDeclarationStatement procedure => procedure with
            {
                Body = procedure.Body.Select(body => ApplyPhysicalRelationNames(body, moduleExports)).ToArray()
            },
            _ => statement
        };
    }

    /// <summary>
    /// Rewrites nested bodies of each control-flow form; a for loop's query is kept as is and only
    /// its body is rewritten.
    /// </summary>
    private static ExecutableStatement ApplyPhysicalRelationNames(
        ExecutableStatement statement,
        IReadOnlyDictionary<string, ClickHouseTable> moduleExports)
    {
        return statement switch
        {
            ProcedureIfStatement ifStatement => ifStatement with
            {
                ThenBody = ifStatement.ThenBody.Select(body => ApplyPhysicalRelationNames(body, moduleExports)).ToArray(),
                ElseBody = ifStatement.ElseBody.Select(@else => ApplyPhysicalRelationNames(@else, moduleExports)).ToArray()
            },
            ProcedureCaseStatement caseStatement => caseStatement with
            {
                WhenClauses = caseStatement.WhenClauses
                    .Select(when => when with { Body = when.Body.Select(body => ApplyPhysicalRelationNames(body, moduleExports)).ToArray() })
                    .ToArray(),
                ElseBody = caseStatement.ElseBody.Select(@else => ApplyPhysicalRelationNames(@else, moduleExports)).ToArray()
            },
            ProcedureWhileStatement whileStatement => whileStatement with
            {
                Body = whileStatement.Body.Select(body => ApplyPhysicalRelationNames(body, moduleExports)).ToArray()
            },
            ProcedureForStatement forStatement => forStatement with
            {
                Body = forStatement.Body.Select(body => ApplyPhysicalRelationNames(body, moduleExports)).ToArray()
            },
            ProcedureLoopStatement loop => loop with
            {
                Body = loop.Body.Select(body => ApplyPhysicalRelationNames(body, moduleExports)).ToArray()
            },
            ProcedureEmbeddedStatement embedded => embedded with
            {
                Statement = ApplyPhysicalRelationNames(embedded.Statement, moduleExports)
            },
            _ => statement
        };
    }

    /// <summary>
    /// Names not exported, or exported without a schema, stay as written; the export lookup ignores
    /// case.
    /// </summary>
    private static string PhysicalRelationName(string name, IReadOnlyDictionary<string, ClickHouseTable> moduleExports)
    {
        if (!moduleExports.TryGetValue(name, out var export) || string.IsNullOrWhiteSpace(export.SchemaName))
        {
            return name;
        }

        return $"{export.SchemaName}.{export.Name}";
    }

    /// <summary>
    /// For each module, places compile-time declarations from its imports before its own
    /// statements, keyed by relative path. Only declarations written directly in each imported
    /// module are taken, not those it imports in turn. Modules without any get their document back
    /// unchanged.
    /// </summary>
    private static IReadOnlyDictionary<string, ZendetoDocument> BuildCompileTimeImportedDocuments(IReadOnlyList<ParsedProjectModule> modules)
    {
        var modulesByName = modules.ToDictionary(module => module.ModuleName, module => module, StringComparer.OrdinalIgnoreCase);
        return modules.ToDictionary(module => module.RelativeSourcePath, module =>
        {
            var importedStatements = module.Document.Statements
                .OfType<ImportStatement>()
                .SelectMany(import => CompileTimeImportsFor(import, modulesByName))
                .ToArray();
            if (importedStatements.Length == 0)
            {
                return module.Document;
            }

            return module.Document with
            {
                Statements = importedStatements.Concat(module.Document.Statements).ToArray()
            };
        }, StringComparer.Ordinal);
    }

    /// <summary>
    /// A whole-module import brings every compile-time export under its own name; an import with
    /// bindings brings only matching exports, renamed to the local name. Unknown modules yield
    /// nothing.
    /// </summary>
    private static IEnumerable<ZendetoStatement> CompileTimeImportsFor(
        ImportStatement import,
        IReadOnlyDictionary<string, ParsedProjectModule> modulesByName)
    {
        if (!modulesByName.TryGetValue(import.ModuleName, out var imported))
        {
            yield break;
        }

        var exports = CompileTimeExports(imported.Document.Statements).ToArray();
        if (import.Bindings.Count == 0)
        {
            foreach (var export in exports)
            {
                yield return export;
            }

            yield break;
        }

        foreach (var binding in import.Bindings)
        {
            foreach (var statement in exports
                         .Select(exported => BindCompileTimeExport(exported, binding))
                         .Where(exported => exported is not null)
                         .Cast<ZendetoStatement>())
            {
                yield return statement;
            }
        }
    }

    /// <summary>
    /// Values, type aliases, column recipes and extensions are the compile-time exports; relations
    /// are shared through catalogs instead.
    /// </summary>
    private static IEnumerable<ZendetoStatement> CompileTimeExports(IEnumerable<ZendetoStatement> statements)
    {
        return statements.Where(statement =>
            statement is ValueDeclarationStatement or TypeAliasStatement or ColumnRecipeDeclarationStatement or ExtensionDeclarationStatement);
    }

    /// <summary>
    /// Matches the export name ignoring case and renames the declaration to the binding's local
    /// name; non-matching declarations give null and are dropped.
    /// </summary>
    private static ZendetoStatement? BindCompileTimeExport(ZendetoStatement statement, ImportBinding binding)
    {
        return statement switch
        {
            ValueDeclarationStatement value when NamesMatch(value.Name, binding.ExportedName) => value with { Name = binding.LocalName },
            TypeAliasStatement alias when NamesMatch(alias.Name, binding.ExportedName) => alias with { Name = binding.LocalName },
            ColumnRecipeDeclarationStatement recipe when NamesMatch(recipe.Name, binding.ExportedName) => recipe with { Name = binding.LocalName },
            ExtensionDeclarationStatement extension => BindExtensionExport(extension, binding),
            _ => null
        };
    }

    /// <summary>
    /// Keeps only the methods named by the binding, renamed to the local name; an extension with no
    /// matching method is dropped.
    /// </summary>
    private static ZendetoStatement? BindExtensionExport(ExtensionDeclarationStatement extension, ImportBinding binding)
    {
        var methods = extension.Methods
            .Where(method => NamesMatch(method.Name, binding.ExportedName))
            .Select(method => method with { Name = binding.LocalName })
            .ToArray();
        return methods.Length == 0 ? null : extension with { Methods = methods };
    }

    private static bool NamesMatch(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With a physical schema the relation gets that schema and the joined physical name; without
    /// one it keeps its bare export name and an empty schema, which later checks treat as having no
    /// physical name.
    /// </summary>
    private static ClickHouseTable ZendetoRelationTable(ParsedProjectModule module, string exportName, IReadOnlyList<ClickHouseColumn> columns)
    {
        var schema = module.Document.PhysicalSchema;
        if (!string.IsNullOrWhiteSpace(schema))
        {
            return new ClickHouseTable(schema, PhysicalObjectName(module.ModuleName, exportName), columns);
        }

        return new ClickHouseTable("", exportName, columns);
    }

    /// <summary>
    /// Joins the dotted module segments and the export name with underscores, so "sales.daily" and
    /// "totals" give "sales_daily_totals".
    /// </summary>
    private static string PhysicalObjectName(string moduleName, string exportName)
    {
        return string.Join("_", moduleName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Concat([exportName]));
    }

    /// <summary>
    /// Starts each module from its SQL exports and repeatedly re-infers Zendeto views, materialized
    /// views and tables against the exports of its imports, until a pass changes nothing or the
    /// number of passes reaches the module count, at least one. Exports are replaced in place
    /// during a pass, so a consumer listed before its provider sees the provider's new shape only
    /// on a later pass.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> InferProjectExports(IReadOnlyList<ParsedProjectModule> modules, ClickHouseCatalog baseCatalog)
    {
        var exportsByModule = modules.ToDictionary(
            module => module.ModuleName,
            module => (IReadOnlyDictionary<string, ClickHouseTable>)new Dictionary<string, ClickHouseTable>(module.SqlTableExports, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        var modulesByName = modules.ToDictionary(module => module.ModuleName, module => module, StringComparer.OrdinalIgnoreCase);
        for (var pass = 0; pass < Math.Max(1, modules.Count); pass++)
        {
            var changed = false;
            foreach (var module in modules)
            {
                var imported = BuildImportedTables(module, modulesByName, exportsByModule);
                // The catalog sees only this module's imports on top of the base catalog, so
                // column inference cannot use relations the module does not import.
                var localCatalog = baseCatalog.WithTransientTables(imported);
                var next = new Dictionary<string, ClickHouseTable>(module.SqlTableExports, StringComparer.OrdinalIgnoreCase);
                foreach (var view in module.Document.Statements.OfType<ViewStatement>())
                {
                    next[view.Name] = ZendetoRelationTable(module, view.Name, InferQueryColumns(view.Query, module.Document.UsingSchemas, localCatalog));
                }

                foreach (var materializedView in module.Document.Statements.OfType<MaterializedViewStatement>())
                {
                    next[materializedView.Name] = ZendetoRelationTable(module, materializedView.Name, InferQueryColumns(materializedView.Query, module.Document.UsingSchemas, localCatalog));
                }

                foreach (var table in module.Document.Statements.OfType<TableDeclarationStatement>())
                {
                    // Declared tables take their columns straight from the declaration rather than
                    // inferring them.
                    next[table.Name] = ZendetoRelationTable(module, table.Name, table.Columns
                        .Select(column => new ClickHouseColumn(column.Name, _target.ParseType(column.TypeName)))
                        .ToArray());
                }

                // Only a change in keys or column names and types counts as a change; see
                // SameExportShape.
                if (!SameExportShape(exportsByModule[module.ModuleName], next))
                {
                    exportsByModule[module.ModuleName] = next;
                    changed = true;
                }
            }

            if (!changed)
            {
                break;
            }
        }

        return exportsByModule;
    }

    /// <summary>
    /// Maps local names to imported relations. A whole-module import adds every export under its
    /// export name; bindings add only the named exports under their local names, and bindings
    /// naming an unknown export are skipped. Later imports replace earlier ones on equal names.
    /// </summary>
    private static IReadOnlyDictionary<string, ClickHouseTable> BuildImportedTables(
        ParsedProjectModule module,
        IReadOnlyDictionary<string, ParsedProjectModule> modulesByName,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ClickHouseTable>> exportsByModule)
    {
        var imported = new Dictionary<string, ClickHouseTable>(StringComparer.OrdinalIgnoreCase);
        foreach (var import in module.Document.Statements.OfType<ImportStatement>())
        {
            if (!modulesByName.ContainsKey(import.ModuleName) || !exportsByModule.TryGetValue(import.ModuleName, out var exports))
            {
                continue;
            }

            if (import.Bindings.Count == 0)
            {
                foreach (var export in exports)
                {
                    imported[export.Key] = export.Value;
                }

                continue;
            }

            foreach (var binding in import.Bindings)
            {
                if (exports.TryGetValue(binding.ExportedName, out var table))
                {
                    imported[binding.LocalName] = table;
                }
            }
        }

        return imported;
    }

    /// <summary>
    /// Only SQL modules export callables. A binding matches a callable by its full key or by the
    /// part after the last dot, ignoring case, and the imported signature is renamed to the local
    /// name.
    /// </summary>
    private static IReadOnlyDictionary<string, ClickHouseCallableSignature> BuildImportedCallables(
        ParsedProjectModule module,
        IReadOnlyDictionary<string, ParsedProjectModule> modulesByName)
    {
        var imported = new Dictionary<string, ClickHouseCallableSignature>(StringComparer.OrdinalIgnoreCase);
        foreach (var import in module.Document.Statements.OfType<ImportStatement>())
        {
            if (!modulesByName.TryGetValue(import.ModuleName, out var exportModule) || exportModule.SqlCallableExports.Count == 0)
            {
                continue;
            }

            if (import.Bindings.Count == 0)
            {
                foreach (var callable in exportModule.SqlCallableExports)
                {
                    imported[callable.Key] = callable.Value;
                }

                continue;
            }

            foreach (var binding in import.Bindings)
            {
                // When no callable matches, FirstOrDefault returns a default pair whose Key is
                // null, which the check below skips.
                var callable = exportModule.SqlCallableExports.FirstOrDefault(callable =>
                    string.Equals(callable.Key, binding.ExportedName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(UnqualifiedName(callable.Key), binding.ExportedName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(callable.Key))
                {
                    imported[binding.LocalName] = callable.Value with { Name = binding.LocalName };
                }
            }
        }

        return imported;
    }

    /// <summary>
    /// Infers columns only for queries reading a plain table source; anything else gives no
    /// columns. It starts from the first catalog table found for the name within the active
    /// schemas, then a select replaces the column list and an add-column appends to it, each
    /// resolving types against the current columns. Reading t(id, name) and selecting id and
    /// upper(name) as n gives id with its catalog type and n as UNKNOWN, since calls are not typed
    /// here.
    /// </summary>
    private IReadOnlyList<ClickHouseColumn> InferQueryColumns(QueryExpression query, IReadOnlyList<string> activeSchemas, ClickHouseCatalog catalog)
    {
        if (query.Source is not TableSource source)
        {
            return Array.Empty<ClickHouseColumn>();
        }

        var columns = catalog.FindTables(activeSchemas, source.Name).FirstOrDefault()?.Columns.ToList() ?? new List<ClickHouseColumn>();
        foreach (var operation in query.Operations)
        {
            switch (operation)
            {
                case SelectOperation select:
                    columns = select.Projections.Select(projection => new ClickHouseColumn(
                        projection.Alias ?? InferProjectionName(projection.Expression),
                        InferProjectionType(projection.Expression, columns))).ToList();
                    break;
                case AddColumnOperation addColumn:
                    columns.AddRange(addColumn.Projections.Select(projection => new ClickHouseColumn(
                        projection.Alias ?? InferProjectionName(projection.Expression),
                        InferProjectionType(projection.Expression, columns))));
                    break;
            }
        }

        return columns;
    }

    /// <summary>
    /// Takes the last part of identifiers and call names and looks through unary, parenthesised and
    /// JSON accessor wrappers; other expressions are named "value", so "x.y.total" gives "total"
    /// and a bare literal gives "value".
    /// </summary>
    private static string InferProjectionName(ZendetoExpression expression)
    {
        return expression switch
        {
            IdentifierExpression identifier => identifier.Name,
            QualifiedIdentifierExpression qualified => qualified.Parts.LastOrDefault() ?? "value",
            FunctionCallExpression functionCall => functionCall.Name.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "value",
            StarExpression => "value",
            MissingExpression => "value",
            CaseExpression => "value",
            RelativeJsonPathExpression => "value",
            JsonTableDescriptorExpression => "value",
            JsonAccessorExpression json => InferProjectionName(json.Receiver),
            UnaryExpression unary => InferProjectionName(unary.Operand),
            ParenthesizedExpression paren => InferProjectionName(paren.Inner),
            _ => "value"
        };
    }

    /// <summary>
    /// Identifiers take the type of a same-named current column, ignoring case and using the last
    /// part of a qualified name. Literals use the literal type, JSON accessors map to text, integer
    /// or boolean, and anything unresolved is UNKNOWN.
    /// </summary>
    private ClickHouseTypeRef InferProjectionType(ZendetoExpression expression, IReadOnlyList<ClickHouseColumn> columns)
    {
        return expression switch
        {
            IdentifierExpression identifier => columns.FirstOrDefault(column => string.Equals(column.Name, identifier.Name, StringComparison.OrdinalIgnoreCase))?.Type ?? _target.ParseType("UNKNOWN"),
            QualifiedIdentifierExpression qualified => columns.FirstOrDefault(column => string.Equals(column.Name, qualified.Parts.LastOrDefault(), StringComparison.OrdinalIgnoreCase))?.Type ?? _target.ParseType("UNKNOWN"),
            LiteralExpression literal => _target.ParseType(ClickHouseTypes.InferLiteral(literal).SourceName),
            CaseExpression caseExpression => InferCaseProjectionType(caseExpression, columns),
            RelativeJsonPathExpression => _target.ParseType("TEXT"),
            JsonAccessorExpression json when json.Accessor is "asText" or "asTextOr" => _target.ParseType("TEXT"),
            JsonAccessorExpression json when json.Accessor == "asInt" => _target.ParseType("INTEGER"),
            JsonAccessorExpression json when json.Accessor == "asBool" => _target.ParseType("BOOLEAN"),
            JsonAccessorExpression => _target.ParseType("UNKNOWN"),
            UnaryExpression unary => InferProjectionType(unary.Operand, columns),
            ParenthesizedExpression paren => InferProjectionType(paren.Inner, columns),
            _ => _target.ParseType("UNKNOWN")
        };
    }

    /// <summary>
    /// Uses the first branch type that is not Unknown, checking WHEN values in order and then ELSE;
    /// with branches of UNKNOWN, integer literal and text the result is the integer type.
    /// </summary>
    private ClickHouseTypeRef InferCaseProjectionType(CaseExpression caseExpression, IReadOnlyList<ClickHouseColumn> columns)
    {
        var candidateTypes = caseExpression.WhenClauses
            .Select(when => InferProjectionType(when.Value, columns))
            .Concat(caseExpression.ElseExpression is null
                ? Array.Empty<ClickHouseTypeRef>()
                : new[] { InferProjectionType(caseExpression.ElseExpression, columns) });
        return candidateTypes.FirstOrDefault(type => type.Family != ClickHouseTypeFamily.Unknown) ?? _target.ParseType("UNKNOWN");
    }

    /// <summary>
    /// Compares key sets and each relation's columns; schema and physical name are not compared.
    /// </summary>
    private static bool SameExportShape(IReadOnlyDictionary<string, ClickHouseTable> previous, IReadOnlyDictionary<string, ClickHouseTable> current)
    {
        if (previous.Count != current.Count)
        {
            return false;
        }

        foreach (var pair in current)
        {
            if (!previous.TryGetValue(pair.Key, out var before) ||
                !SameColumns(before.Columns, pair.Value.Columns))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Column order matters; names and type display names compare ignoring case.
    /// </summary>
    private static bool SameColumns(IReadOnlyList<ClickHouseColumn> left, IReadOnlyList<ClickHouseColumn> right)
    {
        return left.Count == right.Count && left.Zip(right).All(pair =>
            string.Equals(pair.First.Name, pair.Second.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(pair.First.Type.DisplayName, pair.Second.Type.DisplayName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reuses a module only when incremental is on, it is not forced, the module is not in the
    /// rebuild set, the cache key still matches, the output file exists and that file's hash equals
    /// the one recorded in the cache.
    /// </summary>
    private static bool TryReadCachedModule(
        CompileWorkItem item,
        ProjectCompilationCache cache,
        ClickHouseProjectCompilationOptions options,
        IReadOnlySet<string> modulesToCompile,
        out ClickHouseCompiledProjectModule? module)
    {
        module = null;
        if (!options.Incremental || options.Force)
        {
            return false;
        }

        if (modulesToCompile.Contains(item.RelativeSourcePath))
        {
            return false;
        }

        if (!cache.Entries.TryGetValue(item.RelativeSourcePath, out var entry) ||
            !string.Equals(entry.CacheKey, item.CacheKey, StringComparison.Ordinal) ||
            !File.Exists(item.OutputPath))
        {
            return false;
        }

        // Hashing the file on disk means an output edited by hand is recompiled rather than
        // reused.
        var sql = File.ReadAllText(item.OutputPath);
        if (!string.Equals(StableHash(sql), entry.OutputHash, StringComparison.Ordinal))
        {
            return false;
        }

        module = new ClickHouseCompiledProjectModule(item.SourcePath, item.OutputPath, sql);
        return true;
    }

    /// <summary>
    /// Returns the relative paths to rebuild. Every path is rebuilt when incremental is off,
    /// forced, or the compiler fingerprint differs, which includes an empty cache. Otherwise a
    /// module is rebuilt when its own input changed, or when a symbol it depends on was added,
    /// removed or changed in a changed or deleted module. Changes to compile-time expansions
    /// propagate through consumers' own expansions; runtime contract changes reach only direct
    /// consumers.
    /// </summary>
    private static HashSet<string> DetermineModulesToCompile(
        IReadOnlyList<CompileWorkItem> workItems,
        ProjectCompilationCache cache,
        ClickHouseProjectCompilationOptions options,
        string compilerFingerprint,
        ZendetoProjectDependencyAnalysis dependencyAnalysis)
    {
        var allCurrentPaths = workItems.Select(item => item.RelativeSourcePath).ToHashSet(StringComparer.Ordinal);
        if (!options.Incremental || options.Force)
        {
            return allCurrentPaths;
        }

        if (!string.Equals(cache.CompilerFingerprint, compilerFingerprint, StringComparison.Ordinal))
        {
            return allCurrentPaths;
        }

        var currentSymbolsByModule = dependencyAnalysis.Modules.ToDictionary(
            module => module.RelativeSourcePath,
            module => module.Symbols,
            StringComparer.Ordinal);
        var changedModules = new HashSet<string>(StringComparer.Ordinal);
        // A module changed when it has no entry, its source or cache key differs, or its output
        // file is gone.
        foreach (var item in workItems)
        {
            if (!cache.Entries.TryGetValue(item.RelativeSourcePath, out var entry) ||
                !string.Equals(entry.SourceHash, item.SourceHash, StringComparison.Ordinal) ||
                !string.Equals(entry.CacheKey, item.CacheKey, StringComparison.Ordinal) ||
                !File.Exists(item.OutputPath))
            {
                changedModules.Add(item.RelativeSourcePath);
            }
        }

        // Maps provider keys to the strongest kind of change seen, with compile-time expansion
        // outranking runtime contract.
        var providerChanges = new Dictionary<string, ZendetoProjectDependencyKind>(StringComparer.OrdinalIgnoreCase);
        foreach (var changedModule in changedModules)
        {
            var previousSymbols = cache.Entries.TryGetValue(changedModule, out var entry)
                ? entry.Symbols ?? new List<ZendetoProjectSymbolSummary>()
                : new List<ZendetoProjectSymbolSummary>();
            IReadOnlyList<ZendetoProjectSymbolSummary> currentSymbols = currentSymbolsByModule.TryGetValue(changedModule, out var symbols)
                ? symbols
                : Array.Empty<ZendetoProjectSymbolSummary>();
            foreach (var changed in ChangedProviderKeys(previousSymbols, currentSymbols))
            {
                AddProviderChange(providerChanges, changed.ProviderKey, changed.DependencyKind);
            }
        }

        // Every symbol of a source that no longer exists counts as changed, so its former
        // consumers get rebuilt.
        foreach (var pair in cache.Entries.Where(pair => !allCurrentPaths.Contains(pair.Key)))
        {
            foreach (var symbol in pair.Value.Symbols ?? new List<ZendetoProjectSymbolSummary>())
            {
                AddProviderChange(providerChanges, ProviderKey(symbol), DependencyKind(symbol));
            }
        }

        var impacted = new HashSet<string>(changedModules, StringComparer.Ordinal);
        // Uses both cached and current edges, so a consumer that depended on a removed or renamed
        // provider is still found; duplicate edges are collapsed by consumer, provider path,
        // provider name and kind.
        var dependentsByProvider = cache.Entries.Values
            .SelectMany(entry => entry.Dependencies ?? new List<ZendetoProjectDependencyEdge>())
            .Concat(dependencyAnalysis.Dependencies)
            .GroupBy(edge => ProviderKey(edge.ProviderRelativeSourcePath, edge.ProviderName), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .GroupBy(edge => $"{edge.ConsumerRelativeSourcePath}\u001F{edge.ProviderRelativeSourcePath}\u001F{edge.ProviderName}\u001F{edge.DependencyKind}", StringComparer.OrdinalIgnoreCase)
                    .Select(grouped => grouped.First())
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<(string ProviderKey, ZendetoProjectDependencyKind DependencyKind)>(
            providerChanges.Select(pair => (pair.Key, pair.Value)));
        while (queue.Count > 0)
        {
            var (providerKey, dependencyKind) = queue.Dequeue();
            if (!dependentsByProvider.TryGetValue(providerKey, out var edges))
            {
                continue;
            }

            foreach (var edge in edges)
            {
                // Consumers whose source was deleted are skipped.
                if (!allCurrentPaths.Contains(edge.ConsumerRelativeSourcePath))
                {
                    continue;
                }

                impacted.Add(edge.ConsumerRelativeSourcePath);
                // When a macro-like symbol changed, the consumer's own compile-time symbols count
                // as changed too and are queued. If a expands m, and c expands b's n, which uses
                // m, a change to m rebuilds b and then c.
                if (dependencyKind == ZendetoProjectDependencyKind.CompileTimeExpansion &&
                    currentSymbolsByModule.TryGetValue(edge.ConsumerRelativeSourcePath, out var consumerSymbols))
                {
                    foreach (var symbol in consumerSymbols.Where(symbol => symbol.InvalidationClass == ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion))
                    {
                        var symbolKey = ProviderKey(symbol);
                        // Queued only when the entry is new or upgraded, so each provider key is
                        // processed at most twice and the walk ends.
                        if (AddProviderChange(providerChanges, symbolKey, ZendetoProjectDependencyKind.CompileTimeExpansion))
                        {
                            queue.Enqueue((symbolKey, ZendetoProjectDependencyKind.CompileTimeExpansion));
                        }
                    }
                }
            }
        }

        return impacted;
    }

    /// <summary>
    /// Compares two symbol lists by name and kind. A removed symbol, a changed kind or invalidation
    /// class, a changed expansion hash for compile-time symbols, a changed contract hash for the
    /// rest, and an added symbol each yield that symbol's provider key. When the class changed, the
    /// stronger kind of the two is reported.
    /// </summary>
    private static IEnumerable<(string ProviderKey, ZendetoProjectDependencyKind DependencyKind)> ChangedProviderKeys(
        IReadOnlyList<ZendetoProjectSymbolSummary> previousSymbols,
        IReadOnlyList<ZendetoProjectSymbolSummary> currentSymbols)
    {
        var previousByName = previousSymbols
            .GroupBy(SymbolIdentityKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var currentByName = currentSymbols
            .GroupBy(SymbolIdentityKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var previous in previousByName.Values)
        {
            if (!currentByName.TryGetValue(SymbolIdentityKey(previous), out var current))
            {
                yield return (ProviderKey(previous), DependencyKind(previous));
                continue;
            }

            if (!string.Equals(previous.Kind, current.Kind, StringComparison.OrdinalIgnoreCase) ||
                previous.InvalidationClass != current.InvalidationClass)
            {
                yield return (ProviderKey(current), MoreInvalidatingKind(previous, current));
                continue;
            }

            if (current.InvalidationClass == ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion)
            {
                if (!string.Equals(previous.ExpansionHash, current.ExpansionHash, StringComparison.Ordinal))
                {
                    yield return (ProviderKey(current), ZendetoProjectDependencyKind.CompileTimeExpansion);
                }

                continue;
            }

            if (!string.Equals(previous.ContractHash, current.ContractHash, StringComparison.Ordinal))
            {
                yield return (ProviderKey(current), ZendetoProjectDependencyKind.RuntimeContract);
            }
        }

        foreach (var added in currentByName.Values.Where(symbol => !previousByName.ContainsKey(SymbolIdentityKey(symbol))))
        {
            yield return (ProviderKey(added), DependencyKind(added));
        }
    }

    /// <summary>
    /// The same name with a different kind counts as a different symbol, so a kind change appears
    /// through the kind check only when a symbol with that name and kind was present both times.
    /// </summary>
    private static string SymbolIdentityKey(ZendetoProjectSymbolSummary symbol)
        => $"{symbol.Name}\u001F{symbol.Kind}";

    /// <summary>
    /// Records or strengthens a provider change and returns true when the stored kind is new or was
    /// raised. A missing key is set to the given kind; an existing compile-time entry, or an
    /// incoming runtime change, leaves it as is; an existing runtime entry with an incoming
    /// compile-time change is raised.
    /// </summary>
    private static bool AddProviderChange(
        Dictionary<string, ZendetoProjectDependencyKind> changes,
        string providerKey,
        ZendetoProjectDependencyKind dependencyKind)
    {
        if (!changes.TryGetValue(providerKey, out var existing))
        {
            changes[providerKey] = dependencyKind;
            return true;
        }

        if (existing == ZendetoProjectDependencyKind.CompileTimeExpansion || dependencyKind == ZendetoProjectDependencyKind.RuntimeContract)
        {
            return false;
        }

        changes[providerKey] = ZendetoProjectDependencyKind.CompileTimeExpansion;
        return true;
    }

    private static string ProviderKey(ZendetoProjectSymbolSummary symbol)
        => ProviderKey(symbol.RelativeSourcePath, symbol.Name);

    /// <summary>
    /// The provider name is lowercased but the path is not; lookups use case-insensitive comparers
    /// in any case.
    /// </summary>
    private static string ProviderKey(string relativeSourcePath, string providerName)
        => $"{relativeSourcePath}\u001F{providerName.ToLowerInvariant()}";

    private static ZendetoProjectDependencyKind DependencyKind(ZendetoProjectSymbolSummary symbol)
        => symbol.InvalidationClass == ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion
            ? ZendetoProjectDependencyKind.CompileTimeExpansion
            : ZendetoProjectDependencyKind.RuntimeContract;

    /// <summary>
    /// Compile-time expansion wins when either side has that invalidation class.
    /// </summary>
    private static ZendetoProjectDependencyKind MoreInvalidatingKind(ZendetoProjectSymbolSummary previous, ZendetoProjectSymbolSummary current)
        => previous.InvalidationClass == ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion ||
           current.InvalidationClass == ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion
            ? ZendetoProjectDependencyKind.CompileTimeExpansion
            : ZendetoProjectDependencyKind.RuntimeContract;

    /// <summary>
    /// A missing file, an I/O failure or invalid JSON all yield an empty cache, which forces a full
    /// rebuild through the fingerprint check; other exceptions propagate.
    /// </summary>
    private static ProjectCompilationCache ReadCache(string path)
    {
        if (!File.Exists(path))
        {
            return new ProjectCompilationCache();
        }

        try
        {
            return JsonSerializer.Deserialize<ProjectCompilationCache>(File.ReadAllText(path)) ?? new ProjectCompilationCache();
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return new ProjectCompilationCache();
        }
    }

    /// <summary>
    /// Writes indented JSON with a trailing newline, creating the cache folder first.
    /// </summary>
    private static void WriteCache(string path, ProjectCompilationCache cache)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteFileAtomic(path, JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true }) + "\n");
    }

    /// <summary>
    /// Writes the full text to a uniquely named temporary file beside the target and then moves it
    /// over the target, so the target never holds partly written text.
    /// </summary>
    private static void WriteFileAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllText(tempPath, text);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so the JSON property names are these
    /// property names.
    /// </summary>
    private sealed class ProjectCompilationCache
    {
        public int Version { get; set; } = 1;
        public string CompilerFingerprint { get; set; } = "";
        public DateTimeOffset GeneratedAtUtc { get; set; }
        /// <summary>
        /// Keyed by relative source path; only modules that produced SQL appear.
        /// </summary>
        public Dictionary<string, ProjectCompilationCacheEntry> Entries { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class ProjectCompilationCacheEntry
    {
        public string ModuleName { get; set; } = "";
        public string CacheKey { get; set; } = "";
        public string SourceHash { get; set; } = "";
        /// <summary>
        /// The full output path as computed in the run that wrote the entry.
        /// </summary>
        public string OutputPath { get; set; } = "";
        public string OutputHash { get; set; } = "";
        public List<ZendetoProjectSymbolSummary> Symbols { get; set; } = new();
        public List<ZendetoProjectDependencyEdge> Dependencies { get; set; } = new();
    }

    /// <summary>
    /// Combines the assembly name and version of the ClickHouseCompiler assembly with the target's
    /// major version and the project and catalog hashes, so two target versions with the same major
    /// number share a fingerprint.
    /// </summary>
    private static string CompilerFingerprint(ClickHouseVersion version, string projectHash, string catalogHash)
    {
        return StableHash($"{typeof(ClickHouseCompiler).Assembly.GetName().Name}:{typeof(ClickHouseCompiler).Assembly.GetName().Version}:{version.Major}:{projectHash}:{catalogHash}");
    }

    /// <summary>
    /// Fields are joined with newlines before hashing; a renamed or moved source gets a new key
    /// even when its text is unchanged.
    /// </summary>
    private static string CacheKey(
        string relativeSourcePath,
        string sourceHash,
        string projectHash,
        string catalogHash,
        ClickHouseVersion version,
        string compilerFingerprint)
    {
        return StableHash($"{relativeSourcePath}\n{sourceHash}\n{projectHash}\n{catalogHash}\n{version.Major}\n{compilerFingerprint}");
    }

    /// <summary>
    /// SHA-256 over UTF-8 bytes as 64 lowercase hex characters, so the result is the same across
    /// processes and can be stored in the cache.
    /// </summary>
    internal static string StableHash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// One source file with everything the parallel compile needs, computed once before parsing.
    /// </summary>
    private sealed record CompileWorkItem(
        string SourcePath,
        string RelativeSourcePath,
        string OutputPath,
        string SourceText,
        string SourceHash,
        string CacheKey,
        CompileWorkItemKind Kind);

    private enum CompileWorkItemKind
    {
        Zendeto,
        Sql
    }

    /// <summary>
    /// For SQL modules the document is empty and the exports come from the SQL parse; for Zendeto
    /// modules the export maps start empty.
    /// </summary>
    private sealed record ParsedProjectModule(
        string RelativeSourcePath,
        string ModuleName,
        ZendetoDocument Document,
        IReadOnlyList<ZendetoDiagnostic> Diagnostics,
        IReadOnlyDictionary<string, ClickHouseTable> SqlTableExports,
        IReadOnlyDictionary<string, ClickHouseCallableSignature> SqlCallableExports);

    /// <summary>
    /// A directed import edge from the importing module to the module it imports.
    /// </summary>
    private sealed record ModuleImportEdge(
        string ConsumerModuleName,
        string ProviderModuleName,
        SourceSpan Span);

    private enum ModuleVisitState
    {
        Visiting,
        Visited
    }

    private sealed record ProjectRelationExport(
        string ModuleName,
        string ExportName,
        string FullName,
        ClickHouseTable Table,
        SourceSpan Span);

    /// <summary>
    /// FromCache marks modules whose output already matches the recorded hash, so they are not
    /// rewritten.
    /// </summary>
    private sealed record CompileWorkResult(
        ClickHouseCompiledProjectModule? Module,
        IReadOnlyList<ZendetoDiagnostic> Diagnostics,
        bool FromCache)
    {
        public static CompileWorkResult Cached(ClickHouseCompiledProjectModule module) => new(module, Array.Empty<ZendetoDiagnostic>(), true);

        /// <summary>
        /// The work item is accepted but not stored in the result.
        /// </summary>
        public static CompileWorkResult Compiled(CompileWorkItem item, ClickHouseCompiledProjectModule? module, IReadOnlyList<ZendetoDiagnostic> diagnostics)
            => new(module, diagnostics, false);
    }
}
