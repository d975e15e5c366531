using System.Text.Json;

namespace Zendeto.PgNative;

/// <summary>
/// Separates dependencies needed at run time from ones expanded at compile time.
/// </summary>
public enum ZendetoProjectDependencyKind
{
    RuntimeContract,
    CompileTimeExpansion
}

public enum ZendetoProjectSymbolInvalidationClass
{
    RuntimeContract,
    CompileTimeExpansion
}
