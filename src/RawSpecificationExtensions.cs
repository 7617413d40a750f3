/*
 * Runs raw specifications on the connection behind an EF Core DbContext, either as mapped rows (a
 * list or the first row) or as a non-query returning a count. All three methods follow the same
 * path: check cancellation and the specification, build a text command prefixed with a SQL comment
 * naming the specification type, attach any parameters, open the connection only if it was closed,
 * execute, then close it only if it was opened here. The connection is shared with the context, so
 * its open state on return matches its state on entry.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Elladex.Specifications;

public static class RawSpecificationExtensions
{
    /// <summary>
    /// Reads every row in order and maps each through DbAdapter; a result set with no rows gives an
    /// empty list.
    /// </summary>
    public static async Task<List<TResult>> ToListAsync<TResult>(
        this DbContext context,
        IRawNpgsqlSpecificationWithResult<TResult> specification,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Taken before the null check, hence the null-conditional; a null specification reaches
        // the throw below anyway.
        var telemetryKey = specification?.GetType().Name;

        if (specification is null || string.IsNullOrWhiteSpace(specification.Query))
            throw new InvalidOperationException("Невозможно выполнить пустой запрос");

        if (specification.DbAdapter is null)
            throw new InvalidOperationException("Не реализован конвертер");

        // The command is created on the context's own connection, so no new connection is made;
        // only the command is disposed on exit.
        await using var command = context.Database.GetDbConnection().CreateCommand();

        // Prefixes the query with a SQL line comment naming the specification type, e.g. a class
        // OrdersByDate sends "-- OrdersByDate" followed by the query, so the sent text shows its
        // source.
        command.CommandText = $"-- {telemetryKey}\r\n{specification.Query}";
        command.CommandType = CommandType.Text;

        // A null or empty Parameters array adds nothing.
        if (specification.Parameters is { Length: > 0 })
            command.Parameters.AddRange(specification.Parameters);

        if (command.Connection is null)
            throw new InvalidOperationException("Объект соединения не найден");

        // Remembering the prior state means a connection the caller already opened is left open,
        // and only one opened here is closed in finally.
        var wasOpen = command.Connection.State == ConnectionState.Open;
        if (!wasOpen)
            await command.Connection.OpenAsync(ct);

        try
        {
            var results = new List<TResult>();

            // The reader is scoped to the try block, so it is disposed before finally closes the
            // connection.
            await using var reader = await command.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
                results.Add(specification.DbAdapter(reader));

            return results;
        }
        finally
        {
            if (!wasOpen)
                await command.Connection.CloseAsync();
        }
    }

    /// <summary>
    /// Reads at most the first row; with no rows the result stays default(TResult), e.g. null for a
    /// reference type or 0 for int.
    /// </summary>
    public static async Task<TResult?> FirstOrDefaultAsync<TResult>(
        this DbContext context,
        IRawNpgsqlSpecificationWithResult<TResult> specification,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var telemetryKey = specification?.GetType().Name;

        if (specification is null || string.IsNullOrWhiteSpace(specification.Query))
            throw new InvalidOperationException("Невозможно выполнить пустой запрос");

        if (specification.DbAdapter is null)
            throw new InvalidOperationException("Не реализован конвертер");

        await using var command = context.Database.GetDbConnection().CreateCommand();

        command.CommandText = $"-- {telemetryKey}\r\n{specification.Query}";
        command.CommandType = CommandType.Text;

        if (specification.Parameters is { Length: > 0 })
            command.Parameters.AddRange(specification.Parameters);

        if (command.Connection is null)
            throw new InvalidOperationException("Объект соединения не найден");

        var wasOpen = command.Connection.State == ConnectionState.Open;
        if (!wasOpen)
            await command.Connection.OpenAsync(ct);

        try
        {
            TResult? result = default;

            await using var reader = await command.ExecuteReaderAsync(ct);

            // Any further rows are never read.
            if (await reader.ReadAsync(ct))
                result = specification.DbAdapter(reader);

            return result;
        }
        finally
        {
            if (!wasOpen)
                await command.Connection.CloseAsync();
        }
    }

    /// <summary>
    /// Needs no DbAdapter, so it accepts the base specification and skips that check.
    /// </summary>
    public static async Task<int> ExecuteAsync(
        this DbContext context,
        IRawNpgsqlSpecification specification,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var telemetryKey = specification?.GetType().Name;

        if (specification is null || string.IsNullOrWhiteSpace(specification.Query))
            throw new InvalidOperationException("Невозможно выполнить пустой запрос");

        await using var command = context.Database.GetDbConnection().CreateCommand();

        command.CommandText = $"-- {telemetryKey}\r\n{specification.Query}";
        command.CommandType = CommandType.Text;

        if (specification.Parameters is { Length: > 0 })
            command.Parameters.AddRange(specification.Parameters);

        if (command.Connection is null)
            throw new InvalidOperationException("Объект соединения не найден");

        var wasOpen = command.Connection.State == ConnectionState.Open;
        if (!wasOpen)
            await command.Connection.OpenAsync(ct);

        try
        {
            // Returns the count reported by ExecuteNonQueryAsync, typically the number of rows
            // affected.
            return await command.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            if (!wasOpen)
                await command.Connection.CloseAsync();
        }
    }
}
