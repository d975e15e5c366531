using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Full native relational scan node for a resolved ClickHouse catalog table, ZendeTo
/// CTE reference, or native query source. This preserves the resolved source, table,
/// alias, schema, and CTE metadata needed by downstream native binding.
/// </summary>
internal sealed record ClickHouseRelTableScanNode : ClickHouseRelNode
{
    /// <summary>
    /// Parameter order sets the positional shape of this node, and Deconstruct must list the same
    /// members in the same order so positional patterns bind correctly.
    /// </summary>
    public ClickHouseRelTableScanNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        TableSource Source,
        ClickHouseTable Table,
        string SchemaName,
        string RelationName,
        string? Alias,
        bool IsCte)
        : base(Id, Span, RowType, ScopeId)
    {
        // Values are stored as given, with no null or consistency checks. A `with` expression
        // copies the node without running this constructor, so a check added here would not cover
        // such copies.
        this.Source = Source;
        this.Table = Table;
        this.SchemaName = SchemaName;
        this.RelationName = RelationName;
        this.Alias = Alias;
        this.IsCte = IsCte;
    }

    /// <summary>Gets the original resolved ZendeTo table source.</summary>
    public TableSource Source { get; init; }

    /// <summary>Gets the native ClickHouse table metadata.</summary>
    public ClickHouseTable Table { get; init; }

    /// <summary>Gets the source schema.</summary>
    public string SchemaName { get; init; }

    /// <summary>Gets the source table or CTE name.</summary>
    public string RelationName { get; init; }

    /// <summary>Gets the optional relation alias.</summary>
    public string? Alias { get; init; }

    /// <summary>Gets a value indicating whether this scan references a CTE.</summary>
    public bool IsCte { get; init; }

    /// <summary>Deconstructs the node into its components.</summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out TableSource Source,
        out ClickHouseTable Table,
        out string SchemaName,
        out string RelationName,
        out string? Alias,
        out bool IsCte)
    {
        // Base members come first, then this type's members in constructor order. SchemaName,
        // RelationName and Alias are all strings, so swapping any two here or in a caller's
        // pattern still compiles but binds the wrong value.
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Source = this.Source;
        Table = this.Table;
        SchemaName = this.SchemaName;
        RelationName = this.RelationName;
        Alias = this.Alias;
        IsCte = this.IsCte;
    }
}

/// <summary>
/// Full native relational scan for a resolved ZendeTo table-valued function.
/// </summary>
internal sealed record ClickHouseRelTableFunctionScanNode : ClickHouseRelNode
{
    /// <summary>
    /// Follows the same rules as the table scan: Deconstruct mirrors this parameter order, and
    /// `with` copies skip this constructor.
    /// </summary>
    public ClickHouseRelTableFunctionScanNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        TableFunctionSource Source,
        string Name,
        IReadOnlyList<ClickHouseRelScalar> Arguments,
        ClickHouseCallableSignature Signature,
        string? Alias,
        IReadOnlyList<ClickHouseColumn> OutputColumns)
        : base(Id, Span, RowType, ScopeId)
    {
        this.Source = Source;
        this.Name = Name;
        // The list is kept as passed in. Record equality compares it with the list's own Equals,
        // so two nodes holding equal but separate lists compare unequal unless the list type
        // compares by content.
        this.Arguments = Arguments;
        this.Signature = Signature;
        this.Alias = Alias;
        // OutputColumns is stored independently of RowType, and nothing here checks that the two
        // describe the same columns.
        this.OutputColumns = OutputColumns;
    }

    /// <summary>Gets the original resolved table-valued function AST.</summary>
    public TableFunctionSource Source { get; init; }

    /// <summary>Gets the table-valued function name.</summary>
    public string Name { get; init; }

    /// <summary>Gets the native multi-value arguments.</summary>
    public IReadOnlyList<ClickHouseRelScalar> Arguments { get; init; }

    /// <summary>Gets the resolved callable signature.</summary>
    public ClickHouseCallableSignature Signature { get; init; }

    /// <summary>Gets the optional output alias.</summary>
    public string? Alias { get; init; }

    /// <summary>Gets the function-produced output columns.</summary>
    public IReadOnlyList<ClickHouseColumn> OutputColumns { get; init; }

    /// <summary>Deconstructs the node into its components.</summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out TableFunctionSource Source,
        out string Name,
        out IReadOnlyList<ClickHouseRelScalar> Arguments,
        out ClickHouseCallableSignature Signature,
        out string? Alias,
        out IReadOnlyList<ClickHouseColumn> OutputColumns)
    {
        // Name and Alias are both strings, so their positions must stay in step with the
        // constructor or patterns silently swap them.
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Source = this.Source;
        Name = this.Name;
        Arguments = this.Arguments;
        Signature = this.Signature;
        Alias = this.Alias;
        OutputColumns = this.OutputColumns;
    }
}

