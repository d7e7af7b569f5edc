/*
 * Keeps a list of editor commands and an index from key chord to command, so a key press or a name
 * can be resolved to a command. The constructor copies the given commands and indexes each one
 * that has a Shortcut. KeyChord compares by key and modifiers, so a chord built fresh from a
 * KeyEventArgs finds the stored entry. TryParse and ToString convert chords to and from text such
 * as "Control + Shift + D9".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

public class CommandRegistry
{
    public CommandRegistry(IEnumerable<EditorCommand> comands)
    {
        commands.AddRange(comands);
        foreach (EditorCommand command in commands)
        {
            // Indexing is done by assignment, so when two commands have equal chords the later one
            // replaces the earlier in CommandsByKey. Both remain findable by name.
            if (command.Shortcut != null)
                CommandsByKey[command.Shortcut] = command;
        }
    }

    public CommandRegistry()
        :this(DefaultCommands.All)
    {
    }

    private List<EditorCommand> commands = new List<EditorCommand>();
    public Dictionary<KeyChord, EditorCommand> CommandsByKey = new
        Dictionary<KeyChord, EditorCommand>();

    /// <summary>
    /// Scans linearly and returns the first command whose name is equal; an unknown name throws
    /// instead of returning null.
    /// </summary>
    public EditorCommand GetCommand(string name)
    {
        foreach(EditorCommand cmd in commands)
        {
            if (cmd.Name == name)
                return cmd;
        }
        throw new InvalidOperationException("Command " + name + " not found");
    }

    public abstract class EditorCommand
    {
        public EditorCommand(string name, string description)
        {
            this.Name = name;
            this.Label = description;
            this.Shortcut = null;
        }

        public abstract void Execute(object obj);

        public string Name;
        public string Label;

        public KeyChord Shortcut;
        public override string ToString()
        {
 	        return Label;
        }
    }

    public class KeyChord
    {
        public Keys Key;
        public bool Control;
        public bool Alt;
        public bool Shift;
        /// <summary>
        /// Every modifier must match exactly, so a Control+Shift+D9 press does not match a chord
        /// for Control+D9.
        /// </summary>
        public bool Matches(KeyEventArgs e)
        {
            if (e.Alt != Alt)
                return false;
            if (e.Control != Control)
                return false;
            if (e.Shift != Shift)
                return false;
            return e.KeyCode == Key;
        }

        public KeyChord(KeyEventArgs e)
        {
            Control = e.Control;
            Alt = e.Alt;
            Shift = e.Shift;
            Key = e.KeyCode;
        }

        public KeyChord()
        {
        }

        public override int GetHashCode()
        {
            // Hashes the same four fields that Equals compares, so equal chords always hash alike
            // and can serve as keys in CommandsByKey.
            return string.Format("{0}{1}{2}{3}", Key, Control, Alt, Shift).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is KeyChord))
                return false;

            KeyChord other = (KeyChord)obj;
            return other.Alt == Alt
                && other.Control == Control
                && other.Shift == Shift
                && other.Key == Key;
        }

        public static bool TryParse(string stringName, out KeyChord result)
        {
            result = new KeyChord();
            try
            {
                bool control = false, alt = false, shift = false;
                Keys key = Keys.None;
                KeysConverter converter = new KeysConverter();
                // Splitting on '+' and space turns "Control + Shift + D9" into Control, Shift and
                // D9. Any part that is not a modifier name is converted as a key, so when there
                // are several such parts the last one wins.
                foreach (string part in stringName.Split(new char[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part == "Control")
                        control = true;
                    else if (part == "Alt")
                        alt = true;
                    else if (part == "Shift")
                        shift = true;
                    else
                        key = (Keys)converter.ConvertFromString(part);
                }
                // A string with modifiers only, such as "Control + Alt", leaves key at None and is
                // rejected.
                if (key == Keys.None) // no keyCode specified
                    return false;
                result = new KeyChord
                {
                    Control = control,
                    Alt = alt,
                    Shift = shift,
                    Key = key
                };
                return true;
            }
            catch (Exception)
            {
                // A null string, or a part KeysConverter cannot parse, ends here, and result stays
                // a blank chord.
                return false;
            }
        }

        public override string ToString()
        {
            // Builds the same "Control + " separator layout that TryParse splits on.
            KeysConverter converter = new KeysConverter();
            string result = "";
            if (Control)
                result += "Control + ";
            if (Alt)
                result += "Alt + ";
            if (Shift)
                result += "Shift + ";
            return result + converter.ConvertToString(Key);
        }
    }
}
