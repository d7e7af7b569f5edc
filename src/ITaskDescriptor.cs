/// <summary>A source of text lines (a TextDocument).</summary>
public interface ITextSource
{
}

public interface ITaskDescriptor
{
    /// <summary>
    /// The lines this task reads.
    /// </summary>
    ITextSource Source { get; }
}
