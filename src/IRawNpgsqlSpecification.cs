/*
 * Contract for a raw SQL query text plus its optional Npgsql parameters.
 */
using Npgsql;

namespace Elladex.Specifications;

public interface IRawNpgsqlSpecification
{
    string Query { get; }
    NpgsqlParameter[]? Parameters { get; }
}
