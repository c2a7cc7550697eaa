/// <summary>
/// Code descriptor: DeflateEncoder keeps a symbol's code in Start and its bit length in End.
/// </summary>
internal struct CharRange
{
    internal int Start;
    internal int End;
}
