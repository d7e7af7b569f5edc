using System;
using System.Collections.Generic;

//A remote command running in the background
public interface IPipeSession : IDisposable
{
	//Waits for the command to exit
	bool WaitForExit(int timeout);

	//The exit code
	int ExitCode { get; }

	//stdout lines
	List<string> Lines { get; }

	//stderr
	string ErrorOutput { get; }
}
