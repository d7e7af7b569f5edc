/*
 * Describes a snippet as lines of text parts, which SnippetSession expands into the editor.
 * Editable parts become tab stops and fixed parts are plain text. Per-part flags and an optional
 * Value control selection and segment-change notifications during the session, and Options control
 * how the word before the caret is replaced.
 */
using System;
using System.Collections.Generic;

public class SnippetTemplate
{
  public SnippetOptions Options;
  /// <summary>
  /// This initializer is replaced by the constructor's copy of the lines it is given.
  /// </summary>
  public List<SnippetLine> Lines = new List<SnippetLine>();

  public SnippetTemplate(params SnippetLine[] lines)
  {
    Lines = new List<SnippetLine>(lines);
  }

  internal void BeginSession(CodeEditor2 editor, TextDocument.TextPosition position)
  {
    // The session registers itself on the editor in its constructor, so no reference to the new
    // object is kept here.
    new SnippetSession(editor, position, this);
  }

  public class SnippetPart
  {
    public readonly string Text;
    public readonly bool Editable;
    public readonly SnippetPartFlags Flags;
    public object Value;

    public SnippetPart(string text, bool editable, SnippetPartFlags flags, object value)
    {
      Text = text;
      Editable = editable;
      Flags = flags;
      Value = value;
    }

    public bool HasFlag(SnippetPartFlags flag)
    {
      // True only when every bit of flag is set, so for None it is always true.
      return (Flags & flag) == flag;
    }
  }

  public class EditableSnippetPart : SnippetPart
  {
    public EditableSnippetPart(string text, SnippetPartFlags flags, object value)
      : base(text, true, flags, value)
    {
    }

    public EditableSnippetPart(string text)
      : this(text, SnippetPartFlags.None, null)
    {
    }

    public EditableSnippetPart(string text, object value)
      : this(text, SnippetPartFlags.None, value)
    {
    }
  }

  public class FixedSnippetPart : SnippetPart
  {
    public FixedSnippetPart(string text, SnippetPartFlags flags, object value)
      : base(text, false, flags, value)
    {
    }

    public FixedSnippetPart(string text)
      : this(text, SnippetPartFlags.None, null)
    {
    }

    public FixedSnippetPart(string text, object value)
      : this(text, SnippetPartFlags.None, value)
    {
    }
  }

  public class SnippetLine
  {
    /// <summary>
    /// Number of extra tab characters added after the caret line's indentation; it applies to every
    /// line except the first, where it is ignored.
    /// </summary>
    public readonly int Indent;
    public List<SnippetPart> Parts;

    public SnippetLine(int indent)
    {
      Indent = indent;
      Parts = new List<SnippetPart>();
    }

    public SnippetLine(int indent, params SnippetPart[] parts)
    {
      Indent = indent;
      Parts = new List<SnippetPart>(parts);
    }

    public SnippetLine(int indent, params string[] parts)
    {
      Indent = indent;
      Parts = new List<SnippetPart>();
      foreach (string part in parts)
      {
        // The first character of each string picks the part's kind, '+' for editable and '-' for
        // fixed, and the rest becomes the text. Any other prefix throws ArgumentException, and an
        // empty string fails at part[0].
        if (part[0] == '+')
          Parts.Add(new EditableSnippetPart(part.Substring(1)));
        else if (part[0] == '-')
          Parts.Add(new FixedSnippetPart(part.Substring(1)));
        else
          throw new ArgumentException();
      }
    }
  }

  public enum SnippetOptions
  {
    None = 0,
    KeepIndent = 1,
  }

  public enum SnippetPartFlags
  {
    None = 0,
    Selectable = 1,
    /// <summary>
    /// Turns selection off even when Selectable is also set.
    /// </summary>
    NoSelect = 2,
  }
}
