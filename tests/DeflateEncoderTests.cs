/*
 * Checks DeflateEncoder against the Deflate format: the fixed literal and distance trees,
 * canonical code assignment and tree building, the mapping of lengths and distances to symbols
 * plus extra bits, length-limited code lengths, run-length coding of code lengths, and bit cost.
 * Decode walks a tree to check that a code leads to the expected symbol.
 */
using System.Linq;
using Xunit;

public class DeflateEncoderTests
{
    /// <summary>
    /// Takes the code's bits from the most significant down, with 1 going Right. The assertions
    /// reject a code that reaches a leaf too early or ends on an inner node.
    /// </summary>
    private static int Decode(HuffmanTree node, int code, int length)
    {
        for (int bit = length - 1; bit >= 0; bit--)
        {
            Assert.False(node.IsLeaf);
            node = ((code >> bit) & 1) != 0 ? node.Right : node.Left;
        }
        Assert.True(node.IsLeaf);
        return node.Symbol;
    }

    [Fact]
    public void FixedCodesLeadDownTheFixedTreeToTheirLiterals()
    {
        // All 288 literal/length symbols must decode back to themselves through the fixed tree.
        for (int symbol = 0; symbol < 288; symbol++)
        {
            CharRange node = DeflateEncoder.FixedLiteralNodes[symbol];
            Assert.Equal(symbol, Decode(DeflateEncoder.FixedTrees.LiteralTree, node.Code, node.Length));
        }
        // Symbol 0 has the 8-bit fixed code 00110000; symbols from 144 to 255 use 9 bits.
        Assert.Equal(0x30, DeflateEncoder.FixedLiteralNodes[0].Code);
        Assert.Equal(9, DeflateEncoder.FixedLiteralNodes[200].Length);
        // Fixed distance codes are all 5 bits long, so code 17 decodes to symbol 17.
        Assert.Equal(17, Decode(DeflateEncoder.FixedTrees.DistanceTree, 17, 5));
    }

    [Fact]
    public void CodeLengthsGiveCanonicalCodesAndTree()
    {
        // Lengths {2,1,3,3}: the single length-1 code is 0, so the first length-2 code is (0+1)<<1
        // = 2, and the length-3 codes start at (2+1)<<1 = 6 and then 7.
        CharRange[] nodes = DeflateEncoder.CreateCodeNodes(new[] { 2, 1, 3, 3 });
        Assert.Equal(new[] { 2, 0, 6, 7 }, nodes.Select(node => node.Code));
        HuffmanTree tree = DeflateEncoder.BuildTree(nodes);
        Assert.Equal(0, Decode(tree, 2, 2));
        Assert.Equal(1, Decode(tree, 0, 1));
        Assert.Equal(2, Decode(tree, 6, 3));
        Assert.Equal(3, Decode(tree, 7, 3));
    }

    [Theory]
    [InlineData(3, 257, 0, 0)]
    [InlineData(20, 269, 1, 2)]
    [InlineData(257, 284, 30, 5)]
    [InlineData(258, 285, 0, 0)]
    public void EncodeLengthFindsCodeAndExtraBits(int length, int code, int extraValue, int extraBits)
    {
        // Example: length 20 maps to code 269, whose base is 19 with 2 extra bits, so the extra
        // value is 1. Length 257 maps to code 284 with base 227 and extra value 30. Length 258 has
        // its own code, 285, with no extra bits.
        DeflateEncoder.EncodeLength(length, out int actualCode, out int actualValue, out int actualBits);
        Assert.Equal(new[] { code, extraValue, extraBits }, new[] { actualCode, actualValue, actualBits });
        // Checks the inverse mapping: the base plus the extra value gives back the length.
        DeflateEncoder.GetLengthBaseAndExtra(code, out int lengthBase, out int baseBits);
        Assert.Equal(new[] { length - extraValue, extraBits }, new[] { lengthBase, baseBits });
    }

