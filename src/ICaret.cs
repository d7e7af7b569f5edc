using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>A control that hosts a caret.</summary>
public interface IHostControl
{
    Control Control { get; }
}

/// <summary>A text caret (Caret: the Win32 one; SoftCaret: the managed one used on Unix).</summary>
public interface ICaret
{
    bool IsVisible { get; }
    int Width { get; set; }
    int Height { get; set; }
    bool UseCharWidth { get; set; }
    bool UseBlockCaret { get; set; }
    bool KeepAlive { get; set; }
    void Show();
    void Hide();
    void MoveTo(int x, int y);
    void MoveToPoint(Point p);
}

/// <summary>
/// SoftCaret - the caret drawn as a small blinking child control, for platforms without the Win32 caret API.
/// </summary>
class SoftCaret : ICaret
{
    Control mControl;
    Control mBox = new Control();
    Timer mBlink = new Timer();
    Point mLocation;
    int mWidth, mHeight;
    bool mUseCharWidth, mUseBlockCaret, mKeepAlive, mHasFocus, mShow = true;

    /// <summary>
    /// The caret box is added as a child of the host, and disabled so that it takes no mouse input
    /// or focus.
    /// </summary>
    public SoftCaret(IHostControl host)
    {
        mControl = host.Control;
        mBox.Enabled = false;
        mBox.Visible = false;
        mControl.Controls.Add(mBox);
        mControl.GotFocus += delegate { mHasFocus = true; Update(); };
        mControl.LostFocus += delegate { mHasFocus = false; Update(); };
        // The blink timer is disposed together with the host control.
        mControl.Disposed += delegate { mBlink.Dispose(); };
        // Falls back to 500 ms when the system reports no positive blink time.
        mBlink.Interval = SystemInformation.CaretBlinkTime > 0 ? SystemInformation.CaretBlinkTime : 500;
        mBlink.Tick += delegate { mBox.Visible = !mBox.Visible; };
    }

    public bool IsVisible { get { return mShow; } }
    public int Width { get { return mWidth; } set { mWidth = value; Update(); } }
    public int Height { get { return mHeight; } set { mHeight = value; Update(); } }
    public bool UseCharWidth { get { return mUseCharWidth; } set { mUseCharWidth = value; Update(); } }
    public bool UseBlockCaret { get { return mUseBlockCaret; } set { mUseBlockCaret = value; Update(); } }
    public bool KeepAlive { get { return mKeepAlive; } set { mKeepAlive = value; Update(); } }

    public void Show()
    {
        mShow = true;
        Update();
    }

    public void Hide()
    {
        mShow = false;
        Update();
    }

    public void MoveTo(int x, int y)
    {
        mLocation = new Point(x, y);
        Update();
    }

    public void MoveToPoint(Point p)
    {
        MoveTo(p.X, p.Y);
    }

    /// <summary>
    /// Every state change stops the timer and rebuilds the box. The caret shows only while shown,
    /// with the host focused or KeepAlive set, and the host not disposed.
    /// </summary>
    void Update()
    {
        // Stopping first keeps a pending tick from making a hidden caret visible again.
        mBlink.Stop();
        if (!mShow || !(mHasFocus || mKeepAlive) || mControl.IsDisposed)
        {
            mBox.Visible = false;
            return;
        }
        // The default width is 2 px. The character width is measured over ten 'O's and divided, so
        // a 73 px run gives 7.
        int width = mWidth != 0 ? mWidth : 2;
        if (mWidth == 0 && (mUseCharWidth || mUseBlockCaret))
        {
            using (Graphics g = mControl.CreateGraphics())
                width = (int)g.MeasureString(new string('O', 10), mControl.Font).Width / 10;
        }
        int height = mHeight != 0 ? mHeight : mControl.Font.Height;
        int top = mLocation.Y;
        if (mUseBlockCaret)
        {
            // The block caret becomes a 2 px bar at the bottom of the line: height 16 at y 40
            // gives top 54, height 2.
            top += height - 2;
            height = 2;
        }
        mBox.BackColor = mControl.ForeColor;
        mBox.SetBounds(mLocation.X, top, width, height);
        mBox.Visible = true;
        // Keeps the caret drawn above any other child controls of the host.
        mBox.BringToFront();
        mBlink.Start();
    }
}
