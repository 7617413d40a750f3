/*
 * Checks the raw-specification extension methods on DbContext against a live PostgreSQL server.
 * The tests cover row mapping, first-or-default, changed-row counts, cancellation, refusal of bad
 * input, the leading type-name comment on each statement, and connection handling. Each test
 * builds a fresh context through NewContext. TextSpecification carries any query, at most one
 * parameter and a replaceable row converter, so the tests can share it.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Elladex.Specifications.Tests;

public class RawSpecificationExtensionsTests
{
    // The test script starts a throwaway server and names it in this variable.
    private static DbContext NewContext() => new(new DbContextOptionsBuilder()
        .UseNpgsql(Environment.GetEnvironmentVariable("ELLADEX_CONNECTION_STRING")).Options);

    private sealed class TextSpecification : RawNpgsqlSpecificationWithResult<string>
    {
        // Without a parameter, Parameters stays null, as the base class allows.
        public TextSpecification(string query, NpgsqlParameter? parameter = null)
        {
            Query = query;
            if (parameter is not null)
                Parameters = [parameter];
        }

        public override string Query { get; }

        /// <summary>
        /// The default converter reads the first column as a string; the init accessor lets a test
        /// set it to null to reach the missing-converter check.
        /// </summary>
        public Func<DbDataReader, string> Adapter { get; init; } = reader => reader.GetString(0);

        public override Func<DbDataReader, string> DbAdapter => Adapter;
    }

    [Fact]
    public async Task ToListAsync_maps_every_row_in_order()
    {
        using var context = NewContext();
        // With last = 3 the series yields 1, 2, 3; the ::text cast lets the default converter's
        // GetString(0) read each value.
        var rows = await context.ToListAsync(new TextSpecification(
            "select g::text from generate_series(1, @last) g", new NpgsqlParameter("last", 3)));
        Assert.Equal(new[] { "1", "2", "3" }, rows);
    }

    [Fact]
    public async Task FirstOrDefaultAsync_maps_the_first_row_or_gives_default()
    {
        using var context = NewContext();
        const string query = "select g::text from generate_series(@first, 3) g";
        // With first = 2 the series is 2, 3, so the first row is "2"; with first = 4 the series is
        // empty and the string default, null, comes back.
        Assert.Equal("2", await context.FirstOrDefaultAsync(
            new TextSpecification(query, new NpgsqlParameter("first", 2))));
        Assert.Null(await context.FirstOrDefaultAsync(
            new TextSpecification(query, new NpgsqlParameter("first", 4))));
    }

    [Fact]
    public async Task ExecuteAsync_returns_the_changed_row_count()
    {
        using var context = NewContext();
        // A temporary table lives only as long as the session, so the connection stays open.
        await context.Database.OpenConnectionAsync();
        await context.ExecuteAsync(new TextSpecification("create temp table counted (n int)"));
        await context.ExecuteAsync(new TextSpecification(
            "insert into counted select generate_series(1, 5)"));
        // Of the values 1 to 5, only 4 and 5 exceed 3, so the update reports 2 changed rows.
        Assert.Equal(2, await context.ExecuteAsync(new TextSpecification(
            "update counted set n = 0 where n > @above", new NpgsqlParameter("above", 3))));
    }

    [Fact]
    public async Task A_cancelled_token_throws_before_any_validation()
    {
        using var context = NewContext();
        // The token is already cancelled, and the specification is null, which would otherwise
        // raise the empty-query error; getting OperationCanceledException shows cancellation is
        // checked first.
        var cancelled = new CancellationToken(canceled: true);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => context.ToListAsync<string>(null!, cancelled));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => context.FirstOrDefaultAsync<string>(null!, cancelled));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => context.ExecuteAsync(null!, cancelled));
    }

    [Fact]
    public async Task An_empty_query_or_a_missing_converter_is_refused()
    {
        using var context = NewContext();
        // A whitespace-only query counts as empty, just like a null specification, and must give
        // the same message.
        var blank = new TextSpecification(" ");
        // Only the two row-mapping calls are expected to refuse a specification without a
        // converter.
        var noAdapter = new TextSpecification("select 'x'") { Adapter = null! };
        foreach (var call in new Func<Task>[]
        {
            () => context.ToListAsync<string>(null!), () => context.ToListAsync(blank),
            () => context.FirstOrDefaultAsync<string>(null!), () => context.FirstOrDefaultAsync(blank),
            () => context.ExecuteAsync(null!), () => context.ExecuteAsync(blank),
        })
            Assert.Equal("Невозможно выполнить пустой запрос",
                (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message);
        Assert.Equal("Не реализован конвертер", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => context.ToListAsync(noAdapter))).Message);
        Assert.Equal("Не реализован конвертер", (await Assert.ThrowsAsync<InvalidOperationException>(
            () => context.FirstOrDefaultAsync(noAdapter))).Message);
    }

    [Fact]
    public async Task The_statement_begins_with_the_specification_type_name()
    {
        using var context = NewContext();
        // current_query() returns the text the server received, so the result shows the type-name
        // comment and CRLF placed before the query.
        const string expected = "-- TextSpecification\r\nselect current_query()";
        var query = new TextSpecification("select current_query()");
        Assert.Equal(expected, Assert.Single(await context.ToListAsync(query)));
        Assert.Equal(expected, await context.FirstOrDefaultAsync(query));

        // The connection is held open so the temp table survives from the create through the final
        // select.
        await context.Database.OpenConnectionAsync();
        await context.ExecuteAsync(new TextSpecification("create temp table sent (text text)"));
        // Storing current_query() during an insert records the statement as ExecuteAsync sent it,
        // so the following read checks that path's prefix too.
        await context.ExecuteAsync(new TextSpecification("insert into sent select current_query()"));
        Assert.Equal("-- TextSpecification\r\ninsert into sent select current_query()",
            await context.FirstOrDefaultAsync(new TextSpecification("select text from sent")));
    }

    [Fact]
    public async Task Only_a_connection_that_the_call_opened_is_closed()
    {
        using var context = NewContext();
        // This is the context's own connection, so its State shows what each call left behind.
        var connection = context.Database.GetDbConnection();
        var query = new TextSpecification("select 'x'");
        foreach (var call in new Func<Task>[]
        {
            () => context.ToListAsync(query),
            () => context.FirstOrDefaultAsync(query),
            () => context.ExecuteAsync(query),
        })
        {
            // The connection starts closed here, so the call opens it and must close it again.
            await call();
            Assert.Equal(ConnectionState.Closed, connection.State);
            await connection.OpenAsync();
            // After a manual open, the call must leave the connection open.
            await call();
            Assert.Equal(ConnectionState.Open, connection.State);
            // Closing restores the starting state for the next call in the loop.
            await connection.CloseAsync();
        }
    }
}
