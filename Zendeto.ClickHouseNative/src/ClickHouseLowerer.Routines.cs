using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed partial class ClickHouseLowerer
{
    /// <summary>PL/pgSQL bodies written while procedures are checked, for PostgreSQL's CREATE PROCEDURE.</summary>
    private readonly Dictionary<ProcedureDeclarationStatement, IReadOnlyList<SqlProcedureStatement>> _procedureBodies = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// ClickHouse inlines routines, so they emit nothing. PostgreSQL creates them: a function as a SQL
    /// function that reads its parameters by position, a table function RETURNS TABLE, a procedure in
    /// PL/pgSQL; a call becomes CALL.
    /// </summary>
    private IReadOnlyList<SqlStatement> LowerRoutine(ZendetoStatement statement)
    {
        if (!_target.PostgreSql)
        {
            return [];
        }

        if (statement is CallStatement call)
        {
            var arguments = call.Call.Arguments.Select(argument => Scalar(argument, EmptyContext)).ToArray();
            var signature = FindRoutine(call.Call.Name, call.Span);
            // As with functions, an unknown bare name is left to the server; a qualified one is reported.
            if (signature is null && call.Call.Name.Contains('.'))
            {
                Report(ClickHouseDiagnosticCodes.UnknownRoutine, $"Unknown procedure '{call.Call.Name}'.", call.Span);
            }
            else if (signature is not null && (signature.ReturnType is not null || signature.ReturnColumns is not null))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"'{call.Call.Name}' is a function, not a procedure, so it cannot be called with call.", call.Span);
            }
            else if (signature is not null)
            {
                CheckArguments(signature, arguments, call.Call.Name, call.Span);
            }

            return [new SqlCallStatement(RoutineSqlName(call.Call.Name), arguments.Select(argument => argument.Sql).ToArray())];
        }

        if (statement is FunctionDeclarationStatement declared && _localRoutines.GetValueOrDefault(declared.Name)?.ReturnType is { Family: ClickHouseTypeFamily.Unknown })
        {
            Report(ClickHouseDiagnosticCodes.TypeCheck, $"PostgreSQL needs the return type of function '{declared.Name}', but the type of its body is not known.", declared.Span);
        }

        // The bodies were checked when they were registered, so lowering them again reports nothing.
        var wasInferring = _inferringColumnsFromRelation;
        _inferringColumnsFromRelation = true;
        try
        {
            switch (statement)
            {
                case FunctionDeclarationStatement function:
                    var body = WithRoutineScope(function.Name, function.Parameters, () => Positional(function.Parameters, () => Scalar(function.Body, EmptyContext)));
                    return [new SqlCreateFunctionStatement(RoutineSqlName(function.Name), Parameters(function.Parameters), Unwrap(body.Type).SqlName, "SELECT " + body.Sql, false)];
                case TableFunctionDeclarationStatement tableFunction:
                    var select = WithRoutineScope(tableFunction.Name, tableFunction.Parameters, () => Positional(tableFunction.Parameters, () => LowerSelect(tableFunction.Body)));
                    var columns = _localRoutines.GetValueOrDefault(tableFunction.Name)?.ReturnColumns ?? [];
                    return [new SqlCreateFunctionStatement(
                        RoutineSqlName(tableFunction.Name),
                        Parameters(tableFunction.Parameters),
                        string.Join(", ", columns.Select(column => QuoteName(column.Name) + " " + Unwrap(column.Type).SqlName)),
                        ClickHouseSqlRenderer.RenderSelect(select, inline: false),
                        true)];
                case ProcedureDeclarationStatement procedure:
                    return [new SqlCreateProcedureStatement(RoutineSqlName(procedure.Name), Parameters(procedure.Parameters), _procedureBodies.GetValueOrDefault(procedure) ?? [])];
                default:
                    return [];
            }
        }
        finally
        {
            _inferringColumnsFromRelation = wasInferring;
        }
    }

    /// <summary>A SQL function's parameters are read as $1, $2, …, which no column name can hide.</summary>
    private T Positional<T>(IReadOnlyList<RoutineParameter> parameters, Func<T> body)
    {
        var saved = _scopedParameterSql;
        _scopedParameterSql = parameters.Select((parameter, index) => (parameter.Name, Sql: "$" + (index + 1)))
            .ToDictionary(pair => pair.Name, pair => pair.Sql, StringComparer.OrdinalIgnoreCase);
        try
        {
            return body();
        }
        finally
        {
            _scopedParameterSql = saved;
        }
    }

    private IReadOnlyList<SqlRoutineParameter> Parameters(IReadOnlyList<RoutineParameter> parameters) =>
        parameters.Select(parameter => new SqlRoutineParameter(QuoteName(parameter.Name), ResolveTypeName(parameter.TypeName).SqlName)).ToArray();

    /// <summary>A routine the document declares goes into its schema header, like its tables.</summary>
    private string RoutineSqlName(string name) => QuoteQualified(_routineDeclarations.ContainsKey(name) ? QualifyTable(name) : name);
}
