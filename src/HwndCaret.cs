/*
 * Drives the Win32 system caret for a host control. It keeps the requested position, size and
 * style in fields and creates the real caret only while the caret is meant to be shown and the
 * control has focus or KeepAlive is set. GotFocus creates and shows the caret, and LostFocus
 * destroys it unless KeepAlive is set. Changing width, height or style destroys it and rebuilds it
 * at the stored position if the control is focused and the caret shown. Moves made while no real
 * caret exists are only recorded, then applied at the next creation.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

/// <summary>
/// Caret - standard windows caret.
/// </summary>
class Caret: ICaret
{
    Control mControl;
    int  mX = 0;
    int  mY = 0;
    int  mWidth = 0;
    int  mHeight = 0;
    bool mUseCharWidth      = false;
    bool mUseBlockCaret     = false;
    bool mKeepAlive         = false;
    /// <summary>
    /// True only between a CreateCaret call and the matching DestroyCaret; it guards every
    /// SetCaretPos and DestroyCaret call.
    /// </summary>
    bool mRealExists        = false;
    bool mHasFocus          = false;
    bool mShow              = false;
    /// <summary>
    /// Vertical offset added to mY when the system caret is positioned; it is nonzero only for the
    /// block caret.
    /// </summary>
    int  mImageTopSpace     = 0;

    [DllImport("User32")]
    extern static bool CreateCaret(IntPtr hWnd, IntPtr hbm, int nWidth, int nHeight);

    [DllImport("User32", SetLastError = true)]
    extern static bool ShowCaret(IntPtr hWnd);

    [DllImport("User32")]
    extern static bool DestroyCaret();

    [DllImport("User32")]
    extern static bool SetCaretPos(int x, int y);

    /// <summary>
    /// No system caret is created here even though mShow starts true; creation waits for GotFocus
    /// or KeepAlive.
    /// </summary>
    public Caret(IHostControl host, int x, int y)
    {
        mControl = host.Control;
        mControl.GotFocus += new EventHandler(OnGotFocus);
        mControl.LostFocus += new EventHandler(OnLostFocus);
        mX = x;
        mY = y;
        mImageTopSpace = 0;
        mShow = true;
    }

    public Caret(IHostControl host) : this(host, 0, 0)
    {
    }

    public bool IsVisible
    {
        get
        {
            return mShow;
        }
    }

    /// <summary>
    /// The size and style setters destroy the system caret and recreate it, because its size is
    /// fixed when it is created.
    /// </summary>
    public int Height
    {
        set
        {
            mHeight = value;
            RecreateCaret();
        }
        get
        {
            return mHeight;
        }
    }

    public int Width
    {
        set
        {
            mWidth = value;
            RecreateCaret();
        }
        get
        {
            return mWidth;
        }
    }

    public bool UseCharWidth
    {
        get
        {
            return mUseCharWidth;
        }
        set
        {
            mUseCharWidth = value;
            RecreateCaret();
        }
    }

    public bool UseBlockCaret
    {
        get
        {
            return mUseBlockCaret;
        }
        set
        {
            mUseBlockCaret = value;
            RecreateCaret();
        }
    }

    public void Show()
    {
        if (mShow) return;
        mShow = true;
        if (mHasFocus) RealShow();
    }

    public void Hide()
    {
        if (!mShow) return;
        mShow = false;
        if (mRealExists) 
        {
            DestroyCaret();
            mRealExists = false;
        }
    }

    public void MoveTo(int x, int y)
    {
        mX = x;
        mY = y;
        if (mRealExists)
            SetCaretPos(mX, mY + mImageTopSpace);
    }

    public void MoveToPoint(Point p)
    {
        MoveTo(p.X, p.Y);
    }

    public bool KeepAlive
    {
        get
        {
            return mKeepAlive;
        }
        set
        {
            mKeepAlive = value;
            // RealShow is called here without a focus check, so the caret can exist while the
            // control is unfocused, and OnLostFocus then leaves it in place.
            if (value)
            {
                if (mShow)
                    RealShow();
            }
            else
                if (!value)
                    if (!mHasFocus && mRealExists)
                    {
                        if (mRealExists) DestroyCaret();
                        mRealExists = false;
                    }
        }
    }

    /// <summary>
    /// Handles OnGotFocus event.
    /// </summary>
    void OnGotFocus(object sender, EventArgs e)
    {
        mHasFocus = true;
        if (mShow) RealShow();
    }

    /// <summary>
    /// Handles OnLostFocus event.
    /// </summary>
    void OnLostFocus(object sender, EventArgs e)
    {
        mHasFocus = false;
        if (!mKeepAlive)
        {
            if (mRealExists) DestroyCaret();
            mRealExists = false;
        }
    }

    /// <summary>
    /// RecreateCaret.
    /// </summary>
    void RecreateCaret()
    {
        if (mRealExists) DestroyCaret();
        mRealExists = false;
        if (mHasFocus && mShow) RealShow();
    }

    /// <summary>
    /// Creates the caret if needed and shows it.
    /// </summary>
    void RealShow()
    {
        bool wasExisting = mRealExists;
        if (!mRealExists)
        {
            int width = 0;
            // With width 0 and neither option set, 0 is passed to CreateCaret unchanged.
            if (mWidth != 0)
                width = mWidth;
            else
            if (mUseCharWidth || mUseBlockCaret)
            {
                using (Graphics g = Graphics.FromHwnd(mControl.Handle))
                {
                    SizeF sz = g.MeasureString(new string('O', 10), mControl.Font);
                    // Average glyph width: if ten 'O's measure 75.4 pixels, (int)75.4 / 10 gives
                    // 7, with integer division applied after the cast.
                    width = (int)sz.Width / 10;
                }
            }

            int height = mHeight;
            if (height == 0) height = mControl.Font.Height;
            // The block caret is a 2-pixel bar at the bottom of the line and ignores mHeight; with
            // a font height of 18, mImageTopSpace becomes 16.
            if (mUseBlockCaret)
            {
                height = 2;
                mImageTopSpace = mControl.Font.Height - height;
            }
            else
                mImageTopSpace = 0;

            CreateCaret(mControl.Handle, IntPtr.Zero, width, height);
            SetCaretPos(mX, mY + mImageTopSpace);
            mRealExists = true;
        }

        // If ShowCaret fails, the caret is destroyed and rebuilt once, but only when it existed
        // before this call. The retry starts with mRealExists false, so it cannot recurse again.
        if (!ShowCaret(mControl.Handle))
        {
            DestroyCaret();
            mRealExists = false;
            if (wasExisting) RealShow();
        }
    }
}
