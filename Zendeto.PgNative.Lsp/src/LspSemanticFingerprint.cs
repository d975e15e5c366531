/*
 * Turns a parsed document into one text string by walking its statements, queries, sources,
 * operations and expressions and writing each node in a short tagged form. Create writes one line
 * per statement. Statement picks a form by node type and hands nested parts to Query, TableType,
 * Expression, Column and Parameter. Query, Source, Operation, Executable and Statement call each
 * other for subqueries, set operations and procedure bodies. The class holds no state. A node type
 * with no case of its own is written as its runtime type name, so none of its contents show.
 */
using System;
using System.Linq;
using Zendeto.Native.Core;

internal static class LspSemanticFingerprint
{
    /// <summary>
    /// Each statement becomes one line and the lines are joined with "\n", so the order of
    /// statements is part of the result. A document with no statements gives an empty string.
    /// </summary>
    public static string Create(ZendetoDocument document)
    {
        return string.Join(
            "\n",
            document.Statements.Select(Statement));
    }

    /// <summary>
    /// Cases are tested from top to bottom and the first type match wins. If one statement type
    /// derived from another listed above it, the earlier case would be used for it.
    /// </summary>
    private static string Statement(ZendetoStatement statement)
    {
        // Doubled braces in the interpolated strings write literal braces. For example, an import
        // of module m with bindings a to b and c to d gives "import m {a->b,c->d}". A table with
        // no WithoutOverlaps ends in "overlaps:" with nothing after it. For an index, a null
        // Method or Predicate leaves the text after "using" or "where" empty, and Unique is
        // written as True or False.
        return statement switch
        {
            SchemaStatement value => "schema " + value.SchemaName,
            UsingStatement value => "using " + value.SchemaName,
            ImportStatement value => $"import {value.ModuleName} {{{string.Join(",", value.Bindings.Select(binding => binding.ExportedName + "->" + binding.LocalName))}}}",
            QueryStatement value => "query " + Query(value.Query),
            ValueDeclarationStatement value => "val " + value.Name + "=" + Expression(value.Value),
            TypeAliasStatement value => "type " + value.Name + "=" + TableType(value.Definition),
            ExtensionDeclarationStatement value => $"extension {TableType(value.ReceiverType)} {{{string.Join(";", value.Methods.Select(method => $"method {method.Name}({string.Join(",", method.Parameters.Select(Parameter))})={Query(method.Body)}"))}}}",
            ColumnRecipeDeclarationStatement value => $"column recipe {value.Name} for {TableType(value.ReceiverType)}={Query(value.Query)}",
            ViewStatement value => "view " + value.Name + "=" + Query(value.Query),
            MaterializedViewStatement value => "materialized view " + value.Name + "=" + Query(value.Query),
            RefreshMaterializedViewStatement value => "refresh materialized view " + value.Name,
            DropMaterializedViewStatement value => "drop materialized view " + value.Name,
            TableDeclarationStatement value => $"table {value.Name}[{string.Join(",", value.Columns.Select(Column))}] overlaps:{(value.WithoutOverlaps is null ? "" : value.WithoutOverlaps.KeyColumn + "/" + value.WithoutOverlaps.PeriodColumn)}",
            IndexDeclarationStatement value => $"index {value.Name} on {value.TableName} using {value.Method ?? ""} ({string.Join(",", value.Expressions.Select(Expression))}) where {MaybeExpression(value.Predicate)} unique:{value.Unique}",
            FunctionDeclarationStatement value => $"function {value.Name}({string.Join(",", value.Parameters.Select(Parameter))})={Expression(value.Body)}",
            TableFunctionDeclarationStatement value => $"table function {value.Name}({string.Join(",", value.Parameters.Select(Parameter))}) returns [{string.Join(",", value.ReturnColumns.Select(Column))}]={Query(value.Body)}",
            ProcedureDeclarationStatement value => $"procedure {value.Name}({string.Join(",", value.Parameters.Select(Parameter))}) {{{string.Join(";", value.Body.Select(Executable))}}}",
            CallStatement value => "call " + Executable(value.Call),
            UnsupportedNativeRoutineWrapperStatement value => "unsupported native " + value.Kind,
            RawSqlStatement value => "raw " + value.Sql,
            _ => statement.GetType().Name,
        };
    }

    /// <summary>
    /// A null Bindings is replaced by an empty array, so null and empty bindings both give
    /// "with[]". Operations has no such null check. For example, a query over table t with one
    /// where step gives "with[] source:table:t ops[where(...)]". Each binding's query is written by
    /// a recursive call, so nested with-clauses are nested in the text.
    /// </summary>
    private static string Query(QueryExpression query)
    {
        return $"with[{string.Join(";", query.Bindings?.Select(binding => binding.Name + "=" + Query(binding.Query)) ?? Array.Empty<string>())}] source:{Source(query.Source)} ops[{string.Join(";", query.Operations.Select(Operation))}]";
    }

