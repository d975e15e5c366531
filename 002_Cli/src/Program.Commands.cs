using Zendeto.ClickHouseNative;
using Zendeto.Native.Core;

internal partial class Program
{
    internal static int Main(string[] args) => Run(args);

    private static int RunCommand(CliOptions options)
    {
        if (!options.Dialect.Equals("clickhouse", StringComparison.OrdinalIgnoreCase))
        {
            throw new CliUsageException($"Unsupported dialect '{options.Dialect}'. Expected 'clickhouse'.");
        }

        switch (options.Command.ToLowerInvariant())
        {
            case "capabilities":
                WriteTextOutput(Capabilities(options.ArtifactCapabilities), options.TargetPath);
                return 0;
            case "inspect-catalog":
                var catalogPath = options.CatalogPath ?? options.InputPath;
                WriteJson(CatalogSummary(catalogPath), options.OutputFormat, options.TargetPath);
                return File.Exists(catalogPath) ? 0 : 1;
            default:
                throw new CliUsageException($"Command '{options.Command}' is not available yet.");
        }
    }
}
