/*
 * Turns expression trees into SQL text paired with an inferred type, for ClickHouse or PostgreSQL
 * depending on the target, and reports name and type errors as it goes. Scalar picks a branch for
 * each expression kind. Identifiers resolve through FindColumn over a chain of QueryContext
 * levels, then through scoped routine parameters, then through compile-time values. A call is
 * handled in one of three ways: it passes through as a built-in typed by BuiltinType, it is
 * checked against a catalog signature, or, for a local function on ClickHouse, its body is lowered
 * inline with the parameters standing for the argument SQL. Shared fields such as
 * _scopedParameterSql, _inferringColumnsFromRelation and _inliningRoutines are saved and restored
 * in finally blocks, so nested lowering cannot leak its state.
 */
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

internal sealed partial class ClickHouseLowerer
{
    /// <summary>
    /// Each of these properties parses its type name through the target on every access; no parsed
    /// value is stored.
    /// </summary>
    private ClickHouseTypeRef UnknownType => _target.ParseType("UNKNOWN");
    private ClickHouseTypeRef BoolType => _target.ParseType("Bool");
    private ClickHouseTypeRef StringType => _target.ParseType("String");
    private ClickHouseTypeRef Float64Type => _target.ParseType("Float64");
    private ClickHouseTypeRef Int64Type => _target.ParseType("Int64");
    private ClickHouseTypeRef UInt64Type => _target.ParseType("UInt64");
    /// <summary>
    /// Has no node and an empty row. A routine body lowered against it sees no columns, so its
    /// names resolve through scoped parameters or compile-time values.
    /// </summary>
    private static readonly QueryContext EmptyContext = new(null, new ClickHouseRelRowType([]));

    /// <summary>SQL standing for each scoped parameter while a routine body is inlined.</summary>
    private IReadOnlyDictionary<string, string>? _scopedParameterSql;
    /// <summary>Counts references resolved through an outer context, to tell correlated subqueries.</summary>
    private int _outerReferences;

    /// <summary>
    /// Columns a scalar can name: the node's row, then ClickHouse virtual columns of the source,
    /// then the enclosing query's context.
    /// </summary>
    private sealed record QueryContext(
        ClickHouseRelNode? Node,
        ClickHouseRelRowType Row,
        QueryContext? Outer = null,
        IReadOnlyList<ClickHouseRelColumn>? Virtual = null)
    {
        /// <summary>
        /// Once any level is open, a name that cannot be found is not reported, because an open row
        /// may hold columns that are not listed.
        /// </summary>
        public bool IsOpen => Row.IsOpen || Outer?.IsOpen == true;
    }

    /// <summary>Diagnostics are dropped while view shapes are only being inferred.</summary>
    private void Report(string code, string message, SourceSpan span)
    {
        // The error is added only while shapes are not being inferred. Routine lowering and
        // inlining set the flag, so an already checked body is not reported twice.
        if (!_inferringColumnsFromRelation)
        {
            _diagnostics.AddError(_target.Code(code), message, span);
        }
    }

