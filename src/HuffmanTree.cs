/// <summary>
/// Node of a decoding tree: a leaf (e) holds its symbol (f); an inner node has the children for
/// bit 0 (g) and bit 1 (h).
/// </summary>
internal sealed class HuffmanTree
{
    internal bool e;
    internal int f;
    internal HuffmanTree g;
    internal HuffmanTree h;
}
