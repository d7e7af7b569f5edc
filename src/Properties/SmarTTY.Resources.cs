namespace SmarTTY.Properties
{
    // The images the main window's menus use (MainWindowController): the placeholders of the program's resources
    internal static class Resources
    {
        /// <summary>
        /// Each property forwards to the VisualTTY resource of the same name; this class stores no
        /// image of its own.
        /// </summary>
        internal static System.Drawing.Bitmap CopyHS => VisualTTY.Properties.Resources.CopyHS;
        internal static System.Drawing.Bitmap PasteHS => VisualTTY.Properties.Resources.PasteHS;
        internal static System.Drawing.Bitmap add16 => VisualTTY.Properties.Resources.add16;
        internal static System.Drawing.Bitmap delete16 => VisualTTY.Properties.Resources.delete16;
    }
}
