/*
 * An Exception subclass that only passes its message to the base.
 */
using System;

public class InvalidPathException : Exception
{
    public InvalidPathException(string message) : base(message)
    {
    }
}
