/*
 * Base class for raw queries whose rows are mapped by a subclass-supplied adapter delegate.
 */
using System;
using System.Data.Common;

namespace Elladex.Specifications;

public abstract class RawNpgsqlSpecificationWithResult<TResult>
    : RawNpgsqlSpecification,
    IRawNpgsqlSpecificationWithResult<TResult>
{
    public abstract Func<DbDataReader, TResult> DbAdapter { get; }
}
