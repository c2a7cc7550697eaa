/// <summary>
/// The literal/length tree and the distance tree of one block.
/// </summary>
internal sealed class TreePair
{
    internal HuffmanTree LiteralTree;
    internal HuffmanTree DistanceTree;
}
