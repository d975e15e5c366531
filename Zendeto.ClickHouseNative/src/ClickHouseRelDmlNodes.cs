/*
 * Defines the relational plan nodes for INSERT, UPDATE, DELETE and MERGE commands against one
 * ClickHouse table, all sharing one abstract base. Each concrete node's constructor passes its
 * typed operation to the base, which stores it again as the general QueryOperation, so a consumer
 * can read either form. The base starts every node with no predicates, no assignments and a
 * supported version, and later steps fill these in through init setters or with expressions. Each
 * node offers an eight-part Deconstruct that matches its constructor's parameter order.
 */
using System;
using System.Collections.Generic;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// The Id, Span, RowType and ScopeId properties come from ClickHouseRelNode. This record adds the
/// command's input plan, target table and the row type of the rows it reads.
/// </summary>
internal abstract record class ClickHouseRelDmlCommandNode : ClickHouseRelNode
{
    protected ClickHouseRelDmlCommandNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        ClickHouseRelNode Input,
        QueryOperation Operation,
        ClickHouseTable TargetTable,
        ClickHouseRelRowType SourceRowType)
        : base(Id, Span, RowType, ScopeId)
    {
        this.Input = Input;
        this.Operation = Operation;
        this.TargetTable = TargetTable;
        this.SourceRowType = SourceRowType;
        // Empty arrays instead of null let consumers enumerate Predicates and Assignments without
        // null checks, even for a command that has none.
        Predicates = Array.Empty<ClickHouseRelScalar>();
        Assignments = Array.Empty<ClickHouseRelAssignment>();
        // A new node counts as version-supported until a later step sets this to false with an
        // init or with expression.
        IsVersionSupported = true;
    }
    public ClickHouseRelNode Input { get; init; }
    public QueryOperation Operation { get; init; }
    public ClickHouseTable TargetTable { get; init; }
    public ClickHouseRelRowType SourceRowType { get; init; }
    public IReadOnlyList<ClickHouseRelScalar> Predicates { get; init; }
    public IReadOnlyList<ClickHouseRelAssignment> Assignments { get; init; }
    /// <summary>
    /// Both stay at their defaults unless set through an initializer: ReturningShape gets the
    /// default value of its type, and RequiredClickHouseMajor is null, meaning no major-version
    /// requirement is recorded.
    /// </summary>
    public ClickHouseRelDmlReturningShape ReturningShape { get; init; }
    public int? RequiredClickHouseMajor { get; init; }
    public bool IsVersionSupported { get; init; }

    /// <summary>
    /// Lists the base members in constructor order. Predicates, Assignments, ReturningShape,
    /// RequiredClickHouseMajor and IsVersionSupported are left out, so deconstructing a node loses
    /// those values.
    /// </summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out ClickHouseRelNode Input,
        out QueryOperation Operation,
        out ClickHouseTable TargetTable,
        out ClickHouseRelRowType SourceRowType)
    {
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Input = this.Input;
        Operation = this.Operation;
        TargetTable = this.TargetTable;
        SourceRowType = this.SourceRowType;
    }
}

/// <summary>
/// INSERT node. It keeps its InsertOperation typed, so callers need no cast from the base
/// Operation.
/// </summary>
internal sealed record class ClickHouseRelInsertNode : ClickHouseRelDmlCommandNode
{
    public ClickHouseRelInsertNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        ClickHouseRelNode Input,
        InsertOperation Insert,
        ClickHouseTable TargetTable,
        ClickHouseRelRowType SourceRowType)
        : base(Id, Span, RowType, ScopeId, Input, Insert, TargetTable, SourceRowType) => this.Insert = Insert;
    public InsertOperation Insert { get; init; }

    /// <summary>
    /// Has the same arity as the base Deconstruct but yields InsertOperation in the sixth slot
    /// instead of QueryOperation.
    /// </summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out ClickHouseRelNode Input,
        out InsertOperation Insert,
        out ClickHouseTable TargetTable,
        out ClickHouseRelRowType SourceRowType)
    {
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Input = this.Input;
        Insert = this.Insert;
        TargetTable = this.TargetTable;
        SourceRowType = this.SourceRowType;
    }
}

/// <summary>
/// UPDATE node. Update and the base Operation are both set from one constructor argument.
/// </summary>
internal sealed record class ClickHouseRelUpdateNode : ClickHouseRelDmlCommandNode
{
    public ClickHouseRelUpdateNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        ClickHouseRelNode Input,
        UpdateOperation Update,
        ClickHouseTable TargetTable,
        ClickHouseRelRowType SourceRowType)
        : base(Id, Span, RowType, ScopeId, Input, Update, TargetTable, SourceRowType) => this.Update = Update;
    public UpdateOperation Update { get; init; }

    /// <summary>
    /// Yields the typed UpdateOperation in the sixth slot, in the same order as the constructor.
    /// </summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out ClickHouseRelNode Input,
        out UpdateOperation Update,
        out ClickHouseTable TargetTable,
        out ClickHouseRelRowType SourceRowType)
    {
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Input = this.Input;
        Update = this.Update;
        TargetTable = this.TargetTable;
        SourceRowType = this.SourceRowType;
    }
}

/// <summary>
/// DELETE node. Delete and the base Operation are both set from one constructor argument.
/// </summary>
internal sealed record class ClickHouseRelDeleteNode : ClickHouseRelDmlCommandNode
{
    public ClickHouseRelDeleteNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        ClickHouseRelNode Input,
        DeleteOperation Delete,
        ClickHouseTable TargetTable,
        ClickHouseRelRowType SourceRowType)
        : base(Id, Span, RowType, ScopeId, Input, Delete, TargetTable, SourceRowType) => this.Delete = Delete;
    public DeleteOperation Delete { get; init; }

    /// <summary>
    /// Yields the typed DeleteOperation in the sixth slot, in the same order as the constructor.
    /// </summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out ClickHouseRelNode Input,
        out DeleteOperation Delete,
        out ClickHouseTable TargetTable,
        out ClickHouseRelRowType SourceRowType)
    {
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Input = this.Input;
        Delete = this.Delete;
        TargetTable = this.TargetTable;
        SourceRowType = this.SourceRowType;
    }
}

/// <summary>
/// MERGE node. It carries a MergeIntoOperation, which is also stored as the base Operation.
/// </summary>
internal sealed record class ClickHouseRelMergeNode : ClickHouseRelDmlCommandNode
{
    public ClickHouseRelMergeNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        ClickHouseRelNode Input,
        MergeIntoOperation Merge,
        ClickHouseTable TargetTable,
        ClickHouseRelRowType SourceRowType)
        : base(Id, Span, RowType, ScopeId, Input, Merge, TargetTable, SourceRowType) => this.Merge = Merge;
    public MergeIntoOperation Merge { get; init; }

    /// <summary>
    /// Yields the typed MergeIntoOperation in the sixth slot, in the same order as the constructor.
    /// </summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out ClickHouseRelNode Input,
        out MergeIntoOperation Merge,
        out ClickHouseTable TargetTable,
        out ClickHouseRelRowType SourceRowType)
    {
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Input = this.Input;
        Merge = this.Merge;
        TargetTable = this.TargetTable;
        SourceRowType = this.SourceRowType;
    }
}