    /// <summary>
    /// Every branch returns the syntax node, a type and SQL text. Kinds with no form here report
    /// the problem and yield NULL of unknown type, so lowering can go on and collect further
    /// errors.
    /// </summary>
    private ClickHouseRelScalar Scalar(ZendetoExpression expression, QueryContext context)
    {
        switch (expression)
        {
            case IdentifierExpression identifier:
                return Identifier(identifier, context);
            case QualifiedIdentifierExpression qualified:
                return Qualified(qualified, context);
            case LiteralExpression literal:
                return Literal(literal);
            case ParenthesizedExpression parenthesized:
                // The parentheses are kept in the SQL, and the inner type passes through
                // unchanged.
                var inner = Scalar(parenthesized.Inner, context);
                return new ClickHouseRelScalar(expression, inner.Type, "(" + inner.Sql + ")");
            case UnaryExpression unary:
                var operand = Scalar(unary.Operand, context);
                // The operand is passed as both sides of Arithmetic only to check that it is
                // numeric or unknown. The type returned is discarded, and the operand's type is
                // kept. For example, -name on a String reports "needs numbers".
                Arithmetic("-", operand, operand, unary.Span);
                return new ClickHouseRelScalar(expression, operand.Type, "-" + operand.Sql);
            case BinaryExpression binary:
                return Binary(binary, context);
            case FunctionCallExpression call:
                return Call(call, context);
            case FilteredAggregateExpression { Aggregate: FunctionCallExpression aggregate } filtered:
                // The aggregate call is lowered even on ClickHouse, where only its type is used,
                // so that BuiltinType sees the plain aggregate name.
                var condition = Condition(filtered.Filter, context);
                var aggregateCall = Call(aggregate, context);
                if (_target.PostgreSql)
                {
                    return new ClickHouseRelScalar(expression, aggregateCall.Type, $"{aggregateCall.Sql} FILTER (WHERE {condition.Sql})");
                }

                // ClickHouse uses the -If combinator. Star arguments are dropped and the condition
                // goes last, so count(*) filtered by c becomes countIf(c), and sum(x) becomes
                // sumIf(x, c).
                var arguments = aggregate.Arguments.Where(argument => argument is not StarExpression).Select(argument => Scalar(argument, context).Sql).Append(condition.Sql);
                return new ClickHouseRelScalar(expression, aggregateCall.Type, $"{aggregate.Name}If({string.Join(", ", arguments)})");
            case CaseExpression caseExpression:
                // The result type is the first known type among the WHEN values, then the ELSE
                // value. For example, WHEN a THEN NULL WHEN b THEN 1 takes Int32 from the literal
                // 1, because NULL is unknown.
                var whens = caseExpression.WhenClauses.Select(when => (Condition(when.Condition, context), Scalar(when.Value, context))).ToArray();
                var otherwise = caseExpression.ElseExpression is null ? null : Scalar(caseExpression.ElseExpression, context);
                var type = whens.Select(when => when.Item2.Type).Append(otherwise?.Type ?? UnknownType)
                    .FirstOrDefault(candidate => candidate.Family != ClickHouseTypeFamily.Unknown) ?? UnknownType;
                return new ClickHouseRelScalar(
                    expression,
                    type,
                    "CASE" + string.Concat(whens.Select(when => $" WHEN {when.Item1.Sql} THEN {when.Item2.Sql}"))
                        + (otherwise is null ? "" : " ELSE " + otherwise.Sql) + " END");
            case WindowExpression window:
                var function = Call(window.Function, context);
                // Only the clauses present are joined with spaces. With no partition and no
                // ordering, the SQL is OVER ().
                var over = new List<string>();
                if (window.PartitionBy.Count > 0)
                {
                    over.Add("PARTITION BY " + string.Join(", ", window.PartitionBy.Select(partition => Scalar(partition, context).Sql)));
                }

                if (window.OrderBy.Count > 0)
                {
                    over.Add("ORDER BY " + string.Join(", ", window.OrderBy.Select(ordering => Scalar(ordering.Expression, context).Sql + (ordering.Descending ? " DESC" : ""))));
                }

                return new ClickHouseRelScalar(expression, function.Type, $"{function.Sql} OVER ({string.Join(" ", over)})");
            case JsonAccessorExpression json:
                var receiver = Scalar(json.Receiver, context);
                // ClickHouse reads the JSON value through toString, then converts it:
                // toInt64OrNull for asInt, toBool for asBool.
                var text = $"toString({receiver.Sql})";
                if (_target.PostgreSql)
                {
                    // A JSON value's text without its quotes, then cast.
                    text = $"({receiver.Sql} #>> '{{}}')";
                    // The interpolated '{{}}' renders as '{}', an empty path, so #>> returns the
                    // whole value as text. asTextOr expects a Fallback expression, and an accessor
                    // not matched here yields that text as a String.
                    return json.Accessor switch
                    {
                        "asInt" => new ClickHouseRelScalar(expression, Int64Type, $"{text}::int8"),
                        "asBool" => new ClickHouseRelScalar(expression, BoolType, $"{text}::bool"),
                        "asTextOr" => new ClickHouseRelScalar(expression, StringType, $"coalesce({text}, {Scalar(json.Fallback!, context).Sql})"),
                        _ => new ClickHouseRelScalar(expression, StringType, text),
                    };
                }

                return json.Accessor switch
                {
                    "asInt" => new ClickHouseRelScalar(expression, Int64Type, $"toInt64OrNull({text})"),
                    "asBool" => new ClickHouseRelScalar(expression, BoolType, $"toBool({text})"),
                    "asTextOr" => new ClickHouseRelScalar(expression, StringType, $"coalesce({text}, {Scalar(json.Fallback!, context).Sql})"),
                    _ => new ClickHouseRelScalar(expression, StringType, text),
                };
            case StarExpression:
                return new ClickHouseRelScalar(expression, UnknownType, "*");
            case RelativeJsonPathExpression path:
                // The relative path becomes a '$.'-prefixed string literal. Quotes inside it are
                // doubled for PostgreSQL and backslash-escaped for ClickHouse, so a'b gives
                // '$.a''b' or '$.a\'b'.
                return new ClickHouseRelScalar(expression, StringType, "'$." + path.Path.Replace("'", _target.PostgreSql ? "''" : "\\'") + "'");
            case RawExpression raw:
                // Raw text is emitted verbatim and left untyped, so it is never type-checked.
                return new ClickHouseRelScalar(expression, UnknownType, raw.Text);
            case MissingExpression:
                return new ClickHouseRelScalar(expression, UnknownType, "NULL");
            default:
                Report(ClickHouseDiagnosticCodes.UnsupportedFeature, $"A {expression.GetType().Name} cannot be used as a value in {_target.Name}.", expression.Span);
                return new ClickHouseRelScalar(expression, UnknownType, "NULL");
        }
    }

