/*
 * Declares three internal enumerations that name aggregate kinds, nullability states (unknown,
 * nullable, not null) and projection kinds; they hold no logic.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zendeto.ClickHouseNative;

internal enum ClickHouseRelAggregateKind
{
    Group,
    TypedGroup
}

internal enum ClickHouseRelNullability
{
    Unknown,
    Nullable,
    NotNull
}

internal enum ClickHouseRelProjectKind
{
    Project,
    TypedSelect,
    AddColumn,
    TypedAddColumn,
    RemoveColumn,
    TypedRemoveColumn,
    NativeArrayJoin
}
