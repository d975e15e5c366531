/*
 * Immutable records describe a project's dependency analysis: source snapshots as input, symbol
 * summaries carrying three hashes, consumer-to-provider edges, per-module groupings and one
 * aggregate. Records compare by value, but list members compare by reference.
 */
using System.Collections.Generic;

namespace Zendeto.ClickHouseNative;

public sealed record ZendetoProjectSourceSnapshot(
    string ModuleName,
    string RelativeSourcePath,
    string SourceText);

public sealed record ZendetoProjectSymbolSummary(
    string ModuleName,
    string RelativeSourcePath,
    string Name,
    string Kind,
    ZendetoProjectSymbolInvalidationClass InvalidationClass,
    string ContractHash,
    string BodyHash,
    string ExpansionHash);

/// <summary>
/// Each edge runs from a consumer module and path to one named provider symbol in a provider module
/// and path.
/// </summary>
public sealed record ZendetoProjectDependencyEdge(
    string ConsumerModuleName,
    string ConsumerRelativeSourcePath,
    string ProviderModuleName,
    string ProviderRelativeSourcePath,
    string ProviderName,
    ZendetoProjectDependencyKind DependencyKind);

public sealed record ZendetoProjectModuleDependencyInfo(
    string ModuleName,
    string RelativeSourcePath,
    IReadOnlyList<ZendetoProjectSymbolSummary> Symbols,
    IReadOnlyList<ZendetoProjectDependencyEdge> Dependencies,
    string ImportsHash);

/// <summary>
/// The flat Symbols and Dependencies lists sit beside Modules, and nothing here checks that they
/// match the per-module lists.
/// </summary>
public sealed record ZendetoProjectDependencyAnalysis(
    IReadOnlyList<ZendetoProjectModuleDependencyInfo> Modules,
    IReadOnlyList<ZendetoProjectSymbolSummary> Symbols,
    IReadOnlyList<ZendetoProjectDependencyEdge> Dependencies);