/// <summary>
/// Full native relational node for a derived query source.
/// </summary>
internal sealed record ClickHouseRelSubqueryNode : ClickHouseRelNode
{
    /// <summary>
    /// Node equality includes InnerPlan and OutputColumns, each compared through its own Equals.
    /// </summary>
    public ClickHouseRelSubqueryNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        SubquerySource Source,
        ClickHouseRelationPlan InnerPlan,
        string? Alias,
        IReadOnlyList<ClickHouseColumn> OutputColumns)
        : base(Id, Span, RowType, ScopeId)
    {
        this.Source = Source;
        // The inner plan is held by reference, so a `with` copy of this node shares the same plan
        // instance.
        this.InnerPlan = InnerPlan;
        this.Alias = Alias;
        this.OutputColumns = OutputColumns;
    }

    /// <summary>Gets the original subquery source.</summary>
    public SubquerySource Source { get; init; }

    /// <summary>Gets the compiled inner relation plan.</summary>
    public ClickHouseRelationPlan InnerPlan { get; init; }

    /// <summary>Gets the output alias.</summary>
    public string? Alias { get; init; }

    /// <summary>Gets the exposed output columns.</summary>
    public IReadOnlyList<ClickHouseColumn> OutputColumns { get; init; }

    /// <summary>Deconstructs the node into its components.</summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out SubquerySource Source,
        out ClickHouseRelationPlan InnerPlan,
        out string? Alias,
        out IReadOnlyList<ClickHouseColumn> OutputColumns)
    {
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Source = this.Source;
        InnerPlan = this.InnerPlan;
        Alias = this.Alias;
        OutputColumns = this.OutputColumns;
    }
}

/// <summary>
/// Full native relational node for ROWS FROM WITH ORDINALITY.
/// </summary>
internal sealed record ClickHouseRelRowsFromWithOrdinalityNode : ClickHouseRelNode
{
    /// <summary>
    /// Deconstruct mirrors this parameter order, and `with` copies skip this constructor.
    /// </summary>
    public ClickHouseRelRowsFromWithOrdinalityNode(
        ClickHouseRelId Id,
        SourceSpan Span,
        ClickHouseRelRowType RowType,
        ClickHouseRelScopeId ScopeId,
        RowsFromWithOrdinalitySource Source,
        ClickHouseRelScalar FunctionCall,
        string? Alias,
        IReadOnlyList<ClickHouseColumn> OutputColumns)
        : base(Id, Span, RowType, ScopeId)
    {
        this.Source = Source;
        this.FunctionCall = FunctionCall;
        this.Alias = Alias;
        this.OutputColumns = OutputColumns;
    }

    /// <summary>Gets the original ROWS FROM WITH ORDINALITY source.</summary>
    public RowsFromWithOrdinalitySource Source { get; init; }

    /// <summary>Gets the native ROWS FROM function-call scalar.</summary>
    public ClickHouseRelScalar FunctionCall { get; init; }

    /// <summary>Gets the output alias.</summary>
    public string? Alias { get; init; }

    /// <summary>Gets the exposed output columns.</summary>
    public IReadOnlyList<ClickHouseColumn> OutputColumns { get; init; }

    /// <summary>Deconstructs the node into its components.</summary>
    public void Deconstruct(
        out ClickHouseRelId Id,
        out SourceSpan Span,
        out ClickHouseRelRowType RowType,
        out ClickHouseRelScopeId ScopeId,
        out RowsFromWithOrdinalitySource Source,
        out ClickHouseRelScalar FunctionCall,
        out string? Alias,
        out IReadOnlyList<ClickHouseColumn> OutputColumns)
    {
        // Base members come first, then Source, FunctionCall, Alias and OutputColumns, matching
        // the constructor.
        Id = this.Id;
        Span = this.Span;
        RowType = this.RowType;
        ScopeId = this.ScopeId;
        Source = this.Source;
        FunctionCall = this.FunctionCall;
        Alias = this.Alias;
        OutputColumns = this.OutputColumns;
    }
}
