/*
 * Extends the raw query contract with a delegate mapping reader rows to results.
 */
using System;
using System.Data.Common;

namespace Elladex.Specifications;

public interface IRawNpgsqlSpecificationWithResult<out TResult>
    : IRawNpgsqlSpecification
{
    Func<DbDataReader, TResult> DbAdapter { get; }
}
