namespace SmarTTY.Properties
{
    // The images the main window's menus use (MainWindowController); the art is missing: blank 16x16 placeholders.
    internal static class Resources
    {
        static System.Drawing.Bitmap _CopyHS, _PasteHS, _add16, _delete16;
        internal static System.Drawing.Bitmap CopyHS => _CopyHS ?? (_CopyHS = new System.Drawing.Bitmap(16, 16));
        internal static System.Drawing.Bitmap PasteHS => _PasteHS ?? (_PasteHS = new System.Drawing.Bitmap(16, 16));
        internal static System.Drawing.Bitmap add16 => _add16 ?? (_add16 = new System.Drawing.Bitmap(16, 16));
        internal static System.Drawing.Bitmap delete16 => _delete16 ?? (_delete16 = new System.Drawing.Bitmap(16, 16));
    }
}
