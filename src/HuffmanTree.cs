/// <summary>
/// Node of a decoding tree: a leaf holds its symbol; an inner node has the children for bit 0
/// (Left) and bit 1 (Right).
/// </summary>
internal sealed class HuffmanTree
{
    internal bool IsLeaf;
    internal int Symbol;
    internal HuffmanTree Left;
    internal HuffmanTree Right;
}
