/// <summary>
/// Code descriptor: a symbol's Huffman code and its bit length.
/// </summary>
internal struct CharRange
{
    internal int Code;
    internal int Length;
}
