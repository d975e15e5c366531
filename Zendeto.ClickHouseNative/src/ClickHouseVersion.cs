/*
 * Holds a ClickHouse major.minor version, parses it from text such as "v24.8" and writes it back
 * as "Major.Minor".
 */
namespace Zendeto.ClickHouseNative;

public readonly record struct ClickHouseVersion(int Major, int Minor)
{
    public static ClickHouseVersion V24_8 { get; } = new(24, 8);

    public bool SupportsJsonTable => Major >= 17;

    public static ClickHouseVersion Parse(string value)
    {
        var parts = value.Trim().TrimStart('v', 'V').Split('.');
        // A missing minor becomes 0 and parts after the second are ignored, so "V24" gives 24.0
        // and "24.8.3" gives 24.8; "24.x" throws.
        return int.TryParse(parts[0], out var major) && (parts.Length == 1 || int.TryParse(parts[1], out _))
            ? new ClickHouseVersion(major, parts.Length > 1 ? int.Parse(parts[1]) : 0)
            : throw new InvalidOperationException($"Invalid ClickHouse version '{value}'. Expected a version such as 24.8.");
    }

    public override string ToString() => $"{Major}.{Minor}";
}
