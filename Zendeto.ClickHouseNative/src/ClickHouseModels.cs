/*
 * Immutable records carry a ClickHouse project's settings into compilation, the options that tune
 * it, and its result: one entry per compiled module with its source path, output path and SQL,
 * plus diagnostics.
 */
using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// DbUrl, Username and Password default to null, so callers may omit them.
/// </summary>
public sealed record ClickHouseProjectSettings(
    string RootPath,
    string ProjectJson,
    ClickHouseVersion Version,
    string InputRoot,
    string OutputRoot,
    string? CatalogPath,
    string? CatalogJson,
    string? DbUrl = null,
    string? Username = null,
    string? Password = null);

public sealed record ClickHouseCompiledProjectModule(
    string SourcePath,
    string OutputPath,
    string Sql);

public sealed record ClickHouseProjectCompilationResult(
    IReadOnlyList<ClickHouseCompiledProjectModule> Modules,
    IReadOnlyList<ZendetoDiagnostic> Diagnostics,
    string OutputRoot);

/// <summary>
/// Every option has a default, so an empty constructor call leaves parallelism null, disables
/// incremental, force and stale deletion, and emits outputs.
/// </summary>
public sealed record ClickHouseProjectCompilationOptions(
    int? MaxDegreeOfParallelism = null,
    bool Incremental = false,
    bool Force = false,
    string? CachePath = null,
    bool DeleteStaleOutputs = false,
    bool EmitOutputs = true);
