/*
 * Declares an element that can be asked to close, and the icon kinds that ITabContext.Icon
 * reports.
 */
namespace SmarTTY.GUI.Backend
{
    public interface ICloseableElement
    {
        void Close();
    }

    public enum IconType
    {
        Add,
        AddVirtual,
        Open,
        New,
        Terminal,
        VirtualTerminal,
        Editor,
    }
}
