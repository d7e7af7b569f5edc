using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace VisualTTY
{
    /// <summary>
    /// Terminal key layout
    /// </summary>
    public class TerminalKeyLayout
    {
        /// <summary>
        /// Layout name
        /// </summary>
        public string Name;

        /// <summary>
        /// Key map entries describing regular keys
        /// </summary>
        public List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Key map entries describing keys affected by AppCursorMode == true
        /// </summary>
        public List<Entry> AppModeCursorKeys = new List<Entry>();

        /// <summary>
        /// Key map entries describing keys affected by AppModeNumPad == true
        /// </summary>
        public List<Entry> AppModeNumPadKeys = new List<Entry>();

        /// <summary>
        /// List of keycodes treated as NumPad keys when the extended key flag is not set
        /// </summary>
        public List<Keys> NumPadKeyCodesNonExtended = new List<Keys>();

        /// <summary>
        /// List of keycodes treated as NumPad keys when the extended key flag is set
        /// </summary>
        public List<Keys> NumPadKeyCodesExtended = new List<Keys>();

        /// <summary>
        /// Key map layout item
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// This entry's keycode
            /// </summary>
            public Keys KeyCode;

            /// <summary>
            /// String to output when the key is pressed. Ex: "\x1b[0m"
            /// </summary>
            public string EscapeSequence;
        }
    }
}

/// <summary>
/// Maps a key code to the string sent for it, with app-mode tables overriding the normal one. Every
/// table is indexed by the low byte of the key code.
/// </summary>
internal class KeyTranslator
{
    /// <summary>
    /// Serves as both the index mask and the highest index, so each table has 256 slots. Masking
    /// strips modifier bits: Keys.Shift | Keys.A is 0x10041, and 0x10041 &amp; 0xFF is 0x41.
    /// </summary>
    const byte KEY_CODE_TABLE_SIZE = 0xFF;

    private readonly string[] m_normal = new string[KeyTranslator.KEY_CODE_TABLE_SIZE + 1];
    private readonly string[] m_cursorApp = new string[KeyTranslator.KEY_CODE_TABLE_SIZE + 1];
    private readonly string[] m_numpadApp = new string[KeyTranslator.KEY_CODE_TABLE_SIZE + 1];
    private readonly bool[] m_isNumPadNonExtKey = new bool[KeyTranslator.KEY_CODE_TABLE_SIZE + 1];
    private readonly bool[] m_isNumPadExtKey = new bool[KeyTranslator.KEY_CODE_TABLE_SIZE + 1];

    /// <summary>
    /// Loads the key map from resource XML
    /// </summary>
    public KeyTranslator()
    {
        // The name must match the embedded resource name exactly.
        Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream("VisualTTY.XTermKeys.xml");
        // When two entries share a low byte, the later one overwrites the earlier. Slots with no
        // entry stay null.
        VisualTTY.TerminalKeyLayout layout = (VisualTTY.TerminalKeyLayout)new XmlSerializer(typeof(VisualTTY.TerminalKeyLayout)).Deserialize(data);

        // Plug normal escape sequences into key -> string table
        foreach(VisualTTY.TerminalKeyLayout.Entry entry in layout.Entries)
            this.m_normal[(int)entry.KeyCode & KeyTranslator.KEY_CODE_TABLE_SIZE] = entry.EscapeSequence;

        // Plug App cursor mode strings into key -> string table
        foreach(VisualTTY.TerminalKeyLayout.Entry entry in layout.AppModeCursorKeys)
            this.m_cursorApp[(int)entry.KeyCode & KeyTranslator.KEY_CODE_TABLE_SIZE] = entry.EscapeSequence;

        // Plug App numpad mode strings into key -> string table
        foreach(VisualTTY.TerminalKeyLayout.Entry entry in layout.AppModeNumPadKeys)
            this.m_numpadApp[(int)entry.KeyCode & KeyTranslator.KEY_CODE_TABLE_SIZE] = entry.EscapeSequence;

        // A key code may appear in both lists. The extended flag decides which table IsNumPadKey
        // reads.
        foreach(Keys code in layout.NumPadKeyCodesNonExtended)
            this.m_isNumPadNonExtKey[(int)code & KeyTranslator.KEY_CODE_TABLE_SIZE] = true;

        foreach(Keys code in layout.NumPadKeyCodesExtended)
            this.m_isNumPadExtKey[(int)code & KeyTranslator.KEY_CODE_TABLE_SIZE] = true;
    }

    /// <summary>
    /// Returns whether the specified keyboard key is considered a NumPad key.
    /// </summary>
    /// <param name="key">Key to check</param>
    /// <param name="extended">Extended key flag from input (High bit of LPARAM for WM_KEY* events)</param>
    /// <returns>True if the specified key is a NumPad key</returns>
    public bool IsNumPadKey(Keys key, bool extended)
    {
        // Unlike GetEscapeSequence, this rejects out-of-range codes instead of masking them. A key
        // that still carries modifier bits is therefore never a NumPad key.
        if((uint)key > KeyTranslator.KEY_CODE_TABLE_SIZE)
            return false;

        if(extended)
            return this.m_isNumPadExtKey[(int)key];

        return this.m_isNumPadNonExtKey[(int)key];
    }

    /// <summary>
    /// Gets an escape sequence for a given key stroke
    /// </summary>
    /// <param name="key">Key</param>
    /// <param name="appNumPadMode">App numpad mode on</param>
    /// <param name="appCursorMode">App cursor mode on</param>
    /// <param name="shiftApplies">Shift key modifier applies to char generation</param>
    /// <returns>Escape sequence</returns>
    public string GetEscapeSequence(Keys key, bool appNumPadMode, bool appCursorMode, bool shiftApplies)
    {
        // Lookup order is app numpad (only when shiftApplies), then app cursor, then normal. A
        // null slot falls through to the next table.
        if(appNumPadMode && shiftApplies)
        {
            string appEscape = this.m_numpadApp[(int)key & KeyTranslator.KEY_CODE_TABLE_SIZE];
            if(appEscape != null)
                return appEscape;
        }

        if(appCursorMode)
        {
            string appEscape = this.m_cursorApp[(int)key & KeyTranslator.KEY_CODE_TABLE_SIZE];
            if(appEscape != null)
                return appEscape;
        }

        // Returns null when the key has no normal entry. Modifier bits are masked away here, so
        // Shift+A reads the same slot as A.
        return this.m_normal[(int)key & KeyTranslator.KEY_CODE_TABLE_SIZE];
    }
}
