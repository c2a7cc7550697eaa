/// <summary>
/// The literal/length tree (c) and the distance tree (d) of one block.
/// </summary>
internal sealed class TreePair
{
    internal HuffmanTree c;
    internal HuffmanTree d;
}
