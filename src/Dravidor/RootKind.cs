/*
 * Holds a choice between automatic detection, Unix and Windows.
 */
namespace Dravidor
{
    public enum RootKind { Autodetect, Unix, Windows }
}
