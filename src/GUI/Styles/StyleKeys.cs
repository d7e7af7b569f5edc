/*
 * Supplies fixed string keys for GUI style colors: text, tab background, hyperlinks, and dynamic
 * button hover and pressed states. The first two can be reassigned at runtime, while the rest are
 * read-only.
 */
namespace SmarTTY.GUI.Styles
{
    public static class StyleKeys
    {
        /// <summary>
        /// This key and ActiveTabBackground have setters, so a cached copy of the string would miss
        /// a later reassignment; read the property each time.
        /// </summary>
        public static string MainWindowText { get; set; } = "ActiveTextColor";
        public static string ActiveTabBackground { get; set; } = "ActiveColor";
        public static string HyperlinkColor { get; } = "HyperlinkColor";
        public static string ActiveHyperlinkColor { get; } = "ActiveHyperlinkColor";

        public static string DynamicButtonHoverBackground { get; } = "DynamicButtonHoverBackground";
        public static string DynamicButtonHoverBorder { get; } = "DynamicButtonHoverBorder";
        public static string DynamicButtonPressedBackground { get; } = "DynamicButtonPressedBackground";
        public static string DynamicButtonPressedBorder { get; } = "DynamicButtonPressedBorder";
    }
}
