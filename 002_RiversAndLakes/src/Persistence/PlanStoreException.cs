/*
 * A sealed, internal exception that carries a message and, optionally, the exception that caused
 * it.
 */
using System;

namespace RiversAndLakes.Persistence;

internal sealed class PlanStoreException : Exception
{
    internal PlanStoreException(string message) : base(message) { }
    internal PlanStoreException(string message, Exception inner) : base(message, inner) { }
}
