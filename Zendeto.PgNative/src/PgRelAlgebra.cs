/*
 * Enums for relational-algebra nodes: nullability, projection kinds with typed counterparts, and
 * grouping kinds.
 */
namespace Zendeto.PgNative;

internal enum PgRelNullability
{
    Unknown,
    Nullable,
    NotNull
}

internal enum PgRelProjectKind
{
    Project,
    TypedSelect,
    AddColumn,
    TypedAddColumn,
    RemoveColumn,
    TypedRemoveColumn
}

internal enum PgRelAggregateKind
{
    Group,
    TypedGroup
}
