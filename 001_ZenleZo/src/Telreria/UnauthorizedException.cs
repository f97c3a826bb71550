/*
 * Exception type with the three usual constructors, forwarding message and inner exception to
 * Exception.
 */
using System;

namespace Telreria;

public class UnauthorizedException : Exception
{
    public UnauthorizedException() { }

    public UnauthorizedException(string message)
        : base(message) { }

    public UnauthorizedException(string message, Exception inner)
        : base(message, inner) { }
}
