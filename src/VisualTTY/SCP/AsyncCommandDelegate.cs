//Starts a remote command; job receives the running command (SessionWrapper.ExecuteAsyncCommand)
public delegate void AsyncCommandDelegate(string command, string args, ref IPipeSession job);