    /// <summary>
    /// Table type expressions are written by TableTypeExpressionRenderer rather than formatted
    /// here.
    /// </summary>
    private static string TableType(TableTypeExpression expression)
    {
        return TableTypeExpressionRenderer.Render(expression);
    }

    /// <summary>
    /// A subquery source includes its full query text and its alias. A rows-from source writes only
    /// its function call expression.
    /// </summary>
    private static string Source(QuerySource source)
    {
        return source switch
        {
            TableSource value => "table:" + value.Name,
            ModuleSource value => "module:" + value.FullName,
            TableFunctionSource value => $"tableFunction:{value.Name}({string.Join(",", value.Arguments.Select(Expression))})",
            SubquerySource value => "subquery:" + Query(value.Query) + " as " + value.Alias,
            JsonTableSource value => $"jsonTable({Expression(value.Json)},{Expression(value.Path)},{value.ColumnName}:{value.ColumnType},{Expression(value.ColumnPath)})",
            RowsFromWithOrdinalitySource value => "rowsFrom(" + Expression(value.FunctionCall) + ")",
            _ => source.GetType().Name,
        };
    }

    /// <summary>
    /// CrossApplyOperation and CrossApplyRowsFromOperation produce the same text form, so only the
    /// rendered source and alias tell them apart. SetOperation starts with the operator, and
    /// JoinOperation puts the join kind before "Join". Ordering entries write the Descending flag
    /// as True or False. Insert and delete write only their target name.
    /// </summary>
    private static string Operation(QueryOperation operation)
    {
        return operation switch
        {
            WhereOperation value => "where(" + Expression(value.Predicate) + ")",
            SelectOperation value => "select(" + string.Join(",", value.Projections.Select(Projection)) + ")",
            TypedSelectOperation value => "select[" + TableType(value.TypeExpression) + "]",
            AddColumnOperation value => "addColumn(" + string.Join(",", value.Projections.Select(Projection)) + ")",
            TypedAddColumnOperation value => "addColumn[" + TableType(value.TypeExpression) + "]",
            RemoveColumnOperation value => "removeColumn(" + string.Join(",", value.ColumnNames) + ")",
            TypedRemoveColumnOperation value => "removeColumn[" + TableType(value.TypeExpression) + "]",
            DistinctOperation => "distinct",
            DistinctOnOperation value => "distinctOn(" + string.Join(",", value.Expressions.Select(Expression)) + ")",
            RowShapeOperation value => "rowShape(" + string.Join(",", value.Columns.Select(column => column.Name + ":" + column.TypeName)) + ")",
            OrderByOperation value => "orderBy(" + string.Join(",", value.Orderings.Select(ordering => $"{Expression(ordering.Expression)}:{ordering.Descending}")) + ")",
            LimitOperation value => "limit(" + Expression(value.Count) + ")",
            OffsetOperation value => "offset(" + Expression(value.Count) + ")",
            QualifyOperation value => "qualify(" + Expression(value.Predicate) + ")",
            AliasOperation value => "as(" + value.Alias + ")",
            CrossApplyOperation value => $"crossApply({Source(value.Source)} as {value.Alias})",
            CrossApplyRowsFromOperation value => $"crossApply({Source(value.Source)} as {value.Alias})",
            CrossApplySubqueryOperation value => $"crossApply({Query(value.Query)} as {value.Alias})",
            SetOperation value => value.Operator + "(" + Query(value.Query) + ")",
            JoinOperation value => $"{value.Kind}Join({value.SourceName} on {Expression(value.On)})",
            GroupOperation value => $"group(by:{string.Join(",", value.By.Select(Expression))};agg:{string.Join(",", value.Aggregates.Select(Projection))};having:{MaybeExpression(value.Having)})",
            TypedGroupOperation value => $"group(by[{TableType(value.TypeExpression)}];agg:{string.Join(",", value.Aggregates.Select(Projection))};having:{MaybeExpression(value.Having)})",
            InsertOperation value => "insert(" + value.TargetName + ")",
            UpdateOperation value => $"update({value.TargetName};where:{MaybeExpression(value.Predicate)};{string.Join(",", value.Assignments.Select(Assignment))})",
            DeleteOperation value => "delete(" + value.TargetName + ")",
            ReturningOperation value => "returning(" + string.Join(",", value.Projections.Select(Projection)) + ")",
            ReturningWithOperation value => $"returningWith({value.OldAlias},{value.NewAlias},{string.Join(",", value.Projections.Select(Projection))})",
            MergeIntoOperation value => $"mergeInto({value.TargetName};on:{Expression(value.On)};matched:{string.Join(",", value.MatchedAssignments.Select(Assignment))};insert:{string.Join(",", value.InsertColumns)})",
            ExtensionMethodOperation value => $"extensionCall({value.Name}({string.Join(",", value.Arguments.Select(Expression))}))",
            _ => operation.GetType().Name,
        };
    }

