/// <summary>
/// Character range on one line; Length is End minus Start, e.g. 3 to 7 gives 4.
/// </summary>
public struct TextSpan
{
    public int Start;
    public int End;
    public int Line;

    public int Length
    {
        get { return End - Start; }
    }
}
