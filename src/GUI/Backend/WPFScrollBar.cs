/*
 * Adapts a WPF scroll bar to IProgressGauge so text controls can drive it. Limits maps a TextSpan
 * onto Minimum, Maximum and viewport size. Gauge reads of Value are marshalled to the UI thread,
 * and every value change is forwarded as the gauge's ValueChanged event.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using SmarTTY;

namespace SmarTTY.GUI.Backend
{
    internal class WPFScrollBar : ScrollBar, IProgressGauge, IDisposable
    {
        public WPFScrollBar()
        {
            // The style is looked up by resource key, so it follows whichever loaded dictionary
            // defines it.
            this.SetResourceReference(FrameworkElement.StyleProperty, "MainWindowScrollBar");
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            try
            {
                // Integer division: a standard wheel notch of 120 scrolls 3 units, and deltas
                // under 40 scroll none. Exceptions from setting Value are swallowed.
                this.Value -= e.Delta / 40;
                e.Handled = true;
            }
            catch { }

            base.OnMouseWheel(e);
        }

        public bool Visible
        {
            get => Visibility == Visibility.Visible;
            set
            {
                Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        int IProgressGauge.Maximum => (int)Maximum;

        int IProgressGauge.Value
        {
            get
            {
                // Off the UI thread the value is read through a synchronous Dispatcher.Invoke.
                return Dispatcher.Thread == Thread.CurrentThread ? ((int)Value) : (int)Dispatcher.Invoke(new Func<double>(() => Value));
            }
            set
            {
                Value = value;
            }
        }

        int IProgressGauge.Width => 0;

        int IProgressGauge.Height => 0;

        public TextSpan Limits
        {
            get => new TextSpan
            {
                End = (int)this.Maximum,
                Line = (int)ViewportSize,
                Start = (int)this.Minimum,
            };

            set
            {
                Maximum = value.End;
                Minimum = value.Start;

                if (value.Line > value.Length)
                    value.Line = value.Length;

                LargeChange = ViewportSize = value.Line;
            }
        }

        event EventHandler _ValueChanged;
        event EventHandler IProgressGauge.ValueChanged { add { _ValueChanged += value; } remove { _ValueChanged -= value; } }

        /// <summary>
        /// Base handling runs first, then gauge subscribers are told of every change, including
        /// ones made through the interface setter.
        /// </summary>
        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            _ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
        }

        public void Register(ReadonlyTextBrowser readonlyTextBrowser, System.Windows.Forms.DockStyle right)
        {
        }
    }
}
