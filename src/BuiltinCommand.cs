/*
 * Defines the editor's stock command set as one static list. Each entry pairs a unique name, a
 * label returned by ToString and a delegate run against a CodeEditor2, and every entry carries a
 * key chord. CommandRegistry's parameterless constructor indexes this list by chord, so a matching
 * key press ends in DelegateCommand.Execute, which casts its argument and calls the stored
 * delegate. The bracket commands differ only in the token their predicate accepts and in two
 * FindNext flags, and each go command is paired with a select command whose chord adds Shift.
 */
using System.Collections.Generic;
using System.Windows.Forms;

public class DefaultCommands
{
    /// <summary>
    /// Every registry built from this static list shares the same command and chord instances. A
    /// chord must not be changed after a registry has indexed it, because its hash is derived from
    /// its fields.
    /// </summary>
    static public List<CommandRegistry.EditorCommand> All = new List<CommandRegistry.EditorCommand>()
    { 
        new DelegateCommand
            (
                "RetokenizeDocument",
                "Rebuild token pairing",
                delegate(CodeEditor2 area) { area.Rescan(); })
            { Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Key = Keys.R
                }
            },
        new DelegateCommand
            (
                "GoToOpeningRoundBracket",
                "Go to next '('",
                delegate(CodeEditor2 area) 
                {
                    // Opening-bracket commands pass true as the first FindNext argument and
                    // closing ones pass false. The predicate accepts only the exact one-character
                    // string, so a candidate such as "((" does not match.
                    area.FindNext(true, false, false, b => b == "(");
                })
            {
                // D9 is the digit 9 key, which carries '(' on a US layout. The chord compares key
                // codes, so it fires no matter what character the layout puts on that key.
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Key = Keys.D9
                }
            },
        new DelegateCommand
            (
                "SelectToOpeningRoundBracket",
                "Select to next '('",
                delegate(CodeEditor2 area)
                {
                    // Same search as the go command above, but with the third argument set to
                    // true; that argument is the only difference in every go/select pair in this
                    // list.
                    area.FindNext(true, false, true, b => b == "(");
                })
            {
                // Shift keeps this chord apart from Control+9. KeyChord.Matches requires every
                // modifier to be equal, so neither chord triggers the other.
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Key = Keys.D9
                }
            },
        new DelegateCommand
            (
                "GoToClosingRoundBracket",
                "Go to next ')'",
                delegate(CodeEditor2 area) 
                {
                    // Closing brackets pass false as the first argument; the second argument is
                    // false in every command here.
                    area.FindNext(false, false, false, b => b== ")");
                })
            {
                // D0 carries ')' on a US layout, mirroring the D9 binding for '('.
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Key = Keys.D0
                }
            },
        new DelegateCommand
            (
                "SelectToClosingRoundBracket",
                "Select to next ')'",
                delegate(CodeEditor2 area)
                {
                    area.FindNext(false, false, true, b => b == ")");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Key = Keys.D0
                }
            },
        new DelegateCommand
            (
                "GoToOpeningCurlyBracket",
                "Go to next '{'",
                delegate(CodeEditor2 area) 
                {
                    area.FindNext(true, false, false, b => b == "{");
                })
            {
                // Curly and square brackets share the OemOpenBrackets and OemCloseBrackets keys,
                // and Alt is what separates them: Control+Alt+[ is for '{' here, while Control+[
                // is for '['.
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Alt = true,
                    Key = Keys.OemOpenBrackets
                }
            },
        new DelegateCommand
            (
                "SelectToOpeningCurlyBracket",
                "Select to next '{'",
                delegate(CodeEditor2 area) 
                {
                    area.FindNext(true, false, true, b => b == "{");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Alt = true,
                    Key = Keys.OemOpenBrackets
                }
            },
        new DelegateCommand
            (
                "GoToClosingCurlyBracket",
                "Go to next '}'",
                delegate(CodeEditor2 area)
                {
                    area.FindNext(false, false, false, b => b == "}");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Alt = true,
                    Key = Keys.OemCloseBrackets
                }
            },
        new DelegateCommand
            (
                "SelectToClosingCurlyBracket",
                "Select to next '}'",
                delegate(CodeEditor2 area) 
                {
                    area.FindNext(false, false, true, b => b == "}");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Alt = true,
                    Key = Keys.OemCloseBrackets
                }
            },
        new DelegateCommand
            (
                "GoToOpeningSquareBracket",
                "Go to next '['",
                delegate(CodeEditor2 area) 
                {
                    area.FindNext(true, false, false, b => b == "[");
                })
            {
                // Without Alt this chord belongs to the square-bracket command, the counterpart of
                // the Control+Alt chord used for '{'.
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Key = Keys.OemOpenBrackets
                }
            },
        new DelegateCommand
            (
                "SelectToOpeningSquareBracket",
                "Select to next '['",
                delegate(CodeEditor2 area)
                {
                    area.FindNext(true, false, true, b => b == "[");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Key = Keys.OemOpenBrackets
                }
            },
        new DelegateCommand
            (
                "GoToClosingSquareBracket",
                "Go to next ']'",
                delegate(CodeEditor2 area)
                {
                    area.FindNext(false, false, false, b => b == "]");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Key = Keys.OemCloseBrackets
                }
            },
        new DelegateCommand
            (
                "SelectToClosingSquareBracket",
                "Select to next ']'",
                delegate(CodeEditor2 area)
                {
                    area.FindNext(false, false, true, b => b == "]");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Key = Keys.OemCloseBrackets
                }
            },
        new DelegateCommand
            (
                "GoToOpeningAngularBracket",
                "Go to next '<'",   
                delegate(CodeEditor2 area)
                {
                    area.FindNext(true, false, false, b => b == "<");
                })
            {
                // Oemcomma and OemPeriod carry '<' and '>' on a US layout, so the angle-bracket
                // chords follow the same pattern as the round ones.
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Key = Keys.Oemcomma
                }
            },
        new DelegateCommand
            (
                "SelectToOpeningAngularBracket",
                "Select to next '<'",
                delegate(CodeEditor2 area)
                {
                    area.FindNext(true, false, true, b => b == "<");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Key = Keys.Oemcomma
                }
            },
        new DelegateCommand
            (
                "GoToClosingAngularBracket",
                "Go to next '>'",   
                delegate(CodeEditor2 area) 
                {
                    area.FindNext(false, false, false, b => b == ">");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Key = Keys.OemPeriod
                }
            },
        new DelegateCommand
            (
                "SelectToClosingAngularBracket",
                "Select to next '>'",
                delegate(CodeEditor2 area) 
                {
                    area.FindNext(false, false, true, b => b == ">");
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Shift = true,
                    Key = Keys.OemPeriod
                }
            },
        new DelegateCommand
            (
                "ExpandHiddenBlockNearCursor",
                "Expand a fold",
                delegate(CodeEditor2 area)
                {
                    area.UnfoldAtCaret();
                })
            {
                // The fold commands take no predicate and hand the work entirely to the editor.
                // Both use Control+Alt, with Right to expand and Left to collapse.
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Alt = true,
                    Key = Keys.Right
                }
            },
        new DelegateCommand
            (
                "CollapseHiddenBlockNearCursor",
                "Collapse a fold",
                delegate(CodeEditor2 area)
                {
                    area.FoldAtCaret();
                })
            {
                Shortcut = new CommandRegistry.KeyChord
                {
                    Control = true,
                    Alt = true,
                    Key = Keys.Left
                }
            }
    };

    /// <summary>
    /// Adapts an inline delegate to the abstract EditorCommand, so each entry in the list above
    /// needs no subclass of its own.
    /// </summary>
    public class DelegateCommand: CommandRegistry.EditorCommand
    {
        EditAction Method;

        public DelegateCommand(string name, string description, EditAction method)
            : base(name, description)
        {
            Method = method;
        }

        override public void Execute(object obj)
        {
            // The as cast yields null when obj is not a CodeEditor2, and the delegate then
            // receives null. Every delegate in the list above would then throw on its first member
            // call, so callers must pass the editor itself.
            Method(obj as CodeEditor2);
        }

        /// <summary>
        /// The signature every entry in All supplies: it takes the editor and returns nothing.
        /// </summary>
        public delegate void EditAction(CodeEditor2 editor);
    }
}
