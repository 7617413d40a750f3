/*
 * Runs a small PostgreSQL demo: it recreates a table, inserts three cities through InsertCity,
 * then reads them back through Cities both as a full list and as the first row. InsertCity only
 * runs a statement, while Cities also supplies a converter that turns each reader row into a City.
 */
using Elladex.Specifications;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System;
using System.Data.Common;

var connectionString = Environment.GetEnvironmentVariable("ELLADEX_CONNECTION_STRING")
    ?? throw new InvalidOperationException("Set ELLADEX_CONNECTION_STRING to a PostgreSQL server.");
using var context = new DbContext(new DbContextOptionsBuilder().UseNpgsql(connectionString).Options);

// Dropping and recreating the table on each run makes every run start from an empty table, so the
// serial ids restart at 1.
await context.Database.ExecuteSqlRawAsync(
    "drop table if exists example_cities; create table example_cities (id serial primary key, name text not null)");

foreach (var name in new[] { "Athens", "Thessaloniki", "Patras" })
    Console.WriteLine($"Inserted {await context.ExecuteAsync(new InsertCity(name))} row: {name}");

foreach (var city in await context.ToListAsync(new Cities()))
    Console.WriteLine($"Listed {city}");

// Because Cities orders by id and the table was just recreated, the first row is Athens with id 1.
Console.WriteLine($"First {await context.FirstOrDefaultAsync(new Cities())}");

public record City(int Id, string Name);

public sealed class InsertCity : RawNpgsqlSpecification
{
    public InsertCity(string name) => Parameters = [new NpgsqlParameter("name", name)];

    public override string Query => "insert into example_cities (name) values (@name)";
}

public sealed class Cities : RawNpgsqlSpecificationWithResult<City>
{
    public override string Query => "select id, name from example_cities order by id";

    /// <summary>
    /// Columns are read by position, so they must stay in the select's order: id first, then name.
    /// </summary>
    public override Func<DbDataReader, City> DbAdapter =>
        reader => new City(reader.GetInt32(0), reader.GetString(1));
}
