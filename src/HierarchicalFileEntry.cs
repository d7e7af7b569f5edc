/// <summary>
/// Immutable pairing of a path string with its DirectoryReader.FileMetadata, both fixed by the
/// constructor.
/// </summary>
public struct FileEntry
{
    public readonly string Path;
    public readonly DirectoryReader.FileMetadata Item;

    public FileEntry(string path, DirectoryReader.FileMetadata item)
    {
        Path = path;
        Item = item;
    }
}
