/*
 * Base class: subclasses supply the query text and may set parameters.
 */
using Npgsql;

namespace Elladex.Specifications;

public abstract class RawNpgsqlSpecification : IRawNpgsqlSpecification
{
    public abstract string Query { get; }

    public virtual NpgsqlParameter[] Parameters { get; protected set; }
}
