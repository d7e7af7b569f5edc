/*
 * When this WPF host gains keyboard focus, it passes focus on to its WinForms child control, if it
 * has one.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace SmarTTY.GUI.Backend
{
    internal class WinFormsHostWrapper : WindowsFormsHost
    {
        protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusedChanged(e);
            if (e.NewValue is bool v && v && Child is Control ctrl)
            {
                ctrl.Focus();
            }
        }
    }
}
