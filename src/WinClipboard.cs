/*
 * Moves Unicode text between the program and the system clipboard. When the platform reports Unix,
 * both methods defer to the Windows Forms clipboard; otherwise they call the Win32 clipboard
 * functions directly. Each Win32 path opens the clipboard with the given owner window, does its
 * work inside a try block, and closes it in a finally block, so the clipboard is released on every
 * exit. Reading locks the clipboard's memory handle long enough to copy out a managed string,
 * while writing empties the clipboard and hands it a newly allocated global buffer.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Text data access in Windows Clipboard.
/// </summary>
public class Clipboard2 {
    /// <summary>
    /// SetLastError lets the thrown messages in SetClipboardText report Marshal.GetLastWin32Error
    /// after a failed open or empty.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    static extern IntPtr GetClipboardData(uint Format);

    [DllImport("user32.dll")]
    static extern IntPtr SetClipboardData(uint Format, IntPtr hData);

    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll")]
    static extern IntPtr GlobalLock(IntPtr hMem);

    /// <summary>
    /// Gets the Unicode text available in the clipboard.
    /// </summary>
    /// <param name="hWnd">Pointer to the owner window.</param>
    /// <returns>Clipboard text string or null if it is not available.</returns>
    public static string GetClipboardText(IntPtr hWnd)
    {
        const uint CF_UNICODETEXT = 13;

        IntPtr hMem = IntPtr.Zero, hData = IntPtr.Zero;

        if (Environment.OSVersion.Platform == PlatformID.Unix) {
            return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : null;
        }

        // A failed open returns null for reading, matching the "no text available" result.
        if (!OpenClipboard(hWnd)) {
            return null;
        }

        try {
            hData = GetClipboardData(CF_UNICODETEXT);

            if (hData == IntPtr.Zero) {
                return null;
            }

            hMem = GlobalLock(hData);

            // The string is copied into managed memory here, before the finally block unlocks the
            // handle and closes the clipboard.
            return System.Runtime.InteropServices.Marshal.PtrToStringUni(hMem);
        }
        finally {
            // Unlocks only when the lock succeeded, and passes the handle from GetClipboardData
            // rather than the locked pointer.
            if (hMem != IntPtr.Zero) {
                GlobalUnlock(hData);
            }

            CloseClipboard();
        }
    }

    /// <summary>
    /// Sets the unicode text in the clipboard.
    /// </summary>
    /// <param name="hWnd">Pointer to the owner window.</param>
    /// <param name="text">Text to place in the clipboard.</param>
    public static void SetClipboardText(IntPtr hWnd, string text)
    {
        const uint CF_UNICODETEXT = 13;
        IntPtr hMem;

        if (Environment.OSVersion.Platform == PlatformID.Unix) {
            if (string.IsNullOrEmpty(text)) {
                System.Windows.Forms.Clipboard.Clear();
            } else {
                System.Windows.Forms.Clipboard.SetText(text);
            }
            return;
        }

        if (!OpenClipboard(hWnd)) {
            throw new InvalidOperationException("Cannot open clipboard, error "
                + Marshal.GetLastWin32Error().ToString());
        }

        try {
            if (!EmptyClipboard()) {
                throw new InvalidOperationException("EmptyClipboard() failed, error "
                    + Marshal.GetLastWin32Error().ToString());
            }

            // A null text becomes an empty Unicode string, so the emptied clipboard still receives
            // a zero-length text entry.
            if (text == null) {
                text = "";
            }

            hMem = Marshal.StringToHGlobalUni(text);

            if (SetClipboardData(CF_UNICODETEXT, hMem) == IntPtr.Zero) {
                // On success the system owns the buffer and it must not be freed; it is released
                // here only because the hand-off failed.
                Marshal.FreeHGlobal(hMem);
                throw new InvalidOperationException("Cannot set clipboard data, error"
                    + Marshal.GetLastWin32Error().ToString());
            }
        }
        finally {
            CloseClipboard();
        }
    }

    public Clipboard2() {
    }

    /// <summary>
    /// Standard clipboard formats.
    /// </summary>
    private enum ClipboardFormat : uint {
        /// <summary>
        /// UnicodeText (13) is the same format as the CF_UNICODETEXT constant used by both methods.
        /// </summary>
        Text = 1u,
        Bitmap = 2u,
        MetaFilePicture = 3u,
        Sylk = 4u,
        Dif = 5u,
        Tiff = 6u,
        OemText = 7u,
        Dib = 8u,
        Palette = 9u,
        PenData = 10u,
        Riff = 11u,
        Wave = 12u,
        UnicodeText = 13u,
        EnhancedMetaFile = 14u,
        HDrop = 15u,
        Locale = 16u,
        DibV5 = 17u,
        OwnerDisplay = 128u,
        DspText = 129u,
        DspBitmap = 130u,
        DspMetafilePict = 131u,
        DspEnhMetafile = 142u,
    }
}
