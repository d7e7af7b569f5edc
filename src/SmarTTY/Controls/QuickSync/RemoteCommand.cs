/// <summary>
/// Represents work to run on the remote host, either a single command line or a script given as raw
/// bytes, and ToString describes each kind as text.
/// </summary>
public abstract class RemoteAction
{
    public class RemoteCommand : RemoteAction
    {
        public readonly string Command;

        public RemoteCommand(string command)
        {
            Command = command;
        }

        public override string ToString() => "Running remote command: " + Command;
    }

    public class RemoteScript : RemoteAction
    {
        public readonly byte[] Script;

        public RemoteScript(byte[] script)
        {
            Script = script;
        }

        /// <summary>
        /// The script bytes are decoded as UTF-8 and placed after a newline.
        /// </summary>
        public override string ToString() => "Running remote script\n" + System.Text.Encoding.UTF8.GetString(Script);
    }
}
