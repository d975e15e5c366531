/*
 * Runs caller-supplied SQL as a bounded, read-only preview against PostgreSQL and returns its
 * column list plus up to a limit of rows as JSON. The limit is clamped, a connection is opened
 * from the project settings, and a transaction is made read-only with short timeouts before the
 * query runs. The query is wrapped in a subselect with a row limit, the column schema is read
 * once, and each row is then converted value by value through Value. Every exit path, whether it
 * returns or throws, rolls the transaction back.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using Npgsql;

namespace Zendeto.PgNative;

public sealed class PgDebugPreviewExecutor
{
  public async Task<PgDebugPreviewResult> ExecuteReadOnlyPreviewAsync(
    PgProjectSettings settings,
    string sql,
    int rowLimit,
    CancellationToken cancellationToken = default)
  {
    if (string.IsNullOrWhiteSpace(sql)) throw new InvalidOperationException("Debug preview SQL is empty.");
    // Keeps the limit between 1 and 500; for example, 0 becomes 1 and 1000 becomes 500.
    rowLimit = Math.Clamp(rowLimit, 1, 500);
    string connectionString = PgLiveSchemaReader.BuildConnectionString(settings);
    await using var connection = new NpgsqlConnection(connectionString);
    await connection.OpenAsync(cancellationToken);
    await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
    try
    {
      await using (var timeoutCommand = connection.CreateCommand())
      {
        timeoutCommand.Transaction = transaction;
        // These use "set local" and "set transaction", so they last only for this transaction and end
        // with the rollback below.
        timeoutCommand.CommandText = "set transaction read only; set local statement_timeout = '5000ms'; set local lock_timeout = '1000ms';";
        await timeoutCommand.ExecuteNonQueryAsync(cancellationToken);
      }

      await using var command = connection.CreateCommand();
      command.Transaction = transaction;
      // Fetches one row past the limit so truncation can be detected without counting the whole
      // result. For example, a limit of 500 asks for 501 rows, and a 501st row means the result
      // was cut off. The positional parameter sends the text as one statement, so the server
      // refuses any further statement in it.
      command.CommandText = $$"""
select * from (
{{sql.Trim().TrimEnd(';')}}
) as zendeto_debug_preview limit $1
""";
      command.Parameters.Add(new NpgsqlParameter { Value = rowLimit + 1 });
      var reader = await command.ExecuteReaderAsync(cancellationToken);
      // Column metadata is read before any row, so an empty result still reports its columns.
      var columns = Schema(reader);
      var rows = new JsonArray();
      await using (reader)
      {
        while (await reader.ReadAsync(cancellationToken))
        {
          // Reaching this point with the count already at the limit means the extra row exists.
          // The reader is closed first because the connection cannot run the rollback while a
          // reader is still open.
          if (rows.Count >= rowLimit)
          {
            await reader.DisposeAsync();
            await transaction.RollbackAsync(cancellationToken);
            // The final argument is true only on this path.
            return new PgDebugPreviewResult(columns, rows, true, rowLimit, true);
          }
          rows.Add(Row(reader));
        }
      }
      await transaction.RollbackAsync(cancellationToken);
      return new PgDebugPreviewResult(columns, rows, true, rowLimit, false);
    }
    catch
    {
      // Rolls back before rethrowing, so a failed query or conversion still ends the transaction.
      await transaction.RollbackAsync(cancellationToken);
      throw;
    }
  }

  private static IReadOnlyList<PgDebugPreviewColumn> Schema(DbDataReader reader)
  {
    // Unnamed columns get a one-based fallback name; for example, the first column becomes
    // column_1.
    return Enumerable.Range(0, reader.FieldCount)
      .Select(index => new PgDebugPreviewColumn(
        string.IsNullOrWhiteSpace(reader.GetName(index)) ? $"column_{index + 1}" : reader.GetName(index),
        NormalizePreviewTypeName(reader.GetDataTypeName(index))))
      .ToArray();
  }

  public static string NormalizePreviewTypeName(string dataTypeName) => PgTypes.Parse(dataTypeName).DisplayName;

  private static JsonObject Row(DbDataReader reader)
  {
    var row = new JsonObject();
    for (var index = 0; index < reader.FieldCount; index++)
    {
      // If two columns share a name, the later value overwrites the earlier one in the JSON
      // object, while Schema still lists both.
      var name = string.IsNullOrWhiteSpace(reader.GetName(index)) ? $"column_{index + 1}" : reader.GetName(index);
      row[name] = Value(reader.GetValue(index));
    }
    return row;
  }

  /// <summary>
  /// Dates and GUIDs become strings, with dates in round-trip "O" format. Any unmatched type is
  /// turned into text with the invariant culture.
  /// </summary>
  private static JsonNode? Value(object? value) => value switch
  {
    null or DBNull => null,
    bool boolean => JsonValue.Create(boolean),
    byte number => JsonValue.Create(number),
    short number => JsonValue.Create(number),
    int number => JsonValue.Create(number),
    long number => JsonValue.Create(number),
    float number => JsonValue.Create(number),
    double number => JsonValue.Create(number),
    decimal number => JsonValue.Create(number),
    DateTime date => JsonValue.Create(date.ToString("O")),
    DateTimeOffset date => JsonValue.Create(date.ToString("O")),
    Guid id => JsonValue.Create(id.ToString()),
    _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture))
  };
}
