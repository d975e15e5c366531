/*
 * Immutable relational plan nodes: a literal row set, plus two wrappers that take an Input node
 * and add an alias or predicates, all passing Id, Span, RowType and ScopeId to ClickHouseRelNode.
 */
using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Record equality compares Rows by list reference, not element by element.
/// </summary>
internal sealed record ClickHouseRelValuesNode(
	ClickHouseRelId Id,
	SourceSpan Span,
	ClickHouseRelRowType RowType,
	ClickHouseRelScopeId ScopeId,
	QuerySource Source,
	IReadOnlyList<ClickHouseRelValueRow> Rows,
	string Alias) : ClickHouseRelNode(Id, Span, RowType, ScopeId);

internal sealed record ClickHouseRelAliasNode(
	ClickHouseRelId Id,
	SourceSpan Span,
	ClickHouseRelRowType RowType,
	ClickHouseRelScopeId ScopeId,
	ClickHouseRelNode Input,
	string Alias) : ClickHouseRelNode(Id, Span, RowType, ScopeId);

/// <summary>
/// Predicates also compare by reference, so two nodes holding separate but equal lists are unequal.
/// </summary>
internal sealed record ClickHouseRelFilterNode(
	ClickHouseRelId Id,
	SourceSpan Span,
	ClickHouseRelRowType RowType,
	ClickHouseRelScopeId ScopeId,
	ClickHouseRelNode Input,
	IReadOnlyList<ClickHouseRelScalar> Predicates) : ClickHouseRelNode(Id, Span, RowType, ScopeId);
