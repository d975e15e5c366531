using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal readonly record struct ClickHouseRelId(int Value);

internal readonly record struct ClickHouseRelScopeId(int Value);

/// <summary>
/// One column of a row type. Qualifier is the relation alias the column is reachable through
/// (null once a projection has named it); Sql, when set, replaces a reference to the column (for
/// columns that exist only as an expression, such as a JSON table column over an ARRAY JOIN).
/// </summary>
internal sealed record ClickHouseRelColumn(
    int Id,
    string Name,
    ClickHouseTypeRef Type,
    ClickHouseRelNullability Nullability,
    string? Qualifier = null,
    string? Sql = null);

/// <summary>
/// IsOpen marks a row whose columns are not known (an unknown source or a table function without
/// a signature): any column name resolves, with an unknown type.
/// </summary>
internal sealed record ClickHouseRelRowType(IReadOnlyList<ClickHouseRelColumn> Columns, bool IsOpen = false);

/// <summary>A checked scalar expression with its type and its ClickHouse SQL text.</summary>
internal sealed record ClickHouseRelScalar(ZendetoExpression Syntax, ClickHouseTypeRef Type, string Sql);

internal sealed record ClickHouseRelOrdering(ClickHouseRelScalar Expression, bool Descending);

internal sealed record ClickHouseRelBinding(string Name, IReadOnlyList<ClickHouseColumn> OutputColumns, ClickHouseRelationPlan Plan);

/// <summary>Filters lists every where, prewhere, having and qualify predicate of the query.</summary>
internal sealed record ClickHouseRelationPlan(
    ClickHouseRelNode Root,
    IReadOnlyList<ClickHouseRelBinding> Bindings,
    IReadOnlyList<ClickHouseRelScalar> Filters);
