/*
 * Builds bitmaps of the system error and warning icons on first access and keeps them in the
 * static fields for every later call.
 */
using System.Drawing;

namespace CodeEditPP.Properties
{
    /// <summary>The icons of the diagnostic markers.</summary>
    internal static class Resources
    {
        private static Image errorImage, warningImage;

        internal static Image error
        {
            get { return errorImage ?? (errorImage = SystemIcons.Error.ToBitmap()); }
        }

        internal static Image warning
        {
            get { return warningImage ?? (warningImage = SystemIcons.Warning.ToBitmap()); }
        }
    }
}