    /// <summary>A predicate: Bool, or an integer as ClickHouse's UInt8 conditions are.</summary>
    private ClickHouseRelScalar Condition(ZendetoExpression expression, QueryContext context)
    {
        var scalar = Scalar(expression, context);
        // Integer families are accepted because ClickHouse conditions may be UInt8. Unknown is
        // accepted so that untyped values pass. The scalar is returned even after a report.
        if (Unwrap(scalar.Type).Family is not (ClickHouseTypeFamily.Boolean or ClickHouseTypeFamily.Integer or ClickHouseTypeFamily.BigInteger or ClickHouseTypeFamily.Unknown))
        {
            Report(ClickHouseDiagnosticCodes.TypeCheck, $"Expected a condition (Bool) but this expression is {scalar.Type.DisplayName}.", expression.Span);
        }

        return scalar;
    }

    private ClickHouseRelScalar Identifier(IdentifierExpression identifier, QueryContext context)
    {
        var name = identifier.Name;
        // Order of lookup: row and outer columns first, so a column hides a parameter of the same
        // name; then parameters; then compile-time values.
        if (FindColumn(context, null, name, identifier.Span) is { } column)
        {
            // A column may carry its own SQL, which is used in place of its quoted name.
            return new ClickHouseRelScalar(identifier, column.Type, column.Sql ?? QuoteName(column.Name));
        }

        if (_scopedParameters.Contains(name))
        {
            // The parameter's SQL is its positional or inlined form when one is scoped, otherwise
            // its quoted name.
            return new ClickHouseRelScalar(identifier, _scopedParameterTypes.GetValueOrDefault(name) ?? UnknownType, _scopedParameterSql?.GetValueOrDefault(name) ?? QuoteName(name));
        }

        if (CompileTimeValue(name, identifier) is { } value)
        {
            return value;
        }

        // Even when the name is unknown, its quoted form is still returned, so the statement keeps
        // its shape.
        if (!context.IsOpen)
        {
            Report(ClickHouseDiagnosticCodes.UnknownColumn, $"Unknown column '{name}'.{Available(context)}", identifier.Span);
        }

        return new ClickHouseRelScalar(identifier, UnknownType, QuoteName(name));
    }

    private ClickHouseRelScalar Qualified(QualifiedIdentifierExpression qualified, QueryContext context)
    {
        var parts = qualified.Parts;
        var text = string.Join(".", parts);
        // Parts after the second are each quoted and appended. For t.c.x, rest is "." plus the
        // quoted x.
        var rest = string.Concat(parts.Skip(2).Select(part => "." + QuoteName(part)));
        // Inside a procedure body being validated, a first part that names a record variable
        // resolves to record.field. The type comes from the record's field list when the field
        // exists.
        if (_validatingProcedureBody && _procedureRecordFields.TryGetValue(parts[0], out var fields))
        {
            var field = fields.FirstOrDefault(candidate => NameEquals(candidate.Name, parts[1]));
            if (field is null)
            {
                Report(ClickHouseDiagnosticCodes.UnknownColumn, $"Record '{parts[0]}' has no field '{parts[1]}'.", qualified.Span);
            }

            return new ClickHouseRelScalar(qualified, field?.Type ?? UnknownType, QuoteName(parts[0]) + "." + QuoteName(parts[1]));
        }

        if (FindColumn(context, parts[0], parts[1], qualified.Span) is { } column)
        {
            // With more than two parts the type is unknown, because the path below the column is
            // not typed here.
            return new ClickHouseRelScalar(qualified, parts.Count > 2 ? UnknownType : column.Type, (column.Sql ?? QuoteName(parts[0]) + "." + QuoteName(column.Name)) + rest);
        }

        // A Nested column's subcolumns are catalog columns named "n.x"; a Tuple, Map or JSON
        // column's fields are reached with the same dotted form.
        if (FindColumn(context, null, text, qualified.Span) is { } nested)
        {
            // For the nested case, the catalog holds the whole dotted name as one column, which is
            // quoted as a single identifier.
            return new ClickHouseRelScalar(qualified, nested.Type, QuoteName(nested.Name));
        }

        // The first part is tried as a composite column and the rest as a field path. Unknown is
        // included so that untyped columns still lower.
        if (FindColumn(context, null, parts[0], qualified.Span) is { } composite
            && Unwrap(composite.Type).Family is ClickHouseTypeFamily.Tuple or ClickHouseTypeFamily.Map or ClickHouseTypeFamily.Nested or ClickHouseTypeFamily.Json or ClickHouseTypeFamily.Object or ClickHouseTypeFamily.Unknown)
        {
            return new ClickHouseRelScalar(qualified, UnknownType, (composite.Sql ?? QuoteName(composite.Name)) + string.Concat(parts.Skip(1).Select(part => "." + QuoteName(part))));
        }

        if (!context.IsOpen)
        {
            // The message depends on whether any column in the whole context chain, including
            // virtual and outer ones, has the first part as its qualifier.
            var known = AllColumns(context).Any(candidate => NameEquals(candidate.Qualifier, parts[0]));
            Report(
                ClickHouseDiagnosticCodes.UnknownColumn,
                known ? $"Relation '{parts[0]}' has no column '{parts[1]}'.{Available(context)}" : $"Unknown column '{text}': no relation in scope is named '{parts[0]}'.{Available(context)}",
                qualified.Span);
        }

        return new ClickHouseRelScalar(qualified, UnknownType, string.Join(".", parts.Select(QuoteName)));
    }