    /// <summary>
    /// Written as the expression, an arrow, then the alias. A projection with no alias therefore
    /// ends in "-&gt;".
    /// </summary>
    private static string Projection(Projection projection)
    {
        return Expression(projection.Expression) + "->" + projection.Alias;
    }

    /// <summary>
    /// The value is written first and the target column after the arrow, in the same order as
    /// Projection.
    /// </summary>
    private static string Assignment(Assignment assignment)
    {
        return Expression(assignment.Value) + "->" + assignment.TargetName;
    }

    /// <summary>
    /// An embedded statement calls Statement again, so a procedure body can hold any statement form
    /// and nests that text inside "embedded(...)".
    /// </summary>
    private static string Executable(ExecutableStatement statement)
    {
        return statement switch
        {
            RoutineCall value => value.Name + "(" + string.Join(",", value.Arguments.Select(Expression)) + ")",
            ProcedureEmbeddedQueryStatement value => "embeddedQuery(" + Query(value.Query) + ")",
            ProcedureEmbeddedStatement value => "embedded(" + Statement(value.Statement) + ")",
            _ => statement.GetType().Name,
        };
    }

    /// <summary>
    /// Each expression kind gets its own prefix, and child expressions are written recursively. For
    /// example, a binary + of identifier a and a literal gives "bin(id:a + lit:" then the literal's
    /// kind and text, then ")". ParenthesizedExpression keeps its "paren(...)" wrapper, so extra
    /// parentheses change the result. A case expression adds ";else:" only when ElseExpression is
    /// set. A JSON accessor adds its fallback after a comma only when the fallback is set.
    /// </summary>
    private static string Expression(ZendetoExpression expression)
    {
        return expression switch
        {
            IdentifierExpression value => "id:" + value.Name,
            QualifiedIdentifierExpression value => "qid:" + string.Join(".", value.Parts),
            LiteralExpression value => $"lit:{value.Kind}:{value.Text}",
            BinaryExpression value => $"bin({Expression(value.Left)} {value.Operator} {Expression(value.Right)})",
            CaseExpression value => "case(" + string.Join(",", value.WhenClauses.Select(@when => Expression(@when.Condition) + "->" + Expression(@when.Value))) + (value.ElseExpression is null ? "" : ";else:" + Expression(value.ElseExpression)) + ")",
            UnaryExpression value => "unary(" + value.Operator + Expression(value.Operand) + ")",
            ParenthesizedExpression value => "paren(" + Expression(value.Inner) + ")",
            FunctionCallExpression value => $"call:{value.Name}({string.Join(",", value.Arguments.Select(Expression))})",
            StarExpression => "star:*",
            MissingExpression => "missing",
            RelativeJsonPathExpression value => "jsonPath:" + value.Path,
            JsonTableDescriptorExpression value => "jsonDescriptor(" + string.Join(",", value.Columns.Select(column => $"{column.Name}:{column.Path}:{column.ColumnType}")) + ")",
            JsonAccessorExpression value => $"jsonAccessor:{value.Accessor}({Expression(value.Receiver)}{(value.Fallback is null ? "" : "," + Expression(value.Fallback))})",
            WindowExpression value => $"window:{Expression(value.Function)} over(partition:{string.Join(",", value.PartitionBy.Select(Expression))};order:{string.Join(",", value.OrderBy.Select(ordering => $"{Expression(ordering.Expression)}:{ordering.Descending}"))})",
            RawExpression value => "raw:" + value.Text,
            _ => expression.GetType().Name,
        };
    }

    /// <summary>
    /// A null expression becomes an empty string instead of a nested token, so an optional
    /// predicate or having clause leaves an empty slot after its label.
    /// </summary>
    private static string MaybeExpression(ZendetoExpression? expression)
    {
        return expression is null ? "" : Expression(expression);
    }

    /// <summary>
    /// Only the column's name and type name are written, as "name:type". No other column details
    /// are included.
    /// </summary>
    private static string Column(ColumnDeclaration column)
    {
        return column.Name + ":" + column.TypeName;
    }

    /// <summary>
    /// Parameters are written as "name:type" in the same way as columns, and each caller joins them
    /// with commas.
    /// </summary>
    private static string Parameter(RoutineParameter parameter)
    {
        return parameter.Name + ":" + parameter.TypeName;
    }
}
