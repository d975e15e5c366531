/*
 * Collects the symbols a document declares (compile-time values, type aliases, extension methods,
 * column recipes, routines, tables and views) and resolves names against them and the catalog.
 * RegisterCompileTimeSymbols clears and refills every map in three passes: first declarations,
 * then routine bodies, then view columns. Routine bodies are checked inside WithRoutineScope,
 * which swaps the shared parameter scope and routine name in and restores them afterwards. Query
 * methods are expanded by substituting call arguments into method bodies, with name stacks
 * guarding against cycles. While view columns are inferred, _inferringColumnsFromRelation stops
 * ReportOnce from filling dedupe sets and stops compile-time values from being cached.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed partial class ClickHouseLowerer
{
    /// <summary>Tables and views declared by the document, under their bare and qualified names.</summary>
    private readonly Dictionary<string, ClickHouseTable> _declaredTables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the first declaration of each routine name across functions, table functions and
    /// procedures; a later declaration with the same name is not stored here and marks the name
    /// ambiguous instead.
    /// </summary>
    private readonly Dictionary<string, ZendetoStatement> _routineDeclarations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names of routines whose scope WithRoutineScope has open. A name is removed only by the call
    /// that added it, so re-entering the same routine does not clear the outer entry.
    /// </summary>
    private readonly HashSet<string> _inliningRoutines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pairs a method with the receiver type of its extension block, so expansion can choose
    /// between same-named methods by the source's columns.
    /// </summary>
    private sealed record RegisteredExtensionMethod(ExtensionMethodDeclaration Method, TableTypeExpression ReceiverType);

    /// <summary>ClickHouse clauses the mapper encodes as method calls; they are lowered, never expanded.</summary>
    private static readonly HashSet<string> ClickHouseSteps = new(StringComparer.Ordinal)
    {
        "prewhere", "sample", "arrayJoin", "leftArrayJoin", "limitBy", "settings", "format",
    };

    /// <summary>
    /// ClickHouse has no stored procedures, so procedure declarations and calls are reported once
    /// per name; scalar and table functions are supported by inlining them at their call sites.
    /// </summary>
    private void RejectUnsupportedRoutineSurfaces(ZendetoDocument document)
    {
        // The PostgreSQL target supports procedures: ValidateProcedureBody writes PL/pgSQL bodies
        // for it, so nothing is rejected.
        if (_target.PostgreSql)
        {
            return;
        }

        foreach (var statement in document.Statements)
        {
            // The key carries its kind as a prefix, so a procedure and a call with the same name
            // are each reported once. Any other statement yields an empty key and is skipped
            // below.
            var (key, name, span) = statement switch
            {
                ProcedureDeclarationStatement procedure => ("procedure:" + procedure.Name, procedure.Name, procedure.Span),
                CallStatement call => ("call:" + call.Call.Name, call.Call.Name, call.Span),
                _ => ("", "", SourceSpan.None),
            };
            // The same set holds the "recursion:" keys from ReportRecursion; the prefixes keep the
            // kinds apart.
            if (key.Length > 0 && _unsupportedRoutineSurfaceDiagnostics.Add(key))
            {
                Report(
                    ClickHouseDiagnosticCodes.UnsupportedFeature,
                    key.StartsWith("call:", StringComparison.Ordinal)
                        ? $"ClickHouse has no stored procedures, so 'call {name}' cannot be lowered."
                        : $"ClickHouse has no stored procedures, so procedure '{name}' cannot be lowered; use a function or a table function.",
                    span);
            }
        }
    }

    /// <summary>
    /// Every map is cleared first, so nothing from a previous document leaks into this one. The
    /// passes must run in this order: signatures and tables exist before any routine body is
    /// checked, and views are inferred last so that they can read both.
    /// </summary>
    private void RegisterCompileTimeSymbols(ZendetoDocument document)
    {
        _compileTimeValues.Clear();
        _compileTimeValueSql.Clear();
        _compileTimeValueTypes.Clear();
        _typeAliases.Clear();
        _extensionMethods.Clear();
        _columnRecipes.Clear();
        _localRoutines.Clear();
        _routineDeclarations.Clear();
        _ambiguousRoutineNames.Clear();
        _declaredTables.Clear();
        _outOfScopeBindingNames.Clear();
        foreach (var statement in document.Statements)
        {
            switch (statement)
            {
                // TryAdd keeps the first declaration; later ones are reported and ignored.
                case ValueDeclarationStatement value when !_compileTimeValues.TryAdd(value.Name, value.Value):
                    Report(ClickHouseDiagnosticCodes.TypeCheck, $"Value '{value.Name}' is declared more than once.", value.Span);
                    break;
                case TypeAliasStatement alias when !_typeAliases.TryAdd(alias.Name, alias.Definition):
                    Report(ClickHouseDiagnosticCodes.TypeCheck, $"Type '{alias.Name}' is declared more than once.", alias.Span);
                    break;
                // Same-named methods from different extension blocks pile up in one list; choosing
                // between them waits until a call is expanded.
                case ExtensionDeclarationStatement extension:
                    foreach (var method in extension.Methods)
                    {
                        GetOrAdd(_extensionMethods, method.Name).Add(new RegisteredExtensionMethod(method, extension.ReceiverType));
                    }
                    break;
                case ColumnRecipeDeclarationStatement recipe:
                    GetOrAdd(_columnRecipes, recipe.Name).Add(recipe);
                    break;
                // All three routine kinds share one namespace, so a function and a procedure with
                // the same name make each other ambiguous.
                case FunctionDeclarationStatement or TableFunctionDeclarationStatement or ProcedureDeclarationStatement:
                    var (name, parameters) = statement switch
                    {
                        FunctionDeclarationStatement function => (function.Name, function.Parameters),
                        TableFunctionDeclarationStatement tableFunction => (tableFunction.Name, tableFunction.Parameters),
                        _ => (((ProcedureDeclarationStatement)statement).Name, ((ProcedureDeclarationStatement)statement).Parameters),
                    };
                    // For a duplicate, _localRoutines below ends up with the last signature, but
                    // FindRoutine returns null for an ambiguous name, so that signature is never
                    // used.
                    if (!_routineDeclarations.TryAdd(name, statement))
                    {
                        _ambiguousRoutineNames.Add(name);
                    }

                    // A scalar function starts with UnknownType as its return type and has no
                    // columns. A table function gets its declared columns, an empty array when
                    // none are declared. A procedure gets neither. The second pass fills in what
                    // is still unknown.
                    _localRoutines[name] = new ClickHouseCallableSignature(
                        name,
                        parameters.Select(parameter => ResolveTypeName(parameter.TypeName)).ToArray(),
                        statement is FunctionDeclarationStatement ? UnknownType : null,
                        (statement as TableFunctionDeclarationStatement)?.ReturnColumns
                            .Select(column => new ClickHouseColumn(column.Name, ResolveTypeName(column.TypeName)))
                            .ToArray());
                    break;
                case TableDeclarationStatement table:
                    // Tables are registered in this first pass, so routine bodies checked below
                    // can read a table declared after them in the document.
                    DeclareTable(table.Name, table.Columns.Select(column => new ClickHouseColumn(column.Name, ResolveTypeName(column.TypeName))).ToArray());
                    break;
            }
        }

        // Routine bodies are checked with their parameters in scope, which also gives scalar
        // functions their return type and table functions without a declared row their columns.
        foreach (var declaration in _routineDeclarations.Values)
        {
            switch (declaration)
            {
                case FunctionDeclarationStatement function:
                    var body = WithRoutineScope(function.Name, function.Parameters, () => Scalar(function.Body, EmptyContext));
                    // A body checked earlier that calls this function saw UnknownType as its
                    // return type; from here on, callers see the body's real type.
                    _localRoutines[function.Name] = _localRoutines[function.Name] with { ReturnType = body.Type };
                    break;
                case TableFunctionDeclarationStatement tableFunction:
                    var plan = WithRoutineScope(tableFunction.Name, tableFunction.Parameters, () => PlanQuery(tableFunction.Body));
                    // Only used when the table function declares no columns; otherwise the plan's
                    // row type is checked against the declared shape.
                    var output = OutputColumns(plan.Root.RowType);
                    if (tableFunction.ReturnColumns.Count == 0)
                    {
                        _localRoutines[tableFunction.Name] = _localRoutines[tableFunction.Name] with { ReturnColumns = output };
                    }
                    else
                    {
                        // The declared columns stay the signature, and a body whose row does not
                        // match is reported at the declaration.
                        CheckShape(_localRoutines[tableFunction.Name].ReturnColumns!, plan.Root.RowType, $"table function '{tableFunction.Name}'", tableFunction.Span);
                    }
                    break;
                case ProcedureDeclarationStatement procedure:
                    ValidateProcedureBody(procedure);
                    break;
            }
        }

        // Views are declared in document order with their inferred columns, so later statements
        // (and earlier ones, for forward references) can read them; problems inside a view are
        // reported when the view itself is lowered.
        foreach (var statement in document.Statements)
        {
            // Only view and materialized view statements yield a query; every other statement gets
            // a null query and is skipped.
            var (name, query) = statement switch
            {
                ViewStatement view => (view.Name, view.Query),
                MaterializedViewStatement view => (view.Name, view.Query),
                _ => ("", null!),
            };
            if (query is not null)
            {
                // The previous flag is restored rather than cleared, so a nested inference does
                // not end an outer one early.
                var wasInferring = _inferringColumnsFromRelation;
                _inferringColumnsFromRelation = true;
                try
                {
                    // DeclareTable overwrites the entries for this name, so a view named like an
                    // earlier table or view replaces it.
                    DeclareTable(name, OutputColumns(PlanQuery(query).Root.RowType));
                }
                finally
                {
                    _inferringColumnsFromRelation = wasInferring;
                }
            }
        }
    }

    /// <summary>Dedupe sets are only filled when the diagnostic is really reported.</summary>
    private bool ReportOnce(HashSet<string> reported, string key) => !_inferringColumnsFromRelation && reported.Add(key);

    /// <summary>
    /// Routines are inlined, so one that reaches itself cannot be lowered. This is reported once
    /// per routine even from a body that is being inlined, where other diagnostics are dropped.
    /// </summary>
    private void ReportRecursion(string routine, SourceSpan span)
    {
        // Shares the dedupe set used for procedure and call rejections; the "recursion:" prefix
        // keeps these keys apart.
        if (_unsupportedRoutineSurfaceDiagnostics.Add("recursion:" + routine))
        {
            _diagnostics.AddError(ClickHouseDiagnosticCodes.TypeCheck, $"Routine '{routine}' calls itself; routines are inlined for ClickHouse, so recursion is not supported.", span);
        }
    }

    /// <summary>
    /// Replaces the parameter scope instead of merging it, so an outer routine's parameters are not
    /// visible inside. The finally block restores the routine name, parameter set and types even
    /// when the body throws.
    /// </summary>
    private T WithRoutineScope<T>(string routineName, IReadOnlyList<RoutineParameter> parameters, Func<T> body)
    {
        var (savedName, savedParameters, savedTypes) = (_currentRoutineName, _scopedParameters, _scopedParameterTypes);
        _currentRoutineName = routineName;
        // The Add result is false when this routine is already being inlined further out, and then
        // the finally block leaves its entry in place.
        var added = _inliningRoutines.Add(routineName);
        _scopedParameters = new HashSet<string>(parameters.Select(parameter => parameter.Name), StringComparer.OrdinalIgnoreCase);
        _scopedParameterTypes = parameters.ToDictionary(parameter => parameter.Name, parameter => ResolveTypeName(parameter.TypeName), StringComparer.OrdinalIgnoreCase);
        try
        {
            return body();
        }
        finally
        {
            (_currentRoutineName, _scopedParameters, _scopedParameterTypes) = (savedName, savedParameters, savedTypes);
            if (added)
            {
                _inliningRoutines.Remove(routineName);
            }
        }
    }

    /// <summary>
    /// ClickHouse rejects procedures, but their bodies are still checked so that `check` reports every
    /// unknown column: a for loop's variable is a record of its query's columns. For PostgreSQL the
    /// same walk writes the PL/pgSQL body: declarations (a for loop's record too) before BEGIN.
    /// </summary>
    private void ValidateProcedureBody(ProcedureDeclarationStatement procedure)
    {
        // Record fields are saved and restored, so for-loop variables from this procedure never
        // outlive its check.
        var savedRecords = _procedureRecordFields;
        _validatingProcedureBody = true;
        _procedureRecordFields = new Dictionary<string, IReadOnlyList<ClickHouseColumn>>(StringComparer.OrdinalIgnoreCase);
        // Collects declarations from the whole body, nested blocks included, because PL/pgSQL
        // needs them all before BEGIN.
        var declarations = new List<string>();
        try
        {
            // Starts the scope with only the procedure's parameters; variables declared in the
            // body are added to that same set as Validate reaches them.
            var variables = procedure.Parameters.ToList();
            var body = WithRoutineScope(procedure.Name, variables, () => Validate(procedure.Body));
            // Stores the declarations first and flagged DeclareBeforeBegin, then the executable
            // lines in order.
            _procedureBodies[procedure] = [.. declarations.Select(declaration => new SqlProcedureStatement(declaration, DeclareBeforeBegin: true)), .. body.Select(line => new SqlProcedureStatement(line))];
        }
        finally
        {
            _validatingProcedureBody = false;
            _procedureRecordFields = savedRecords;
        }

        // Recurses for each nested block and returns that block's lines, while every declaration
        // goes to the shared list above.
        List<string> Validate(IReadOnlyList<ExecutableStatement> statements)
        {
            var lines = new List<string>();
            foreach (var statement in statements)
            {
                switch (statement)
                {
                    case ProcedureVariableDeclarationStatement variable:
                        // The initializer is lowered before the variable joins the scope, so it
                        // cannot read the variable itself.
                        var initial = variable.InitialValue is null ? null : Scalar(variable.InitialValue, EmptyContext);
                        // The variable joins the procedure-wide scope with no block scoping, so it
                        // stays visible after the block that declares it.
                        _scopedParameters.Add(variable.Name);
                        _scopedParameterTypes[variable.Name] = ResolveTypeName(variable.TypeName);
                        // Written as the quoted name, the resolved type's SQL name, an optional
                        // ":= " plus the initializer, and a semicolon.
                        declarations.Add($"{QuoteName(variable.Name)} {ResolveTypeName(variable.TypeName).SqlName}{(initial is null ? "" : " := " + initial.Sql)};");
                        break;
                    case ProcedureAssignmentStatement assignment:
                        lines.Add($"{QuoteQualified(assignment.TargetName)} := {Scalar(assignment.Value, EmptyContext).Sql};");
                        break;
                    case ProcedureIfStatement ifStatement:
                        var condition = Scalar(ifStatement.Condition, EmptyContext).Sql;
                        var then = Block(Validate(ifStatement.ThenBody));
                        // ELSE is emitted only when the else body has statements.
                        var otherwise = ifStatement.ElseBody.Count == 0 ? "" : "\nELSE\n" + Block(Validate(ifStatement.ElseBody));
                        lines.Add($"IF {condition} THEN\n{then}{otherwise}\nEND IF;");
                        break;
                    case ProcedureWhileStatement whileStatement:
                        var loopCondition = Scalar(whileStatement.Condition, EmptyContext).Sql;
                        lines.Add($"WHILE {loopCondition} LOOP\n{Block(Validate(whileStatement.Body))}\nEND LOOP;");
                        break;
                    case ProcedureCaseStatement caseStatement:
                        // With a match expression this becomes a simple CASE; without one, each
                        // WHEN holds its own condition.
                        var match = caseStatement.MatchExpression is null ? "" : " " + Scalar(caseStatement.MatchExpression, EmptyContext).Sql;
                        var whens = caseStatement.WhenClauses.Select(when => $"\nWHEN {Scalar(when.Condition, EmptyContext).Sql} THEN\n{Block(Validate(when.Body))}").ToArray();
                        // ELSE is always emitted, and an empty else body becomes NULL through
                        // Block. PL/pgSQL raises an error when no WHEN matches a CASE that has no
                        // ELSE.
                        lines.Add($"CASE{match}{string.Concat(whens)}\nELSE\n{Block(Validate(caseStatement.ElseBody))}\nEND CASE;");
                        break;
                    case ProcedureForStatement forStatement:
                        var plan = PlanQuery(forStatement.Query);
                        // The loop variable's fields are registered before the body is validated,
                        // so field reads inside the loop resolve against the query's columns.
                        _procedureRecordFields[forStatement.VariableName] = OutputColumns(plan.Root.RowType);
                        declarations.Add($"{QuoteName(forStatement.VariableName)} record;");
                        // Only PostgreSQL renders the loop query; for other targets the body is
                        // still walked for its diagnostics, and the query text is left empty.
                        var query = _target.PostgreSql ? ClickHouseSqlRenderer.RenderSelect(Render(plan), inline: true) : "";
                        lines.Add($"FOR {QuoteName(forStatement.VariableName)} IN {query} LOOP\n{Block(Validate(forStatement.Body))}\nEND LOOP;");
                        break;
                    case ProcedureLoopStatement loop:
                        lines.Add($"LOOP\n{Block(Validate(loop.Body))}\nEND LOOP;");
                        break;
                    case ProcedureReturnStatement returnStatement:
                        // The returned value is lowered only for its diagnostics; the emitted line
                        // is always a bare RETURN.
                        if (returnStatement.Value is { } value)
                        {
                            Scalar(value, EmptyContext);
                        }

                        lines.Add("RETURN;");
                        break;
                    case ProcedureEmbeddedQueryStatement embedded when _target.PostgreSql:
                        // A query whose rows are not kept runs as PERFORM in PL/pgSQL.
                        var sql = _target.RenderStatement!(LowerQueryStatement(embedded.Query));
                        // A rendered "SELECT 1 FROM t" becomes "PERFORM 1 FROM t;". SQL that does
                        // not start with "SELECT " is kept as it is, with a semicolon added.
                        lines.Add((sql.StartsWith("SELECT ", StringComparison.Ordinal) ? "PERFORM " + sql["SELECT ".Length..] : sql) + ";");
                        break;
                    case ProcedureEmbeddedQueryStatement embedded:
                        // For other targets the embedded query is only planned, so its errors are
                        // reported; no line is emitted.
                        PlanQuery(embedded.Query);
                        break;
                    case RoutineCall call:
                        // Each argument is lowered in an empty context, so it can use procedure
                        // variables and parameters but no row columns.
                        var arguments = call.Arguments.Select(argument => Scalar(argument, EmptyContext).Sql).ToArray();
                        lines.Add($"CALL {RoutineSqlName(call.Name)}({string.Join(", ", arguments)});");
                        break;
                }
            }

            return lines;
        }

        // Indents every line by four spaces, including lines inside a multi-line statement, so
        // nested blocks indent further at each level. An empty block becomes NULL, so no branch is
        // ever left without a statement.
        static string Block(List<string> lines) => lines.Count == 0 ? "    NULL;" : string.Join("\n", lines.Select(line => "    " + line.Replace("\n", "\n    ")));
    }

    private void DeclareTable(string name, IReadOnlyList<ClickHouseColumn> columns)
    {
        // With default schema "sales", "orders" becomes "sales.orders": schema "sales", name
        // "orders". A name like "a.b.c" splits at its last dot into schema "a.b" and name "c". A
        // name with no dot and no default schema gets schema "".
        var qualified = QualifyTable(name);
        var dot = qualified.LastIndexOf('.');
        var table = new ClickHouseTable(dot < 0 ? "" : qualified[..dot], dot < 0 ? qualified : qualified[(dot + 1)..], columns);
        // The entries under the given and qualified names are overwritten, so the latest
        // declaration wins.
        _declaredTables[name] = table;
        _declaredTables[qualified] = table;
        // The bare table name is added only when its schema is on the search path, and TryAdd
        // leaves any existing bare entry alone.
        if (SearchSchemas().Contains(table.SchemaName, StringComparer.OrdinalIgnoreCase))
        {
            _declaredTables.TryAdd(table.Name, table);
        }
    }

    /// <summary>
    /// Creates and stores an empty list the first time a key is seen, so callers can always append.
    /// </summary>
    private static List<TValue> GetOrAdd<TValue>(Dictionary<string, List<TValue>> map, string key)
    {
        if (!map.TryGetValue(key, out var list))
        {
            map[key] = list = [];
        }

        return list;
    }

    /// <summary>A bare name goes into the document's schema header, when there is one.</summary>
    private string QualifyTable(string name) =>
        name.Contains('.') || string.IsNullOrWhiteSpace(_defaultSchema) ? name : _defaultSchema + "." + name;

    /// <summary>
    /// Views are qualified with exactly the same rule as tables.
    /// </summary>
    private string QualifyDeclaredView(string name) => QualifyTable(name);

    /// <summary>
    /// A query's with-bindings are visible only inside it; later statements that name one get a
    /// message saying so instead of a bare unknown-source error.
    /// </summary>
    private void RememberOutOfScopeBindings(QueryExpression query)
    {
        // A query with no bindings adds nothing.
        foreach (var binding in query.Bindings ?? [])
        {
            _outOfScopeBindingNames.Add(binding.Name);
        }
    }

    /// <summary>
    /// Lists the using schemas in their order, then the default schema, with case-insensitive
    /// duplicates removed so that no schema is searched twice.
    /// </summary>
    private IReadOnlyList<string> SearchSchemas() =>
        _activeSchemas.Concat(string.IsNullOrWhiteSpace(_defaultSchema) ? [] : [_defaultSchema!]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Declared tables and views come first, then the catalog; a bare name found in more than one
    /// `using` schema is ambiguous and reported once.
    /// </summary>
    private ClickHouseTable? FindTable(string name, SourceSpan span)
    {
        // A declared table or view wins without a check, even when the catalog has a table with
        // the same name.
        if (_declaredTables.TryGetValue(name, out var declared))
        {
            return declared;
        }

        // With several matches, the first one is still returned so lowering can go on after the
        // ambiguity is reported.
        var tables = _catalog.FindTables(SearchSchemas(), name).ToArray();
        // The dedupe key is the name alone, so only the first ambiguous reference is reported;
        // during view inference nothing is recorded, so the real lowering reports it.
        if (tables.Length > 1 && ReportOnce(_ambiguousTableNames, name))
        {
            Report(
                ClickHouseDiagnosticCodes.TypeCheck,
                $"Source '{name}' is ambiguous: it exists in {string.Join(", ", tables.Select(table => table.SchemaName))}. Qualify it with its schema.",
                span);
        }

        return tables.FirstOrDefault();
    }

    private ClickHouseCallableSignature? FindRoutine(string name, SourceSpan span)
    {
        // An ambiguous name resolves to nothing. The key adds the call's offset, so each call site
        // is reported once, even when it is lowered more than once.
        if (_ambiguousRoutineNames.Contains(name))
        {
            if (ReportOnce(_ambiguousRoutineDiagnosticKeys, name + "@" + span.Start.Offset))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Routine '{name}' is declared more than once, so this call is ambiguous.", span);
            }

            return null;
        }

        // Tried in order: an exact local name; a qualified name whose short form would qualify
        // back to it under the default schema (with default "sales", "sales.total" finds local
        // "total"); the catalog by exact name; and, for bare names only, each search schema and
        // then the catalog's default schema, local before catalog, taking the first hit.
        return _localRoutines.GetValueOrDefault(name)
            ?? (NameEquals(QualifyTable(ShortName(name)), name) ? _localRoutines.GetValueOrDefault(ShortName(name)) : null)
            ?? _catalog.FindCallable(name)
            ?? (name.Contains('.') ? null : SearchSchemas().Concat(_catalog.DefaultSchema is { } schema ? [schema] : [])
                .Select(schemaName => _localRoutines.GetValueOrDefault(schemaName + "." + name) ?? _catalog.FindCallable(schemaName + "." + name))
                .FirstOrDefault(signature => signature is not null));
    }

    /// <summary>Named types are looked up as type aliases, then as tables and views.</summary>
    private IReadOnlyList<ClickHouseColumn> ResolveTableType(TableTypeExpression type, HashSet<string>? resolving = null)
    {
        switch (type)
        {
            case InlineTableTypeExpression inline:
                return inline.Columns.Select(column => new ClickHouseColumn(column.Name, ResolveTypeName(column.TypeName))).ToArray();
            // A named type with an empty name resolves to no columns and no diagnostic.
            case NamedTableTypeExpression { Name.Length: 0 }:
                return [];
            case NamedTableTypeExpression named when _typeAliases.TryGetValue(named.Name, out var definition):
                // The resolving set tracks the alias chain currently being expanded, so an alias
                // that reaches itself through others is caught.
                resolving ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!resolving.Add(named.Name))
                {
                    Report(ClickHouseDiagnosticCodes.TypeCheck, $"Type '{named.Name}' is defined in terms of itself.", named.Span);
                    return [];
                }

                var columns = ResolveTableType(definition, resolving);
                // The name leaves the set after expansion, so an alias used twice side by side, as
                // in A ++ A, is not mistaken for a cycle.
                resolving.Remove(named.Name);
                return columns;
            case NamedTableTypeExpression named:
                // FindTable may itself report that the name is ambiguous across schemas.
                if (FindTable(named.Name, named.Span) is { } table)
                {
                    return table.Columns;
                }

                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Unknown type '{named.Name}': it is neither a type alias nor a table.", named.Span);
                return [];
            case CompositeTableTypeExpression composite:
                // Both sides share the resolving set, so a cycle through either operand is caught.
                var left = ResolveTableType(composite.Left, resolving);
                var right = ResolveTableType(composite.Right, resolving);
                bool InRight(ClickHouseColumn column) => right.Any(other => NameEquals(other.Name, column.Name));
                switch (composite.Operator)
                {
                    case "--":
                        // "--" keeps the left columns whose names are not on the right, in left
                        // order and with left types.
                        return left.Where(column => !InRight(column)).ToArray();
                    case "&&":
                        // "&&" keeps the left columns whose names are also on the right, with
                        // their left types.
                        return left.Where(InRight).ToArray();
                }

                // Any other operator is treated as a union. With left (id Int32, name String) and
                // right (id Int64, age UInt8), id is reported and the result is id Int32, name,
                // age.
                foreach (var column in right)
                {
                    if (left.FirstOrDefault(other => NameEquals(other.Name, column.Name)) is { } clash && clash.Type.SqlName != column.Type.SqlName)
                    {
                        Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{column.Name}' has type {clash.Type.DisplayName} on one side of '++' and {column.Type.DisplayName} on the other.", composite.Span);
                    }
                }

                // Left columns come first; right columns are appended only when their names are
                // new, so on a clash the left type is the one kept.
                return left.Concat(right.Where(column => !left.Any(other => NameEquals(other.Name, column.Name)))).ToArray();
            default:
                return [];
        }
    }

    /// <summary>
    /// Expands user extension methods and column recipes into the operations of their bodies, with
    /// the method's parameters replaced by the call's arguments; ClickHouse steps are left alone.
    /// </summary>
    private QueryExpression ExpandCompileTimeOperations(QueryExpression query)
    {
        // A table function body planned on its own (the debug plan) reads its parameters as
        // ClickHouse query parameters, {name:Type}.
        if (_currentRoutineName is null
            && _routineDeclarations.Values.OfType<TableFunctionDeclarationStatement>().FirstOrDefault(function => ReferenceEquals(function.Body, query)) is { } declared)
        {
            // This happens only outside any routine scope and when this exact query object is a
            // table function's body. A parameter named limit whose type resolves to UInt32 becomes
            // the raw text {limit:UInt32}.
            query = Substitute(query, declared.Parameters.ToDictionary(
                parameter => parameter.Name,
                parameter => (ZendetoExpression)new RawExpression($"{{{parameter.Name}:{ResolveTypeName(parameter.TypeName).SqlName}}}", parameter.Span),
                StringComparer.OrdinalIgnoreCase));
        }

        // A query with no user method calls comes back untouched, so the plain case allocates
        // nothing.
        if (!query.Operations.Any(operation => operation is ExtensionMethodOperation extension && !ClickHouseSteps.Contains(extension.Name)))
        {
            return query;
        }

        // Columns are looked up without diagnostics, and a name that is a CTE yields none, so a
        // CTE is never matched to a table of the same name.
        var sourceColumns = query.Source is TableSource source ? FindTableQuietly(source.Name)?.Columns : null;
        var operations = new List<QueryOperation>();
        foreach (var operation in query.Operations)
        {
            if (operation is not ExtensionMethodOperation call || ClickHouseSteps.Contains(call.Name))
            {
                operations.Add(operation);
                continue;
            }

            var methods = _extensionMethods.GetValueOrDefault(call.Name) ?? [];
            // With receivers (id) and (id, price) and a source that has only id, only the first
            // method fits. When none fits, every candidate is kept so the ambiguity is reported.
            if (methods.Count > 1 && sourceColumns is not null)
            {
                // Several extensions define the method: keep those whose receiver columns the
                // source has.
                var fitting = methods.Where(method => ResolveTableType(method.ReceiverType)
                    .All(column => sourceColumns.Any(other => NameEquals(other.Name, column.Name)))).ToList();
                methods = fitting.Count > 0 ? fitting : methods;
            }

            var recipes = _columnRecipes.GetValueOrDefault(call.Name) ?? [];
            // An ambiguous call is reported and dropped from the query.
            if (methods.Count + recipes.Count > 1)
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Method '{call.Name}' is ambiguous: {methods.Count + recipes.Count} extensions or column recipes define it.", call.Span);
                continue;
            }

            if (methods.Count == 1)
            {
                var method = methods[0].Method;
                // The stack holds names across nested expansion, so a method that reaches itself
                // through other methods is caught too.
                if (!_extensionMethodStack.Add(method.Name))
                {
                    Report(ClickHouseDiagnosticCodes.TypeCheck, $"Extension method '{method.Name}' calls itself.", call.Span);
                    continue;
                }

                try
                {
                    // An arity mismatch drops the call; the continue still passes through the
                    // finally block, which clears the stack entry.
                    if (method.Parameters.Count != call.Arguments.Count)
                    {
                        Report(ClickHouseDiagnosticCodes.RoutineArgumentType, $"Extension method '{method.Name}' takes {method.Parameters.Count} argument(s), not {call.Arguments.Count}.", call.Span);
                        continue;
                    }

                    var arguments = new Dictionary<string, ZendetoExpression>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < call.Arguments.Count; index++)
                    {
                        // Each argument is lowered in an empty context with an open row and
                        // checked against its parameter's resolved type; the unlowered expression
                        // is what gets substituted.
                        CheckArgument(Scalar(call.Arguments[index], EmptyContext with { Row = new([], IsOpen: true) }), ResolveTypeName(method.Parameters[index].TypeName), $"extension method '{method.Name}'", index, call.Arguments[index].Span);
                        arguments[method.Parameters[index].Name] = call.Arguments[index];
                    }

                    // Arguments are substituted into the body's operations before expanding them
                    // again, since a body may call other methods. Only the body's operations are
                    // spliced in; its source is ignored.
                    var body = ExpandCompileTimeOperations(method.Body with { Operations = method.Body.Operations.Select(op => Substitute(op, arguments)).ToArray() });
                    operations.AddRange(body.Operations);
                }
                finally
                {
                    _extensionMethodStack.Remove(method.Name);
                }
            }
            else if (recipes.Count == 1)
            {
                var recipe = recipes[0];
                if (!_columnRecipeStack.Add(recipe.Name))
                {
                    Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column recipe '{recipe.Name}' uses itself.", call.Span);
                    continue;
                }

                try
                {
                    // A recipe takes no arguments: its operations are expanded and spliced in as
                    // written, and any arguments on the call are not used.
                    operations.AddRange(ExpandCompileTimeOperations(recipe.Query).Operations);
                }
                finally
                {
                    _columnRecipeStack.Remove(recipe.Name);
                }
            }
            else
            {
                // An unknown method is reported and dropped, and expansion goes on with the
                // remaining operations.
                Report(ClickHouseDiagnosticCodes.UnknownRoutine, $"Unknown query method '.{call.Name}': no extension method or column recipe has that name.", call.Span);
            }
        }

        return query with { Operations = operations };
    }

    /// <summary>
    /// Unlike FindTable, this reports nothing and returns null for a CTE name; on catalog ambiguity
    /// it takes the first match.
    /// </summary>
    private ClickHouseTable? FindTableQuietly(string name) =>
        _cteColumns.ContainsKey(name) ? null : _declaredTables.GetValueOrDefault(name) ?? _catalog.FindTables(SearchSchemas(), name).FirstOrDefault();

    /// <summary>
    /// Compile-time values are lowered once, lazily, in an empty scope; a value that reaches itself
    /// is reported once and lowers to NULL.
    /// </summary>
    private ClickHouseRelScalar? CompileTimeValue(string name, ZendetoExpression reference)
    {
        // Null means the name is not a declared value.
        if (!_compileTimeValues.TryGetValue(name, out var value))
        {
            return null;
        }

        // A cached value reuses its SQL and type but gets the new reference as its node.
        if (_compileTimeValueSql.TryGetValue(name, out var cached))
        {
            return new ClickHouseRelScalar(reference, _compileTimeValueTypes[name], cached);
        }

        // The stack holds every value currently being lowered; finding the name already there
        // means a cycle, and the message lists the chain.
        if (!_compileTimeValueStack.Add(name))
        {
            if (ReportOnce(_compileTimeCycleDiagnostics, name))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Value '{name}' depends on itself through {string.Join(" -> ", _compileTimeValueStack.Append(name))}.", reference.Span);
            }

            return new ClickHouseRelScalar(reference, UnknownType, "NULL");
        }

        try
        {
            var scalar = Scalar(value, EmptyContext);
            // A binary value is wrapped in parentheses, so a value of 1 + 2 used in x * value
            // renders as x * (1 + 2).
            var sql = value is BinaryExpression ? "(" + scalar.Sql + ")" : scalar.Sql;
            // While views are only being inferred their diagnostics are dropped, so the value is
            // not cached then: its first real use reports its problems.
            if (!_inferringColumnsFromRelation)
            {
                _compileTimeValueSql[name] = sql;
                _compileTimeValueTypes[name] = scalar.Type;
            }

            return new ClickHouseRelScalar(reference, scalar.Type, sql);
        }
        finally
        {
            _compileTimeValueStack.Remove(name);
        }
    }

    /// <summary>
    /// Rewrites every expression the operation holds and recurses into nested queries; operation
    /// kinds not listed come back unchanged.
    /// </summary>
    private QueryOperation Substitute(QueryOperation operation, IReadOnlyDictionary<string, ZendetoExpression> map)
    {
        ZendetoExpression S(ZendetoExpression expression) => Substitute(expression, map);
        Projection P(Projection projection) => projection with { Expression = S(projection.Expression) };
        return operation switch
        {
            WhereOperation where => where with { Predicate = S(where.Predicate) },
            SelectOperation select => select with { Projections = select.Projections.Select(P).ToArray() },
            AddColumnOperation add => add with { Projections = add.Projections.Select(P).ToArray() },
            GroupOperation group => group with { By = group.By.Select(S).ToArray(), Aggregates = group.Aggregates.Select(P).ToArray(), Having = group.Having is null ? null : S(group.Having) },
            TypedGroupOperation group => group with { Aggregates = group.Aggregates.Select(P).ToArray(), Having = group.Having is null ? null : S(group.Having) },
            OrderByOperation order => order with { Orderings = order.Orderings.Select(ordering => ordering with { Expression = S(ordering.Expression) }).ToArray() },
            LimitOperation limit => limit with { Count = S(limit.Count) },
            OffsetOperation offset => offset with { Count = S(offset.Count) },
            QualifyOperation qualify => qualify with { Predicate = S(qualify.Predicate) },
            DistinctOnOperation distinctOn => distinctOn with { Expressions = distinctOn.Expressions.Select(S).ToArray() },
            JoinOperation join => join with { On = S(join.On), Query = join.Query is null ? null : Substitute(join.Query, map) },
            SetOperation set => set with { Query = Substitute(set.Query, map) },
            CrossApplySubqueryOperation apply => apply with { Query = Substitute(apply.Query, map) },
            ExtensionMethodOperation extension => extension with { Arguments = extension.Arguments.Select(S).ToArray() },
            UpdateOperation update => update with { Assignments = update.Assignments.Select(assignment => assignment with { Value = S(assignment.Value) }).ToArray(), Predicate = update.Predicate is null ? null : S(update.Predicate) },
            ReturningOperation returning => returning with { Projections = returning.Projections.Select(P).ToArray() },
            _ => operation,
        };
    }

    /// <summary>
    /// Covers the source, the operations and the with-bindings; a plain table source has nothing to
    /// rewrite.
    /// </summary>
    private QueryExpression Substitute(QueryExpression query, IReadOnlyDictionary<string, ZendetoExpression> map) => query with
    {
        Source = query.Source switch
        {
            SubquerySource subquery => subquery with { Query = Substitute(subquery.Query, map) },
            TableFunctionSource function => function with { Arguments = function.Arguments.Select(argument => Substitute(argument, map)).ToArray() },
            _ => query.Source,
        },
        Operations = query.Operations.Select(operation => Substitute(operation, map)).ToArray(),
        Bindings = query.Bindings?.Select(binding => binding with { Query = Substitute(binding.Query, map) }).ToArray(),
    };

    /// <summary>Replaces bare identifiers that name a parameter by the argument expression.</summary>
    private static ZendetoExpression Substitute(ZendetoExpression expression, IReadOnlyDictionary<string, ZendetoExpression> map)
    {
        // The inserted argument is not searched again, so an argument that names a parameter is
        // never replaced a second time.
        ZendetoExpression S(ZendetoExpression inner) => Substitute(inner, map);
        // An argument that is compound is wrapped in parentheses: with p bound to a + b, p * 2
        // becomes (a + b) * 2. Expression kinds not listed are returned as they are.
        return expression switch
        {
            IdentifierExpression identifier when map.TryGetValue(identifier.Name, out var argument) =>
                argument is IdentifierExpression or LiteralExpression or ParenthesizedExpression or FunctionCallExpression ? argument : new ParenthesizedExpression(argument, argument.Span),
            BinaryExpression binary => binary with { Left = S(binary.Left), Right = S(binary.Right) },
            UnaryExpression unary => unary with { Operand = S(unary.Operand) },
            ParenthesizedExpression parenthesized => parenthesized with { Inner = S(parenthesized.Inner) },
            FunctionCallExpression call => call with { Arguments = call.Arguments.Select(S).ToArray() },
            FilteredAggregateExpression filtered => filtered with { Aggregate = S(filtered.Aggregate), Filter = S(filtered.Filter) },
            CaseExpression caseExpression => caseExpression with
            {
                WhenClauses = caseExpression.WhenClauses.Select(when => when with { Condition = S(when.Condition), Value = S(when.Value) }).ToArray(),
                ElseExpression = caseExpression.ElseExpression is null ? null : S(caseExpression.ElseExpression),
            },
            JsonAccessorExpression json => json with { Receiver = S(json.Receiver), Fallback = json.Fallback is null ? null : S(json.Fallback) },
            WindowExpression window => window with
            {
                Function = window.Function with { Arguments = window.Function.Arguments.Select(S).ToArray() },
                PartitionBy = window.PartitionBy.Select(S).ToArray(),
                OrderBy = window.OrderBy.Select(ordering => ordering with { Expression = S(ordering.Expression) }).ToArray(),
            },
            _ => expression,
        };
    }
}
