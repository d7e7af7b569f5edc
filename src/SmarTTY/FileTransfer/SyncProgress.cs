/// <summary>
/// Mutable transfer progress: current file, byte counts and stage. Fraction is BytesDone/BytesTotal
/// (50 of 200 gives 0.25), or -1 when BytesTotal is zero. StageText maps each listed ImportMode
/// stage to a status string, with "Synchronizing..." for any other.
/// </summary>
public class SyncProgress
{
    public string CurrentFile;
    public long BytesDone;
    public long BytesTotal;
    public ImportMode Stage;

    public double Fraction => BytesTotal == 0 ? -1 : (double)BytesDone / BytesTotal;

    public string StageText => Stage switch
    {
        ImportMode.Default => "Initializing...",
        ImportMode.Replace => "Building file list...",
        ImportMode.Merge => "Transferring files...",
        ImportMode.Skip => "Updating symlinks...",
        ImportMode.Prompt => "Deleting previous contents...",
        _ => "Synchronizing..."
    };
}
