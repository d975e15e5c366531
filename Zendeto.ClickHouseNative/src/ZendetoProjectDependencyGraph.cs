using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

/// <summary>
/// Exported symbols and consumer-to-provider edges of a project, for the incremental cache of
/// ClickHouseProjectCompiler. Hashes are SHA-256 hex of a canonical text of the parsed
/// declarations, so spans, whitespace and formatting are invisible. Every hash starts from the
/// module name, its schema and using headers and the symbol kind, so a header change changes
/// every symbol of the module. For a symbol:
/// ContractHash covers what consumers see at run time (physical name, shape-determining query
/// parts, parameters, return columns); BodyHash covers the whole declaration; ExpansionHash is
/// the body together with the module's ImportsHash, i.e. what an importer inlines and the
/// imports it was parsed under. ImportsHash covers the module's import statements in order.
/// </summary>
public static class ZendetoProjectDependencyGraph
{
    private const string Macro = "macro";

    private static readonly Regex NameChain = new(
        """(?:[A-Za-z_][A-Za-z0-9_]*|"[^"\n]*"|`[^`\n]*`)(?:\s*\.\s*(?:[A-Za-z_][A-Za-z0-9_]*|"[^"\n]*"|`[^`\n]*`))*""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex MacroName = new(@"^\s*macro[ \t]+([\p{L}_][\p{L}\p{Nd}_]*)", RegexOptions.CultureInvariant);

    public static ZendetoProjectDependencyAnalysis Analyze(IEnumerable<ZendetoProjectSourceSnapshot> sources)
        => Analyze(sources, ZendetoProjectTarget.ClickHouse);

    /// <summary>Reads the sources with the target dialect's Zendeto and SQL parsers.</summary>
    internal static ZendetoProjectDependencyAnalysis Analyze(IEnumerable<ZendetoProjectSourceSnapshot> sources, ZendetoProjectTarget target)
    {
        var parser = new ZendetoParser(target.Syntax);
        var snapshots = sources.ToArray();
        var documents = snapshots
            .Select(snapshot => IsSql(snapshot) ? null : parser.Parse(snapshot.SourceText).Document)
            .ToArray();
        var indexesByName = Enumerable.Range(0, snapshots.Length)
            .ToLookup(index => snapshots[index].ModuleName, StringComparer.OrdinalIgnoreCase);
        var modules = Enumerable.Range(0, snapshots.Length)
            .Select(index => documents[index] is { } document
                ? ReadZendetoModule(snapshots[index], document, snapshots, indexesByName, parser)
                : ReadSqlModule(snapshots[index], target))
            .ToArray();

        // Runtime symbols can be named from any module without an import: "module.export", the
        // physical "schema.name" and, under a using header, the bare physical name.
        var symbolsByName = new Dictionary<string, List<(Module Module, ZendetoProjectSymbolSummary Symbol)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in modules)
        {
            foreach (var (symbol, declaration) in module.Symbols.Zip(module.Declarations))
            {
                if (symbol.InvalidationClass != ZendetoProjectSymbolInvalidationClass.RuntimeContract)
                {
                    continue;
                }

                var physical = declaration.Physical;
                var keys = physical.Length == 0
                    ? new[] { $"{module.Snapshot.ModuleName}.{symbol.Name}" }
                    : [$"{module.Snapshot.ModuleName}.{symbol.Name}", physical, physical[(physical.LastIndexOf('.') + 1)..]];
                foreach (var key in keys)
                {
                    if (!symbolsByName.TryGetValue(key, out var list))
                    {
                        symbolsByName[key] = list = [];
                    }

                    list.Add((module, symbol));
                }
            }
        }

        var infos = modules.Select(module => new ZendetoProjectModuleDependencyInfo(
            module.Snapshot.ModuleName,
            module.Snapshot.RelativeSourcePath,
            module.Symbols,
            Edges(module, modules, indexesByName, symbolsByName),
            module.ImportsHash)).ToArray();
        return new ZendetoProjectDependencyAnalysis(
            infos,
            infos.SelectMany(info => info.Symbols).ToArray(),
            infos.SelectMany(info => info.Dependencies).ToArray());
    }

    private static IReadOnlyList<ZendetoProjectDependencyEdge> Edges(
        Module consumer,
        IReadOnlyList<Module> modules,
        ILookup<string, int> indexesByName,
        IReadOnlyDictionary<string, List<(Module Module, ZendetoProjectSymbolSummary Symbol)>> symbolsByName)
    {
        var edges = new List<(Module Provider, ZendetoProjectSymbolSummary Symbol)>();
        foreach (var import in consumer.Imports)
        {
            foreach (var provider in indexesByName[import.ModuleName].Select(index => modules[index]))
            {
                // Macros are prepended whatever the bindings say; everything else follows them,
                // matched like BuildImportedTables, CompileTimeImportsFor and BuildImportedCallables.
                foreach (var (symbol, declaration) in provider.Symbols.Zip(provider.Declarations))
                {
                    if (symbol.Kind != Macro && import.Bindings.Count > 0 && !import.Bindings.Any(binding =>
                            NamesMatch(binding.ExportedName, declaration.Name) || NamesMatch(binding.ExportedName, declaration.Key)))
                    {
                        continue;
                    }

                    edges.Add((provider, symbol));
                    // An inlined compile-time declaration brings its relation references along.
                    if (symbol.InvalidationClass == ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion)
                    {
                        edges.AddRange(References(declaration.Text, symbolsByName));
                    }
                }
            }
        }

        edges.AddRange(References(consumer.ReferenceText, symbolsByName));
        return edges
            .Where(edge => !ReferenceEquals(edge.Provider, consumer))
            .Select(edge => new ZendetoProjectDependencyEdge(
                consumer.Snapshot.ModuleName,
                consumer.Snapshot.RelativeSourcePath,
                edge.Provider.Snapshot.ModuleName,
                edge.Provider.Snapshot.RelativeSourcePath,
                edge.Symbol.Name,
                edge.Symbol.InvalidationClass == ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion
                    ? ZendetoProjectDependencyKind.CompileTimeExpansion
                    : ZendetoProjectDependencyKind.RuntimeContract))
            .DistinctBy(edge => $"{edge.ProviderRelativeSourcePath}\u001F{edge.ProviderName.ToLowerInvariant()}\u001F{edge.DependencyKind}")
            .OrderBy(edge => edge.ProviderRelativeSourcePath, StringComparer.Ordinal)
            .ThenBy(edge => edge.ProviderName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(edge => edge.DependencyKind)
            .ToArray();
    }

    /// <summary>
    /// Every dotted name chain in the text (identifiers, double-quoted or backticked parts, and
    /// quoted module sources such as "sales.daily.totals") is tried at each contiguous run of its
    /// parts. Text in literals can match too; an extra edge only costs a recompile.
    /// </summary>
    private static IEnumerable<(Module Provider, ZendetoProjectSymbolSummary Symbol)> References(
        string text,
        IReadOnlyDictionary<string, List<(Module Module, ZendetoProjectSymbolSummary Symbol)>> symbolsByName)
    {
        foreach (Match match in NameChain.Matches(text))
        {
            var parts = match.Value.Replace("\"", "").Replace("`", "")
                .Split('.', StringSplitOptions.TrimEntries);
            for (var start = 0; start < parts.Length; start++)
            {
                for (var end = start + 1; end <= parts.Length; end++)
                {
                    if (symbolsByName.TryGetValue(string.Join(".", parts[start..end]), out var symbols))
                    {
                        foreach (var symbol in symbols)
                        {
                            yield return symbol;
                        }
                    }
                }
            }
        }
    }

    private static Module ReadZendetoModule(
        ZendetoProjectSourceSnapshot snapshot,
        ZendetoDocument document,
        IReadOnlyList<ZendetoProjectSourceSnapshot> snapshots,
        ILookup<string, int> indexesByName,
        ZendetoParser parser)
    {
        // As the compiler does: imported modules' macro definitions are prepended and the text is
        // parsed again, so declarations are seen as they are expanded.
        var imports = document.Statements.OfType<ImportStatement>().ToArray();
        var importedMacros = imports
            .SelectMany(import => indexesByName[import.ModuleName])
            .SelectMany(index => ZendetoMacroExpander.ExtractDefinitionTexts(snapshots[index].SourceText))
            .ToArray();
        var text = importedMacros.Length == 0 ? snapshot.SourceText : string.Join("\n\n", importedMacros) + "\n\n" + snapshot.SourceText;
        if (importedMacros.Length > 0)
        {
            document = parser.Parse(text).Document;
            imports = document.Statements.OfType<ImportStatement>().ToArray();
        }

        // Spans count in the macro-expanded text.
        var expanded = ZendetoMacroExpander.Expand(text).Source;
        var declarations = ZendetoMacroExpander.ExtractDefinitionTexts(snapshot.SourceText)
            .Select((definition, index) => new Declaration(
                MacroName.Match(definition) is { Success: true } name ? name.Groups[1].Value : $"{Macro}{index}",
                Macro, definition.Trim(), definition.Trim(), definition))
            .Concat(document.Statements.SelectMany(statement => Declarations(statement, Slice(expanded, statement.Span))))
            .ToArray();
        // As ZendetoRelationTable names exports: "schema.module_path_export".
        var schema = document.PhysicalSchema;
        var physicalPrefix = string.Concat(snapshot.ModuleName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(segment => segment + "_"));
        var header = $"schema={schema};using={string.Join(",", document.UsingSchemas)}";
        return CreateModule(
            snapshot,
            header,
            Canonical(imports),
            imports,
            declarations.Select(declaration => string.IsNullOrWhiteSpace(schema) ? declaration : declaration with { Physical = $"{schema}.{physicalPrefix}{declaration.Name}" }),
            text + "\n" + expanded);
    }

    private static IEnumerable<Declaration> Declarations(ZendetoStatement statement, string text)
    {
        var body = Canonical(statement);
        return statement switch
        {
            ValueDeclarationStatement value => [new(value.Name, "value", value.Name, body, text)],
            TypeAliasStatement alias => [new(alias.Name, "typeAlias", alias.Name, body, text)],
            ColumnRecipeDeclarationStatement recipe => [new(recipe.Name, "columnRecipe", Canonical(new object[] { recipe.Name, recipe.ReceiverType }), body, text)],
            // Importers bind extensions method by method, so each method is its own symbol.
            ExtensionDeclarationStatement extension => extension.Methods.Select(method => new Declaration(
                method.Name,
                "extension",
                Canonical(new object[] { extension.ReceiverType, method.Name, method.Parameters }),
                Canonical(new object[] { extension.ReceiverType, method }),
                text)),
            // Filters and ordering leave the exported column shape alone, so only the other query
            // parts are part of a view's contract.
            ViewStatement view => [new(view.Name, "view", Canonical(new object[] { view.Name, ShapeOf(view.Query) }), body, text)],
            MaterializedViewStatement view => [new(view.Name, "materializedView", Canonical(new object[] { view.Name, ShapeOf(view.Query) }), body, text)],
            TableDeclarationStatement table => [new(table.Name, "table", body, body, text)],
            TableFunctionDeclarationStatement function => [new(function.Name, "tableFunction", Canonical(new object[] { function.Name, function.Parameters, function.ReturnColumns }), body, text)],
            // A function's return type is inferred from its body, so the body is its contract.
            FunctionDeclarationStatement function => [new(function.Name, "function", body, body, text)],
            ProcedureDeclarationStatement procedure => [new(procedure.Name, "procedure", Canonical(new object[] { procedure.Name, procedure.Parameters }), body, text)],
            _ => []
        };
    }

    private static QueryExpression ShapeOf(QueryExpression query)
        => query with
        {
            Operations = query.Operations
                .Where(operation => operation is not (WhereOperation or OrderByOperation or LimitOperation or OffsetOperation or QualifyOperation or DistinctOperation or DistinctOnOperation))
                .ToArray()
        };

    /// <summary>
    /// SQL modules export what ExtractSqlTableExports and ExtractSqlCallableExports read: views
    /// by name with their declared columns, functions and procedures by their signature.
    /// </summary>
    private static Module ReadSqlModule(ZendetoProjectSourceSnapshot snapshot, ZendetoProjectTarget target)
    {
        var declarations = new List<Declaration>();
        foreach (var statement in target.ParseSql(snapshot.SourceText).Statements)
        {
            var name = statement.Metadata.DeclaredObject;
            var metadata = statement.Metadata;
            if (name is null || string.IsNullOrWhiteSpace(name.Name))
            {
                continue;
            }

            var (kind, contract) = statement.NodeKind switch
            {
                "create_view_statement" => ("view", Canonical(new object[] { name.Key, metadata.ViewColumns })),
                "create_materialized_view_statement" => ("materializedView", Canonical(new object[] { name.Key, metadata.ViewColumns })),
                "create_function_statement" => ("function", Canonical(new object?[] { name.Key, metadata.RoutineParameters, metadata.ReturnType, metadata.ReturnColumns })),
                "create_procedure_statement" => ("procedure", Canonical(new object[] { name.Key, metadata.RoutineParameters })),
                _ => ("", "")
            };
            if (kind.Length > 0)
            {
                declarations.Add(new Declaration(
                    name.Name, kind, contract, statement.RawText.Trim(), statement.RawText, name.Key,
                    name.Schema.Length == 0 ? "" : $"{name.Schema}.{name.Name}"));
            }
        }

        return CreateModule(snapshot, "", "", [], declarations, snapshot.SourceText);
    }

    private static Module CreateModule(
        ZendetoProjectSourceSnapshot snapshot,
        string header,
        string imports,
        IReadOnlyList<ImportStatement> importStatements,
        IEnumerable<Declaration> declarations,
        string referenceText)
    {
        var importsHash = ClickHouseProjectCompiler.StableHash(imports);
        // The compiler tells symbols apart by name and kind only, so declarations sharing both
        // (overloads, extension methods on several receivers) become one symbol.
        var merged = declarations
            .GroupBy(declaration => $"{declaration.Name}\u001F{declaration.Kind}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Skip(1).Aggregate(group.First(), (left, right) => left with
            {
                Contract = left.Contract + "\n" + right.Contract,
                Body = left.Body + "\n" + right.Body,
                Text = left.Text + "\n" + right.Text
            }))
            .ToArray();
        var symbols = merged.Select(declaration =>
        {
            var prefix = $"{snapshot.ModuleName}\n{header}\n{declaration.Kind}\n";
            var bodyHash = ClickHouseProjectCompiler.StableHash(prefix + declaration.Body);
            return new ZendetoProjectSymbolSummary(
                snapshot.ModuleName,
                snapshot.RelativeSourcePath,
                declaration.Name,
                declaration.Kind,
                declaration.Kind is Macro or "value" or "typeAlias" or "columnRecipe" or "extension"
                    ? ZendetoProjectSymbolInvalidationClass.CompileTimeExpansion
                    : ZendetoProjectSymbolInvalidationClass.RuntimeContract,
                ClickHouseProjectCompiler.StableHash(prefix + declaration.Contract),
                bodyHash,
                ClickHouseProjectCompiler.StableHash(bodyHash + "\n" + importsHash));
        }).ToArray();
        return new Module(snapshot, importStatements, merged, symbols, importsHash, referenceText);
    }

    private static bool IsSql(ZendetoProjectSourceSnapshot snapshot)
        => string.Equals(Path.GetExtension(snapshot.RelativeSourcePath), ".sql", StringComparison.OrdinalIgnoreCase);

    private static string Slice(string text, SourceSpan span)
    {
        if (span.IsEmpty)
        {
            return text;
        }

        var start = Math.Clamp(span.Start.Offset, 0, text.Length);
        return text[start..Math.Clamp(span.End.Offset, start, text.Length)];
    }

    /// <summary>
    /// Canonical text of a syntax value: records as their type name and public properties in
    /// name order, lists in order, strings quoted; spans are left out. Reflection covers every
    /// node kind, so no field of a declaration can change without changing its text.
    /// </summary>
    private static string Canonical(object? value)
    {
        var builder = new StringBuilder();
        Append(builder, value);
        return builder.ToString();
    }

    private static void Append(StringBuilder builder, object? value)
    {
        switch (value)
        {
            case null:
                builder.Append('~');
                break;
            case string text:
                builder.Append('"').Append(text.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                break;
            case IConvertible:
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
            case IEnumerable items:
                builder.Append('[');
                foreach (var item in items)
                {
                    Append(builder, item);
                    builder.Append(',');
                }

                builder.Append(']');
                break;
            default:
                var type = value.GetType();
                builder.Append(type.Name).Append('(');
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                             .Where(property => property.PropertyType != typeof(SourceSpan) && property.GetIndexParameters().Length == 0)
                             .OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    builder.Append(property.Name).Append('=');
                    Append(builder, property.GetValue(value));
                    builder.Append(';');
                }

                builder.Append(')');
                break;
        }
    }

    private static bool NamesMatch(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Text is the declaration's source, searched for relation references. Key is a SQL
    /// declaration's qualified name, which import bindings of routines may use; Physical is the
    /// "schema.name" the compiler registers project-wide, empty without a schema.
    /// </summary>
    private sealed record Declaration(string Name, string Kind, string Contract, string Body, string Text, string Key = "", string Physical = "");

    private sealed record Module(
        ZendetoProjectSourceSnapshot Snapshot,
        IReadOnlyList<ImportStatement> Imports,
        IReadOnlyList<Declaration> Declarations,
        IReadOnlyList<ZendetoProjectSymbolSummary> Symbols,
        string ImportsHash,
        string ReferenceText);
}
