/*
 * Checks preview SQL before any run and turns ClickHouse type names into the display form from
 * ClickHouseTypes.Parse.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Zendeto.Native.Core;

namespace Zendeto.ClickHouseNative;

public sealed class ClickHouseDebugPreviewExecutor
{
    public async Task<ClickHouseDebugPreviewResult> ExecuteReadOnlyPreviewAsync(
        ClickHouseProjectSettings settings,
        string sql,
        int rowLimit,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only SQL fails here with InvalidOperationException; because
        // the method is async, the returned task carries the exception rather than the call
        // throwing it.
        if (string.IsNullOrWhiteSpace(sql))
        {
            throw new InvalidOperationException("Debug preview SQL is empty.");
        }

        await Task.Yield();
        throw new NotSupportedException(
            "ClickHouse live debug preview is not implemented in the native C# prototype. " +
            "Use compile, inspect-sql, reverse, or the Scala live debugger lane for execution evidence.");
    }

    public static string NormalizePreviewTypeName(string dataTypeName)
    {
        // Sends the name through the ClickHouseTypes parser so callers get its DisplayName rather
        // than the raw input text.
        return ClickHouseTypes.Parse(dataTypeName).DisplayName;
    }
}