    /// <summary>
    /// Walks every level outward, yielding each row's columns followed by its virtual columns.
    /// </summary>
    private static IEnumerable<ClickHouseRelColumn> AllColumns(QueryContext? context)
    {
        for (; context is not null; context = context.Outer)
        {
            foreach (var column in context.Row.Columns.Concat(context.Virtual ?? []))
            {
                yield return column;
            }
        }
    }

    private static string Available(QueryContext context)
    {
        // Only the innermost row's columns are listed; virtual and outer columns are left out of
        // the hint.
        var names = context.Row.Columns.Select(column => column.Qualifier is null ? column.Name : column.Qualifier + "." + column.Name).ToArray();
        return names.Length == 0 ? "" : " Available: " + string.Join(", ", names) + ".";
    }

    /// <summary>
    /// Looks in the row, then the virtual columns, then outward. Several different columns with the
    /// name make the reference ambiguous.
    /// </summary>
    private ClickHouseRelColumn? FindColumn(QueryContext context, string? qualifier, string name, SourceSpan span)
    {
        // The search stops at the first level that has any match, so an inner column hides an
        // outer one with the same name.
        for (var current = context; current is not null; current = current.Outer)
        {
            // DistinctBy on Id keeps one column that is reached twice, for example through the row
            // and the virtual list, from counting as ambiguous.
            var matches = current.Row.Columns.Concat(current.Virtual ?? [])
                .Where(column => NameEquals(column.Name, name) && (qualifier is null || NameEquals(column.Qualifier, qualifier)))
                .DistinctBy(column => column.Id)
                .ToArray();
            if (matches.Length > 1)
            {
                // An ambiguity is reported, but the first match is still returned so lowering
                // continues. Unqualified columns appear as "?".
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{name}' is ambiguous: it exists in {string.Join(" and ", matches.Select(match => match.Qualifier ?? "?"))}. Qualify it.", span);
            }

            if (matches.Length > 0)
            {
                if (current != context)
                {
                    _outerReferences++;
                }

                return matches[0];
            }
        }

        return null;
    }

    private ClickHouseRelScalar Literal(LiteralExpression literal)
    {
        switch (literal.Kind)
        {
            case LiteralKind.Number:
                // A number that fits in an int is Int32, and a larger one is Int64. For example,
                // 3000000000 fails int.TryParse and becomes Int64.
                return new ClickHouseRelScalar(literal, int.TryParse(literal.Text, out _) ? _target.ParseType("Int32") : Int64Type, literal.Text);
            case LiteralKind.Boolean:
                // TRUE and True both lower to true.
                return new ClickHouseRelScalar(literal, BoolType, literal.Text.ToLowerInvariant());
            case LiteralKind.Null:
                return new ClickHouseRelScalar(literal, UnknownType, "NULL");
            case LiteralKind.String:
                // PostgreSQL reads backslash escapes only in E'...' strings.
                return new ClickHouseRelScalar(literal, StringType, _target.PostgreSql && literal.Text.Contains('\\') ? "E" + literal.Text : literal.Text);
        }

        // Other literal kinds fall through to here. Double-quoted text becomes a single-quoted
        // string: \" is unescaped and ' is backslash-escaped, with E'…' on PostgreSQL so the
        // backslash is read. For example, "it's" becomes 'it\'s'.
        var text = literal.Text.Trim();
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            return new ClickHouseRelScalar(literal, StringType, (_target.PostgreSql ? "E'" : "'") + text[1..^1].Replace("\\\"", "\"").Replace("'", "\\'") + "'");
        }

