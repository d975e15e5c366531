using System.Text.Json;
using System.Text.Json.Nodes;
using Zendeto.Native.Core;
using Zendeto.PgNative;

internal sealed partial class NativeLspServer
{
    /// <summary>
    /// zendeto/buildProject: compiles the workspace project as the CLI's compile does, from
    /// project.json's input folder into its output folder, and answers the modules written and the
    /// diagnostics. A project that cannot be read is answered too, with ok false and the reason.
    /// </summary>
    private async Task BuildProjectAsync(JsonRpcConnection rpc, JsonNode? id)
    {
        JsonObject answer;
        try
        {
            var result = PgProjectCompiler.CompileDirectory(options.WorkspaceRoot, explicitVersion: new PostgresVersion(options.TargetDialectVersion));
            answer = new JsonObject
            {
                ["ok"] = result.Diagnostics.All(diagnostic => diagnostic.Severity != DiagnosticSeverity.Error),
                ["outputRoot"] = result.OutputRoot,
                ["modules"] = new JsonArray(result.Modules
                    .Select(module => (JsonNode)new JsonObject { ["sourcePath"] = module.SourcePath, ["outputPath"] = module.OutputPath })
                    .ToArray()),
                ["diagnostics"] = new JsonArray(result.Diagnostics.Select(diagnostic => (JsonNode)DiagnosticJson(diagnostic)).ToArray())
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            answer = new JsonObject { ["ok"] = false, ["message"] = ex.Message, ["modules"] = new JsonArray(), ["diagnostics"] = new JsonArray() };
        }

        await rpc.ResponseAsync(id, answer);
    }
}
