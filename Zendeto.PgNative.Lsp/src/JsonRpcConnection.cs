using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// The LSP base protocol on a pair of streams that the caller owns: each message is a
/// "Content-Length: N" header with N in UTF-8 bytes, a blank line, then a JSON-RPC 2.0 body.
/// </summary>
internal sealed class JsonRpcConnection(Stream input, Stream output)
{
    private readonly byte[] _byte = new byte[1];

    /// <summary>
    /// Returns null at the end of the stream, also when it ends inside a message.
    /// </summary>
    public async Task<JsonObject?> ReadAsync()
    {
        int? length = null;
        while (true)
        {
            var line = await ReadHeaderLineAsync();
            if (line is null) return null;
            // The blank line ends the header; one before any Content-Length is skipped.
            if (line.Length == 0)
            {
                if (length is not null) break;
                continue;
            }

            // Other headers (Content-Type) are read past.
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line[(colon + 1)..].Trim(), CultureInfo.InvariantCulture);
        }

        var body = new byte[length.Value];
        if (await input.ReadAtLeastAsync(body, body.Length, throwOnEndOfStream: false) < body.Length) return null;
        return JsonNode.Parse(body) as JsonObject;
    }

    /// <summary>
    /// A response always carries "result", null included. The id is cloned because it is still
    /// attached to the request it came from.
    /// </summary>
    public Task ResponseAsync(JsonNode? id, JsonNode? result) =>
        WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result });

    public Task NotifyAsync(string method, JsonNode @params) =>
        WriteAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = @params });

    public Task ErrorAsync(JsonNode id, int code, string message) =>
        WriteAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        });

    private async Task WriteAsync(JsonObject message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        await output.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
        await output.WriteAsync(body);
        await output.FlushAsync();
    }

    /// <summary>
    /// Reads one CRLF- or LF-terminated header line; null when the stream ends first.
    /// </summary>
    private async Task<string?> ReadHeaderLineAsync()
    {
        var line = new StringBuilder();
        while (await input.ReadAsync(_byte) == 1)
        {
            if (_byte[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)_byte[0]);
        }

        return null;
    }
}
