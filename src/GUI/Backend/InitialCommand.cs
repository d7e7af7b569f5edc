/*
 * Read-only pair holding a command to run and whether that command should be echoed.
 */
namespace SmarTTY.GUI.Backend
{
    public struct InitialCommand
    {
        public readonly string Command;
        public readonly bool Echo;

        public InitialCommand(string initialCommand, bool echoInitialCommand)
        {
            Command = initialCommand;
            Echo = echoInitialCommand;
        }
    }
}
