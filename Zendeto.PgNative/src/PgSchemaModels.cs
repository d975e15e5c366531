/*
 * Describes a PostgreSQL major version, whose feature flags compare only the major number, plus
 * type references and the columns that carry them.
 */
using System;

namespace Zendeto.PgNative
{
    public readonly record struct PostgresVersion(int Major)
    {
        public static PostgresVersion V16 { get; } = new(16);
        public static PostgresVersion V17 { get; } = new(17);
        public static PostgresVersion V18 { get; } = new(18);

        public bool SupportsJsonTable => Major >= 17;
        public bool SupportsReturningWith => Major >= 18;
        public bool SupportsWithoutOverlaps => Major >= 18;

        public static PostgresVersion Parse(string value)
        {
            // Strips whitespace and then any leading v or V, so " V17" parses as 17.
            var trimmed = value.Trim().TrimStart('v', 'V');
            // Anything that is still not a plain integer, such as "17.2", falls back to V18.
            return int.TryParse(trimmed, out var major) ? new PostgresVersion(major) : V18;
        }
    }

    public sealed record PgTypeRef(string SourceName, string SqlName, PgTypeFamily Family)
    {
        public string DisplayName => SourceName.ToUpperInvariant();
    }

    public sealed record PgColumn(string Name, PgTypeRef Type);
}
