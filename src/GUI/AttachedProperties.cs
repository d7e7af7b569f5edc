/*
 * Lets markup give a Border a Brush that replaces its background once the border loads. Setting
 * the value hooks the border's Loaded event, and the handler then reads the stored brush and
 * applies it only to a border with no visual parent, the root of its own visual tree.
 */
namespace SmarTTY.GUI
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public static class AttachedProperties
    {
        public static readonly DependencyProperty MenuPopupBackgroundOverride =
            DependencyProperty.RegisterAttached("MenuPopupBackgroundOverride", typeof(Brush), typeof(AttachedProperties),
                new FrameworkPropertyMetadata(null, MenuPopupBackgroundOverrideChanged));

        public static void SetMenuPopupBackgroundOverride(UIElement element, Brush value)
        {
            element.SetValue(MenuPopupBackgroundOverride, value);
        }

        public static Brush GetMenuPopupBackgroundOverride(UIElement element)
        {
            return (Brush)element.GetValue(MenuPopupBackgroundOverride);
        }

        private static void MenuPopupBackgroundOverrideChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var uie = d as Border;
            // Unhooking first keeps a single subscription when the value is changed more than
            // once.
            uie.Loaded -= HookedBorderLoaded;
            uie.Loaded += HookedBorderLoaded;
        }

        private static void HookedBorderLoaded(object sender, System.EventArgs e)
        {
            var border = sender as Border;

            if (border != null)
            {
                var value = GetMenuPopupBackgroundOverride(border);

                // A null brush leaves the existing background untouched.
                if (VisualTreeHelper.GetParent(border) == null &&
                    (value != null))
                {
                    border.Background = value;
                }
            }
        }
    }
}
