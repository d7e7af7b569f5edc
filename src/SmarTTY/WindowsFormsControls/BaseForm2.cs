/*
 * Base form that measures the screen DPI scale once per process and offers helpers for modal
 * display, flat tool strips and double buffering.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

public class BaseForm2 : Form {
    // IsDpiScaled: the screen is scaled (DPI other than 96); DpiScale: the scale factor (DPI / 96) for X and Y.
    public static readonly bool IsDpiScaled;
    public static readonly SizeF DpiScale;

    static BaseForm2() {
        // A Graphics for the null window handle measures the screen. At 144 DPI both factors are
        // 1.5 and IsDpiScaled becomes true.
        using (var gr = Graphics.FromHwnd(IntPtr.Zero))
            DpiScale = new SizeF(gr.DpiX / 96F, gr.DpiY / 96F);
        IsDpiScaled = DpiScale.Width != 1F || DpiScale.Height != 1F;
    }

    public BaseForm2() {
        AutoScaleMode = AutoScaleMode.Font;
    }

    public DialogResult ShowModal() {
        var owner = Form.ActiveForm;
        // The active form becomes the owner unless there is none or it is this form itself.
        return owner != null && owner != this ? ShowDialog(owner) : ShowDialog();
    }

    public static void SetToolStripRenderer(ToolStrip ts, bool flat) {
        if (flat)
            ts.Renderer = new ToolStripProfessionalRenderer { RoundedEdges = false };
    }

    public static new void DoubleBuffered(Control c, bool on) {
        // Control.DoubleBuffered is protected, so it is set through reflection. This static method
        // hides the inherited member of the same name.
        typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, on, null);
    }
}

public class BaseContainerControl : UserControl {
}