        // Anything else keeps its text. It is typed Float64 when it parses as a number under the
        // invariant culture, otherwise unknown.
        return new ClickHouseRelScalar(literal, double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out _) ? Float64Type : UnknownType, text);
    }

    private ClickHouseRelScalar Binary(BinaryExpression binary, QueryContext context)
    {
        var op = binary.Operator;
        if (op is "and" or "or" or "xor")
        {
            // Both sides are checked as conditions. xor has no keyword form, so PostgreSQL
            // compares the two booleans with <>.
            var (l, r) = (Condition(binary.Left, context), Condition(binary.Right, context));
            var xor = _target.PostgreSql ? $"({l.Sql}) <> ({r.Sql})" : $"xor({l.Sql}, {r.Sql})";
            return new ClickHouseRelScalar(binary, BoolType, op == "xor" ? xor : $"{l.Sql} {op.ToUpperInvariant()} {r.Sql}");
        }

        var left = Scalar(binary.Left, context);
        var right = Scalar(binary.Right, context);
        switch (op)
        {
            case "==" or "!=" or "<" or ">" or "<=" or ">=":
                CheckComparable(left, right, op, binary.Span);
                // == becomes SQL's =. The other comparisons are emitted as written, and the result
                // is always Bool.
                return new ClickHouseRelScalar(binary, BoolType, $"{left.Sql} {(op == "==" ? "=" : op)} {right.Sql}");
            case "like":
                CheckComparable(left, right, op, binary.Span);
                return new ClickHouseRelScalar(binary, BoolType, $"{left.Sql} LIKE {right.Sql}");
            case "&":
                // & is string concatenation with ||. Its operands are not type-checked, and the
                // result is always String.
                return new ClickHouseRelScalar(binary, StringType, $"{left.Sql} || {right.Sql}");
            case "^":
                Arithmetic(op, left, right, binary.Span);
                // Power is typed Float64 whatever the operand types. Only the function name
                // differs between targets.
                return new ClickHouseRelScalar(binary, Float64Type, $"{(_target.PostgreSql ? "power" : "pow")}({left.Sql}, {right.Sql})");
            case "+" or "-" or "*" or "/" or "%":
                return new ClickHouseRelScalar(binary, Arithmetic(op, left, right, binary.Span), $"{left.Sql} {op} {right.Sql}");
            default:
                Report(ClickHouseDiagnosticCodes.UnsupportedFeature, $"Operator '{op}' has no {_target.Name} form here.", binary.Span);
                // An unsupported operator is still emitted as infix text, so the statement remains
                // readable.
                return new ClickHouseRelScalar(binary, UnknownType, $"{left.Sql} {op} {right.Sql}");
        }
    }

    private void CheckComparable(ClickHouseRelScalar left, ClickHouseRelScalar right, string op, SourceSpan span)
    {
        // ClickHouse parses a string literal compared with a date, time or UUID column.
        bool StringLiteralAgainstParsed(ClickHouseRelScalar literal, ClickHouseRelScalar other) =>
            literal.Syntax is LiteralExpression { Kind: LiteralKind.String } && Unwrap(other.Type).Family is ClickHouseTypeFamily.Date or ClickHouseTypeFamily.DateTime or ClickHouseTypeFamily.Timestamp;
        // Any two numeric families may be compared, for example Int32 with Float64. Other pairs
        // need assignability in one direction or the other.
        var numeric = IsNumeric(Unwrap(left.Type).Family) && IsNumeric(Unwrap(right.Type).Family);
        // A string literal against a Date, DateTime or Timestamp value is accepted on either side.
        if (!numeric && !Compatible(left.Type, right.Type) && !StringLiteralAgainstParsed(left, right) && !StringLiteralAgainstParsed(right, left))
        {
            Report(ClickHouseDiagnosticCodes.TypeCheck, $"Cannot compare {left.Type.DisplayName} with {right.Type.DisplayName} using '{op}'.", span);
        }
    }

    private ClickHouseTypeRef Arithmetic(string op, ClickHouseRelScalar left, ClickHouseRelScalar right, SourceSpan span)
    {
        var (l, r) = (Unwrap(left.Type).Family, Unwrap(right.Type).Family);
        if (l == ClickHouseTypeFamily.Unknown || r == ClickHouseTypeFamily.Unknown)
        {
            // When either side is unknown, the other side's type is taken and nothing is reported,
            // so untyped values do not cascade errors.
            return l == ClickHouseTypeFamily.Unknown ? right.Type : left.Type;
        }

        // Only a temporal left operand is handled by these two rules. Date + 3 keeps the Date
        // type, and Date - Date gives Int64.
        var temporal = l is ClickHouseTypeFamily.Date or ClickHouseTypeFamily.DateTime;
        if (temporal && op is "+" or "-" && IsNumeric(r))
        {
            return left.Type;
        }

        if (temporal && op == "-" && r is ClickHouseTypeFamily.Date or ClickHouseTypeFamily.DateTime)
        {
            return Int64Type;
        }

        if (!IsNumeric(l) || !IsNumeric(r))
        {
            Report(ClickHouseDiagnosticCodes.TypeCheck, $"Operator '{op}' needs numbers, not {left.Type.DisplayName} and {right.Type.DisplayName}.", span);
            return UnknownType;
        }

        // Division or any float operand gives Float64, so Int32 / Int32 is Float64. Otherwise a
        // Decimal or Numeric operand's type is kept, left first, and integer pairs widen to Int64,
        // so Int32 + Int32 is Int64.
        return op == "/" || l == ClickHouseTypeFamily.Float || r == ClickHouseTypeFamily.Float ? Float64Type
            : l is ClickHouseTypeFamily.Decimal or ClickHouseTypeFamily.Numeric ? left.Type
            : r is ClickHouseTypeFamily.Decimal or ClickHouseTypeFamily.Numeric ? right.Type
            : Int64Type;
    }

    private static bool IsNumeric(ClickHouseTypeFamily family) =>
        family is ClickHouseTypeFamily.Integer or ClickHouseTypeFamily.BigInteger or ClickHouseTypeFamily.Float or ClickHouseTypeFamily.Decimal or ClickHouseTypeFamily.Numeric;

    /// <summary>
    /// A local scalar function is inlined (ClickHouse SQL functions are global objects); a catalog
    /// routine is checked against its signature; any other unqualified name is a ClickHouse
    /// built-in and passes through.
    /// </summary>
    private ClickHouseRelScalar Call(FunctionCallExpression call, QueryContext context)
    {
        // Arguments are lowered before the routine lookup, so errors inside them are reported even
        // when the routine itself is unknown.
        var arguments = call.Arguments.Select(argument => Scalar(argument, context)).ToArray();
        var signature = FindRoutine(call.Name, call.Span);
        if (signature is null)
        {
            // Only a dotted name is reported as unknown. A bare name is taken as a ClickHouse
            // built-in and passes through.
            if (call.Name.Contains('.'))
            {
                Report(ClickHouseDiagnosticCodes.UnknownRoutine, $"Unknown routine '{call.Name}'.", call.Span);
            }

            // jsonText becomes JSONExtractString on ClickHouse. The mapped name is also used to
            // look up the result type on both targets.
            var name = call.Name == "jsonText" ? "JSONExtractString" : call.Name;
            if (_target.PostgreSql)
            {
                // On PostgreSQL, jsonText with exactly two arguments becomes the ->> operator and
                // count() becomes count(*). Every other call keeps its name as written.
                var sql = call.Name == "jsonText" && arguments.Length == 2 ? $"({arguments[0].Sql} ->> {arguments[1].Sql})"
                    : call.Name.Equals("count", StringComparison.OrdinalIgnoreCase) && arguments.Length == 0 ? "count(*)"
                    : $"{call.Name}({string.Join(", ", arguments.Select(argument => argument.Sql))})";
                return new ClickHouseRelScalar(call, BuiltinType(name, arguments), sql);
            }

            return new ClickHouseRelScalar(call, BuiltinType(name, arguments), $"{name}({string.Join(", ", arguments.Select(argument => argument.Sql))})");
        }

        // A signature with return columns is a table function, and one with neither return columns
        // nor a return type is a procedure. Neither yields a value.
        if (signature.ReturnColumns is not null || signature.ReturnType is null)
        {
            Report(ClickHouseDiagnosticCodes.TypeCheck, $"'{call.Name}' is a {(signature.ReturnColumns is null ? "procedure" : "table function")} and cannot be used as a value.", call.Span);
            return new ClickHouseRelScalar(call, UnknownType, "NULL");
        }

        CheckArguments(signature, arguments, call.Name, call.Span);
        // PostgreSQL creates the document's functions, so they are called by their qualified names.
        if (_routineDeclarations.GetValueOrDefault(signature.Name) is not FunctionDeclarationStatement function || _target.PostgreSql)
        {
            var routineName = _target.PostgreSql && _routineDeclarations.ContainsKey(signature.Name) ? QualifyTable(signature.Name) : call.Name;
            return new ClickHouseRelScalar(call, signature.ReturnType, $"{QuoteQualified(routineName)}({string.Join(", ", arguments.Select(argument => argument.Sql))})");
        }

        // _inliningRoutines holds the functions currently being inlined. Adding a name already
        // present means the function reaches itself again, so recursion is reported and NULL
        // stands in.
        if (!_inliningRoutines.Add(function.Name))
        {
            ReportRecursion(function.Name, call.Span);
            return new ClickHouseRelScalar(call, signature.ReturnType, "NULL");
        }

        // The body was checked where it is declared, so inlining it reports nothing again.
        var (savedSql, wasInferring) = (_scopedParameterSql, _inferringColumnsFromRelation);
        try
        {
            _inferringColumnsFromRelation = true;
            // Identifiers, literals and calls are substituted as they are; any other argument is
            // parenthesized to keep precedence. For f(x) = x * 2 called with a + b, this gives (a
            // + b) * 2. Zip stops at the shorter list, after CheckArguments has reported any count
            // mismatch.
            _scopedParameterSql = function.Parameters.Zip(arguments).ToDictionary(
                pair => pair.First.Name,
                pair => pair.Second.Syntax is IdentifierExpression or LiteralExpression or FunctionCallExpression ? pair.Second.Sql : "(" + pair.Second.Sql + ")",
                StringComparer.OrdinalIgnoreCase);
            var body = WithRoutineScope(function.Name, function.Parameters, () => Scalar(function.Body, EmptyContext));
            // A binary body is wrapped in parentheses so the surrounding expression cannot split
            // it.
            return new ClickHouseRelScalar(call, body.Type, function.Body is BinaryExpression ? "(" + body.Sql + ")" : body.Sql);
        }
        finally
        {
            (_scopedParameterSql, _inferringColumnsFromRelation) = (savedSql, wasInferring);
            // The name is removed in finally, so sibling calls such as f(1) + f(2) can each inline
            // the same function.
            _inliningRoutines.Remove(function.Name);
        }
    }

    private void CheckArguments(ClickHouseCallableSignature signature, IReadOnlyList<ClickHouseRelScalar> arguments, string name, SourceSpan span)
    {
        // A count mismatch is reported once, and the per-argument checks are skipped, since
        // positions would not line up.
        if (signature.ParameterTypes.Count != arguments.Count)
        {
            Report(ClickHouseDiagnosticCodes.RoutineArgumentType, $"'{name}' takes {signature.ParameterTypes.Count} argument(s), not {arguments.Count}.", span);
            return;
        }

        for (var index = 0; index < arguments.Count; index++)
        {
            CheckArgument(arguments[index], signature.ParameterTypes[index], $"'{name}'", index, arguments[index].Syntax.Span);
        }
    }

    private void CheckArgument(ClickHouseRelScalar argument, ClickHouseTypeRef parameter, string routine, int index, SourceSpan span)
    {
        // Nullable and LowCardinality wrappers are removed from both sides before assignability is
        // tested.
        if (!ClickHouseTypes.IsAssignable(Unwrap(argument.Type), Unwrap(parameter)))
        {
            Report(ClickHouseDiagnosticCodes.RoutineArgumentType, $"Argument {index + 1} of {routine} is {argument.Type.DisplayName}, but the parameter is {parameter.DisplayName}.", span);
        }
    }

    /// <summary>Result types of the ClickHouse built-ins whose type the lowering needs to know.</summary>
    private ClickHouseTypeRef BuiltinType(string name, IReadOnlyList<ClickHouseRelScalar> arguments)
    {
        // The first argument's type is the result for type-preserving functions such as min or
        // coalesce.
        var first = arguments.Count > 0 ? arguments[0].Type : UnknownType;
        // Names are matched in lowercase, so multiIf and MULTIIF behave the same. if and multiIf
        // take their second argument, the first branch value. array_agg builds the T[] form, and
        // names not listed are unknown.
        return name.ToLowerInvariant() switch
        {
            "count" or "countif" or "uniq" or "uniqexact" or "length" or "row_number" or "rank" or "dense_rank" or "cityhash64" => UInt64Type,
            "sum" or "sumif" => _target.SumType(first),
            "min" or "max" or "minif" or "maxif" or "any" or "anylast" or "argmin" or "argmax" or "coalesce" or "ifnull"
                or "laginframe" or "leadinframe" or "first_value" or "last_value" or "abs" or "round" or "floor" or "ceil" => first,
            "if" or "multiif" => arguments.Count > 1 ? arguments[1].Type : UnknownType,
            "avg" or "avgif" or "median" or "quantile" or "stddevpop" or "stddevsamp" or "varpop" or "varsamp" or "tofloat64" or "sqrt" or "log" or "exp" or "pow" => Float64Type,
            "lower" or "upper" or "concat" or "string_agg" or "tostring" or "substring" or "trim" or "replaceall" or "replaceone" or "jsonextractstring" or "formatdatetime" or "leftpad" or "rightpad" or "lowerutf8" or "upperutf8" => StringType,
            "todate" or "today" or "yesterday" or "tostartofmonth" or "tostartofweek" or "tostartofyear" or "tostartofquarter" or "tomonday" => ClickHouseTypes.Parse("Date"),
            "now" or "todatetime" or "tostartofhour" or "tostartofday" or "tostartofminute" or "tostartoffiveminutes" => ClickHouseTypes.Parse("DateTime"),
            "toint32" or "toyear" or "tomonth" or "todayofmonth" or "todayofweek" or "tohour" => ClickHouseTypes.Parse("Int32"),
            "toint64" => Int64Type,
            "touint64" => UInt64Type,
            "not" or "has" or "isnull" or "isnotnull" or "empty" or "notempty" or "startswith" or "endswith" or "in" or "notin" or "like" or "ilike" or "match" => BoolType,
            "grouparray" or "groupuniqarray" => _target.ParseType($"Array({first.SqlName})"),
            "array_agg" => _target.ParseType(first.SqlName + "[]"),
            _ => UnknownType,
        };
    }

    /// <summary>
    /// ClickHouse sums integers as Int64 or UInt64 (128 and 256 bits stay), floats as Float64, and
    /// decimals as Decimal(38, S), or Decimal(76, S) past 38 digits.
    /// </summary>
    internal static ClickHouseTypeRef SumType(ClickHouseTypeRef type)
    {
        // Examples: UInt32 becomes UInt64, and Int128 and Int256 stay as they are. Decimal(20, 4)
        // becomes Decimal(38, 4), Decimal(50, 2) becomes Decimal(76, 2), Decimal64(3) becomes
        // Decimal(38, 3), and Decimal256(5) becomes Decimal(76, 5).
        var name = Unwrap(type).SqlName;
        // The text between the first '(' and the final character is split on commas into trimmed
        // type arguments. A name without parentheses gives none.
        var arguments = name.Contains('(') ? name[(name.IndexOf('(') + 1)..^1].Split(',', StringSplitOptions.TrimEntries) : [];
        return Unwrap(type).Family switch
        {
            ClickHouseTypeFamily.Integer or ClickHouseTypeFamily.BigInteger when !name.EndsWith("128") && !name.EndsWith("256") =>
                name.StartsWith("UInt", StringComparison.Ordinal) ? ClickHouseTypes.Parse("UInt64") : ClickHouseTypes.Parse("Int64"),
            ClickHouseTypeFamily.Float => ClickHouseTypes.Parse("Float64"),
            ClickHouseTypeFamily.Decimal when name.StartsWith("Decimal(", StringComparison.Ordinal) =>
                ClickHouseTypes.Parse($"Decimal({(int.Parse(arguments[0]) > 38 ? 76 : 38)}, {(arguments.Length > 1 ? arguments[1] : "0")})"),
            ClickHouseTypeFamily.Decimal => ClickHouseTypes.Parse($"Decimal({(name.StartsWith("Decimal256", StringComparison.Ordinal) ? 76 : 38)}, {(arguments.Length > 0 ? arguments[0] : "0")})"),
            _ => type,
        };
    }

    private static ClickHouseTypeRef Unwrap(ClickHouseTypeRef type)
    {
        // Each pass peels one wrapper by parsing the text inside its parentheses, so
        // Nullable(LowCardinality(String)) becomes String in two passes.
        while (type.Family is ClickHouseTypeFamily.Nullable or ClickHouseTypeFamily.LowCardinality)
        {
            var open = type.SqlName.IndexOf('(');
            type = ClickHouseTypes.Parse(type.SqlName[(open + 1)..^1]);
        }

        return type;
    }

    /// <summary>The element type of an Array, or unknown.</summary>
    private ClickHouseTypeRef ElementType(ClickHouseTypeRef type)
    {
        // Both spellings are handled: Int32[] drops its trailing brackets, and Array(Int32) drops
        // the six-character "Array(" prefix and the closing parenthesis.
        type = Unwrap(type);
        return type.Family != ClickHouseTypeFamily.Array ? UnknownType
            : type.SqlName.EndsWith("[]", StringComparison.Ordinal) ? _target.ParseType(type.SqlName[..^2])
            : _target.ParseType(type.SqlName[6..^1]);
    }

    /// <summary>
    /// Assignability in either direction counts, so the order of the two types does not matter.
    /// </summary>
    private static bool Compatible(ClickHouseTypeRef left, ClickHouseTypeRef right) =>
        ClickHouseTypes.IsAssignable(Unwrap(left), Unwrap(right)) || ClickHouseTypes.IsAssignable(Unwrap(right), Unwrap(left));

    private ClickHouseTypeRef ResolveTypeName(string typeName) => _target.ParseType(typeName);

    private static bool NameEquals(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private string QuoteName(string name) => _target.QuoteName(name);

    /// <summary>Backquotes a ClickHouse identifier unless it is a plain one.</summary>
    internal static string QuoteClickHouseName(string name) =>
        name.Length > 0 && (char.IsAsciiLetter(name[0]) || name[0] == '_') && name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_')
            ? name
            : "`" + name.Replace("\\", "\\\\").Replace("`", "\\`") + "`";

    /// <summary>
    /// The name is split on every dot and each part quoted, so a.b becomes two separately quoted
    /// parts.
    /// </summary>
    private string QuoteQualified(string name) => string.Join(".", name.Split('.').Select(QuoteName));

    /// <summary>Output name of an unaliased projection, as the project compiler infers it.</summary>
    private static string InferName(ZendetoExpression expression) => expression switch
    {
        IdentifierExpression identifier => identifier.Name,
        QualifiedIdentifierExpression qualified => qualified.Parts.LastOrDefault() ?? "value",
        FunctionCallExpression call => call.Name.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "value",
        FilteredAggregateExpression filtered => InferName(filtered.Aggregate),
        WindowExpression window => InferName(window.Function),
        JsonAccessorExpression json => InferName(json.Receiver),
        UnaryExpression unary => InferName(unary.Operand),
        ParenthesizedExpression parenthesized => InferName(parenthesized.Inner),
        _ => "value",
    };

    /// <summary>
    /// Qualifiers and per-column SQL are dropped; only names and types are kept.
    /// </summary>
    private static IReadOnlyList<ClickHouseColumn> OutputColumns(ClickHouseRelRowType row) =>
        row.Columns.Select(column => new ClickHouseColumn(column.Name, column.Type)).ToArray();

    /// <summary>The row must have every expected column, with a type the expected one accepts.</summary>
    private void CheckShape(IReadOnlyList<ClickHouseColumn> expected, ClickHouseRelRowType row, string what, SourceSpan span)
    {
        // An open row cannot be checked, because its full column list is not known.
        if (row.IsOpen)
        {
            return;
        }

        // Columns are matched by name, case-insensitively. Extra columns in the row are allowed,
        // and each missing or mistyped expected column is reported separately.
        foreach (var column in expected)
        {
            var actual = row.Columns.FirstOrDefault(candidate => NameEquals(candidate.Name, column.Name));
            if (actual is null)
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"The rows of {what} have no column '{column.Name}'.", span);
            }
            else if (!ClickHouseTypes.IsAssignable(Unwrap(actual.Type), Unwrap(column.Type)))
            {
                Report(ClickHouseDiagnosticCodes.TypeCheck, $"Column '{column.Name}' of {what} is {actual.Type.DisplayName}, but {column.Type.DisplayName} is expected.", span);
            }
        }
    }
}
