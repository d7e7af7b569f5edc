/*
 * Pairs a sync warning with an optional exception and renders both as one line of text.
 */
using System;

public class SyncError
{
    public SyncWarning Warning;
    public Exception Cause;

    public override string ToString()
    {
        var s = Warning.ToString();
        if (Cause != null)
            s += ": " + Cause.Message;
        return s;
    }
}
