/*
 * Stored in a terminal's Tag; NormalTabContext replaces its Channel when the session reconnects.
 */
namespace SmarTTY.GUI.Backend
{
    internal class TerminalTag
    {
        public Libssh2Channel Channel;
        public SessionWrapper Session;
    }
}