    [Theory]
    [InlineData(1, 0, 0, 0)]
    [InlineData(100, 13, 3, 5)]
    [InlineData(24577, 29, 0, 13)]
    public void EncodeDistanceFindsCodeAndExtraBits(int distance, int code, int extraValue, int extraBits)
    {
        // Distance 100 falls in code 13, whose base is 97 with 5 extra bits, so the extra value is
        // 3.
        DeflateEncoder.EncodeDistance(distance, out int actualCode, out int actualValue, out int actualBits);
        Assert.Equal(new[] { code, extraValue, extraBits }, new[] { actualCode, actualValue, actualBits });
    }

    [Fact]
    public void DefaultCodeLengthsAreLimitedAndFillTheCodeSpace()
    {
        // A single used symbol still gets a 1-bit code; unused symbols keep length 0.
        Assert.Equal(new[] { 0, 1, 0 }, DeflateEncoder.ComputeDefaultCodeLengths(new[] { 0, 5, 0 }));
        // With a limit of 2 bits the lengths 2, 2 and 1 use exactly the whole code space: 1/4 +
        // 1/4 + 1/2 = 1.
        Assert.Equal(new[] { 2, 2, 1 }, DeflateEncoder.ComputeCodeLengths(new[] { 1, 2, 3 }, 2));

        // Fibonacci weights would need codes of 24 bits without the limit.
        int[] weights = new int[26];
        // Gives 25 used symbols with weights 1, 1, 2, 3, 5 and so on; symbol 0 stays unused.
        weights[1] = weights[2] = 1;
        for (int i = 3; i < weights.Length; i++)
        {
            weights[i] = weights[i - 1] + weights[i - 2];
        }
        int[] lengths = DeflateEncoder.ComputeDefaultCodeLengths(weights);
        Assert.Equal(0, lengths[0]);
        Assert.All(lengths.Skip(1), length => Assert.InRange(length, 1, 15));
        // The Kraft sum scaled to 15 bits must be exactly 2^15, which means no code is left
        // unused.
        Assert.Equal(1 << 15, lengths.Skip(1).Sum(length => 1 << (15 - length)));
    }

    [Fact]
    public void RunLengthEncodeUsesRepeatCodes()
    {
        // Five 5s become one literal 5 followed by code 16 with extra value 1, meaning 3+1 repeats
        // of the previous length.
        Assert.Equal(new[] { 5, 16, 1 }, DeflateEncoder.RunLengthEncode(new[] { 5, 5, 5, 5, 5 }, 0, 5));
        // Code 18 covers 11 to 138 zeros, so 12 zeros give extra value 1.
        Assert.Equal(new[] { 18, 1 }, DeflateEncoder.RunLengthEncode(new int[12], 0, 12));
        // Only indices 1 to 7 are coded: four zeros give code 17 with extra value 1, and the two
        // trailing zeros stay literal because code 17 needs at least 3.
        Assert.Equal(new[] { 17, 1, 7, 0, 0 }, DeflateEncoder.RunLengthEncode(new[] { 9, 0, 0, 0, 0, 7, 0, 0 }, 1, 7));
        // 140 zeros: code 18 reaches its maximum of 138 (11+127), and the 2 zeros left over are
        // written literally.
        Assert.Equal(new[] { 18, 127, 0, 0 }, DeflateEncoder.RunLengthEncode(new int[140], 0, 140));
    }

    [Fact]
    public void BitCostCountsFixedCodeLengths()
    {
        int[] literals = new int[257];
        literals[0] = 2;
        literals[144] = 1;
        literals[256] = 1;
        // Fixed code lengths are 8 bits for literal 0, 9 for literal 144, 7 for end-of-block 256,
        // and 5 for each of the 3 distance occurrences.
        Assert.Equal(2 * 8 + 9 + 7 + 3 * 5, DeflateEncoder.CalculateBitCost(literals, new[] { 3 }));
    }
}
