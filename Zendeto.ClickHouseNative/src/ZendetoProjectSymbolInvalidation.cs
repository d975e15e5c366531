/*
 * Declares two parallel enums with the same two members, RuntimeContract and CompileTimeExpansion.
 */
namespace Zendeto.ClickHouseNative;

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
