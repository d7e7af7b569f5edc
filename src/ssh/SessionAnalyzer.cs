using System;

public class SessionAnalyzer : IDisposable
{
    public void Dispose()
    {
    }
}
