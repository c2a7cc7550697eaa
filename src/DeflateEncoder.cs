/*
 * Supplies the tables and helpers a DEFLATE encoder works from. The static constructor fills the
 * length and distance base and extra-bit tables, the code-length symbol order and the fixed
 * literal and distance codes, then builds trees from those fixed codes. Symbol frequencies go
 * through ComputeCodeLengths, which runs package-merge to get lengths capped at a maximum.
 * CreateCodeNodes turns those lengths into canonical codes, and BuildTree turns the codes into a
 * binary tree. EncodeLength and EncodeDistance map a match length or distance to a symbol plus
 * extra bits, and RunLengthEncode packs a code-length sequence using the repeat symbols 16, 17 and
 * 18.
 */
using System;
using System.Collections.Generic;

internal sealed class DeflateEncoder
{
    /// <summary>
    /// Indexed by literal/length symbol 0-287. Each Code is read most significant bit first over
    /// Length bits, which is how BuildSubtree walks it.
    /// </summary>
    internal static CharRange[] FixedLiteralNodes;
    internal static CharRange[] FixedDistanceNodes;
    /// <summary>
    /// Built at the end of the static constructor, so both fixed arrays must already be filled when
    /// BuildTrees runs.
    /// </summary>
    internal static TreePair FixedTrees;

    /// <summary>
    /// Position k holds the code-length symbol sent k-th, so symbol 16 comes first and symbol 15
    /// comes last.
    /// </summary>
    internal static readonly int[] CodeLengthOrder;
    /// <summary>
    /// Indexed by length symbol minus 257, and each entry is the smallest match length that symbol
    /// covers. The values ascend, which EncodeLength's BinarySearch relies on.
    /// </summary>
    internal static readonly int[] LengthBases;
    internal static readonly int[] LengthExtraBits;

    internal static readonly int[] DistanceBases;
    internal static readonly int[] DistanceExtraBits;

    static DeflateEncoder()
    {
        {
            CodeLengthOrder = new int[19];

            CodeLengthOrder[0] = 16;
            CodeLengthOrder[1] = 17;
            CodeLengthOrder[2] = 18;
            CodeLengthOrder[3] = 0;
            CodeLengthOrder[4] = 8;
            CodeLengthOrder[5] = 7;
            CodeLengthOrder[6] = 9;
            CodeLengthOrder[7] = 6;
            CodeLengthOrder[8] = 10;
            CodeLengthOrder[9] = 5;
            CodeLengthOrder[10] = 11;
            CodeLengthOrder[11] = 4;
            CodeLengthOrder[12] = 12;
            CodeLengthOrder[13] = 3;
            CodeLengthOrder[14] = 13;
            CodeLengthOrder[15] = 2;
            CodeLengthOrder[16] = 14;
            CodeLengthOrder[17] = 1;
            CodeLengthOrder[18] = 15;
        }

        {
            LengthBases = new int[29];

            LengthBases[0] = 3;
            LengthBases[1] = 4;
            LengthBases[2] = 5;
            LengthBases[3] = 6;
            LengthBases[4] = 7;
            LengthBases[5] = 8;
            LengthBases[6] = 9;
            LengthBases[7] = 10;
            LengthBases[8] = 11;
            LengthBases[9] = 13;
            LengthBases[10] = 15;
            LengthBases[11] = 17;
            LengthBases[12] = 19;
            LengthBases[13] = 23;
            LengthBases[14] = 27;
            LengthBases[15] = 31;
            LengthBases[16] = 35;
            LengthBases[17] = 43;
            LengthBases[18] = 51;
            LengthBases[19] = 59;
            LengthBases[20] = 67;
            LengthBases[21] = 83;
            LengthBases[22] = 99;
            LengthBases[23] = 115;
            LengthBases[24] = 131;
            LengthBases[25] = 163;
            LengthBases[26] = 195;
            LengthBases[27] = 227;
            LengthBases[28] = 258;
        }

        {
            LengthExtraBits = new int[29];

            // Indices 0-7 and 28 keep 0. From i=8 the bit count rises by one every four entries,
            // so indices 8-11 get 1 and indices 24-27 get 5.
            for (int i = 8, bit = 0; i < 28; i++)
            {
                if (i % 4 == 0)
                {
                    ++bit;
                }
                LengthExtraBits[i] = bit;
            }
        }

        {
            DistanceBases = new int[30];

            DistanceBases[0] = 1;
            DistanceBases[1] = 2;
            DistanceBases[2] = 3;
            DistanceBases[3] = 4;
            DistanceBases[4] = 5;
            DistanceBases[5] = 7;
            DistanceBases[6] = 9;
            DistanceBases[7] = 13;
            DistanceBases[8] = 17;
            DistanceBases[9] = 25;
            DistanceBases[10] = 33;
            DistanceBases[11] = 49;
            DistanceBases[12] = 65;
            DistanceBases[13] = 97;
            DistanceBases[14] = 129;
            DistanceBases[15] = 193;
            DistanceBases[16] = 257;
            DistanceBases[17] = 385;
            DistanceBases[18] = 513;
            DistanceBases[19] = 769;
            DistanceBases[20] = 1025;
            DistanceBases[21] = 1537;
            DistanceBases[22] = 2049;
            DistanceBases[23] = 3073;
            DistanceBases[24] = 4097;
            DistanceBases[25] = 6145;
            DistanceBases[26] = 8193;
            DistanceBases[27] = 12289;
            DistanceBases[28] = 16385;
            DistanceBases[29] = 24577;
        }

        {
            DistanceExtraBits = new int[30];

            // Entries 0-3 keep 0. From i=4 the count rises every two entries, so entries 4-5 get 1
            // bit and entries 28-29 get 13 bits.
            for (int i = 4, bit = 0; i < 30; i++)
            {
                if (i % 2 == 0)
                {
                    ++bit;
                }
                DistanceExtraBits[i] = bit;
            }
        }

        // Symbols 0-143 use 8 bits, 144-255 use 9, 256-279 use 7, and 280-287 use 8.
        FixedLiteralNodes = new CharRange[288];
        // Code 48+i over 8 bits: symbol 0 gets 00110000 and symbol 143 gets 10111111.
        for (int i = 0; i <= 143; i++)
        {
            FixedLiteralNodes[i].Code = 48 + i;
            FixedLiteralNodes[i].Length = 8;
        }
        for (int i = 144; i <= 255; ++i)
        {
            // Symbol 144 gets 400, which is 110010000 over 9 bits.
            FixedLiteralNodes[i].Code = 400 + i - 144;
            FixedLiteralNodes[i].Length = 9;
        }
        for (int i = 256; i <= 279; ++i)
        {
            // Symbol 256 gets seven zero bits, and symbol 279 gets 0010111.
            FixedLiteralNodes[i].Code = i - 256;
            FixedLiteralNodes[i].Length = 7;
        }
        for (int i = 280; i <= 287; ++i)
        {
            FixedLiteralNodes[i].Code = 192 + i - 280;
            FixedLiteralNodes[i].Length = 8;
        }

        // All 32 distance codes are simply their own index over 5 bits.
        FixedDistanceNodes = new CharRange[32];
        for (int i = 0; i <= 31; i++)
        {
            FixedDistanceNodes[i].Code = i;
            FixedDistanceNodes[i].Length = 5;
        }
        FixedTrees = BuildTrees(FixedLiteralNodes, FixedDistanceNodes);
    }

    /// <summary>
    /// The loop runs over v1's length, so v2 must be at least that long.
    /// </summary>
    internal static int DotProduct(int[] v1, int[] v2)
    {
        int result = 0;
        for (int i = 0; i < v1.Length; ++i)
        {
            result += v1[i] * v2[i];
        }
        return result;
    }

    // Number of bits needed when the fixed codes are used.
    internal static int CalculateBitCost(int[] v1, int[] v2)
    {
        // v1 holds a count per literal/length symbol (at most 288 entries) and v2 a count per
        // distance symbol (at most 32). Only Huffman code bits are summed; the extra bits of
        // lengths and distances are not added here.
        int result = 0;
        for (int i = 0; i < v1.Length; ++i)
        {
            result += v1[i] * FixedLiteralNodes[i].Length;
        }

        for (int i = 0; i < v2.Length; ++i)
        {
            result += v2[i] * FixedDistanceNodes[i].Length;
        }
        return result;
    }

    /// <summary>
    /// Only Length is copied from the input, and AssignCodes then fills in every nonzero-length
    /// Code.
    /// </summary>
    internal static CharRange[] CreateCodeNodes(int[] codeLengths)
    {
        CharRange[] result = new CharRange[codeLengths.Length];
        for (int i = 0; i < codeLengths.Length; i++)
        {
            result[i].Length = codeLengths[i];
        }
        AssignCodes(result);
        return result;
    }

    // Assigns canonical Huffman codes from the bit lengths of the descriptors.
    internal static void AssignCodes(CharRange[] tr)
    {
        // tr[0] is read directly, so an empty array throws here.
        int maxBits = tr[0].Length;
        for (int i = 1; i < tr.Length; i++)
        {
            if (maxBits < tr[i].Length)
            {
                maxBits = tr[i].Length;
            }
        }

        int[] blCount = new int[maxBits + 1];
        for (int i = 0; i < tr.Length; ++i)
        {
            blCount[tr[i].Length]++;
        }

        int[] nextCode = new int[maxBits + 1];
        int code = 0;
        // Zero-length entries are counted and then cleared, so they reserve no code space.
        blCount[0] = 0;
        for (int bits = 1; bits <= maxBits; bits++)
        {
            // For lengths {2,1,3,3}, nextCode[1]=0, nextCode[2]=(0+1)<<1=2 and
            // nextCode[3]=(2+1)<<1=6. The symbols therefore get codes 10, 0, 110 and 111.
            code = (code + blCount[bits - 1]) << 1;
            nextCode[bits] = code;
        }

        for (int n = 0; n < tr.Length; n++)
        {
            int len = tr[n].Length;
            if (len != 0)
            {
                // Symbols of equal length get consecutive codes in symbol order, and length-zero
                // entries keep their Code.
                tr[n].Code = nextCode[len];
                nextCode[len]++;
            }
        }
    }

    internal static TreePair BuildTrees(CharRange[] tr1, CharRange[] tr2)
    {
        return new TreePair()
        {
            LiteralTree = BuildTree(tr1),
            DistanceTree = BuildTree(tr2)
        };
    }

    internal static HuffmanTree BuildTree(CharRange[] t)
    {
        // Only symbols with a positive length enter the tree, each keeping its array index as its
        // Symbol.
        NodeSlot[] stack = new NodeSlot[t.Length];
        int lvl = 0;
        for (int i = 0; i < t.Length; i++)
        {
            if (t[i].Length <= 0)
            {
                continue;
            }

            NodeSlot shelf = new NodeSlot();
            shelf.Value = t[i];
            shelf.Symbol = (ushort)i;
            stack[lvl++] = shelf;
        }

        // When no symbol has a positive length, the root comes back as a non-leaf with no
        // children.
        return BuildSubtree(stack, lvl, 0, 0);
    }

    /// <summary>
    /// arr holds the nodes whose first `level` code bits equal `code`. Each call either finds the
    /// leaf ending here or splits the nodes by their next bit into the Left (0) and Right (1)
    /// subtrees.
    /// </summary>
    private static HuffmanTree BuildSubtree(NodeSlot[] arr, int len, int code, int level)
    {
        NodeSlot[] left = new NodeSlot[len];
        NodeSlot[] right = new NodeSlot[len];
        HuffmanTree result = new HuffmanTree();
        result.IsLeaf = false;
        int i = 0;
        int j = 0;
        for (int index2 = 0; index2 < len; ++index2)
        {
            NodeSlot node = arr[index2];
            // A node whose whole code has been consumed and matches the prefix becomes this leaf.
            // Any other node is routed by bit Length-level-1, counted from the top of its code.
            if (node.Value.Length == level && node.Value.Code == code)
            {
                result.IsLeaf = true;
                result.Symbol = node.Symbol;
            }
            else if (((node.Value.Code >> (node.Value.Length - level - 1)) & 1) != 0)
            {
                right[j++] = node;
            }
            else
            {
                left[i++] = node;
            }
        }
        // Once a leaf is found the other nodes are not recursed into; with a prefix-free code none
        // are left at this point.
        if (!result.IsLeaf)
        {
            if (i > 0)
            {
                result.Left = BuildSubtree(left, i, code << 1, level + 1);
            }
            if (j > 0)
            {
                result.Right = BuildSubtree(right, j, (code << 1) | 1, level + 1);
            }
        }
        return result;
    }

    // for length codes, that is, codes 257-285 and the corresponding length.
    internal static void GetLengthBaseAndExtra(int len, out int lengthBase, out int extraBits)
    {
        // Here len is the length symbol itself, not a match length: symbol 285 gives base 258 with
        // 0 extra bits.
        lengthBase = LengthBases[len - 257];
        extraBits = LengthExtraBits[len - 257];
    }

    internal static void EncodeLength(int len, out int code, out int extraValue, out int extraBits)
    {
        // A miss returns the complement of the insertion point, and minus one selects the last
        // base not above len. For len 12 the insertion point is 9, giving index 8, code 265,
        // extraValue 1 and 1 extra bit.
        int index = Array.BinarySearch(LengthBases, len);
        if (index < 0)
        {
            index = ~index - 1;
        }
        code = index + 257;
        extraValue = len - LengthBases[index];
        extraBits = LengthExtraBits[index];
    }

    // for distances
    internal static void EncodeDistance(int dist, out int code, out int extraValue, out int extraBits)
    {
        // For dist 100 the bases around it are 97 (index 13) and 129 (index 14). The result is
        // code 13 with extraValue 3 and 5 extra bits, covering distances 97-128.
        int index = Array.BinarySearch(DistanceBases, dist);
        if (index < 0)
        {
            index = ~index - 1;
        }
        code = index;
        extraValue = dist - DistanceBases[index];
        extraBits = DistanceExtraBits[index];
    }

    internal static int[] ComputeCodeLengths(int[] arr, int maxBits)
    {
        return LengthLimiter.ComputeLimitedCodeLengths(arr, maxBits);
    }

    internal static int[] ComputeDefaultCodeLengths(int[] arr)
    {
        // 15 is the longest literal/length or distance code length the format allows.
        return LengthLimiter.ComputeLimitedCodeLengths(arr, 15);
    }

    internal static int GetCodeLengthExtraBits(int codeNo)
    {
        // The extra-bit widths match the ranges RunLengthEncode produces: 16 repeats the previous
        // length 3-6 times, 17 writes 3-10 zeros and 18 writes 11-138 zeros.
        switch (codeNo)
        {
            case 16: return 2;
            case 17: return 3;
            case 18: return 7;

            default: return 0;
        }
    }

    /// <summary>
    /// Returns a token list in which each 16, 17 or 18 is followed by its extra value rather than a
    /// code length. Lengths 0-15 pass through unchanged.
    /// </summary>
    internal static int[] RunLengthEncode(int[] t, int off, int len)
    {
        List<int> tokens = new List<int>();

        for (int i = 0; i < len;)
        {
            if (t[off + i] == 0)
            {
                int run = 1;
                // Zero runs are capped at 138, the most a single 18 can express; longer runs
                // continue on the next pass.
                while (i + run < len && run < 138 && t[off + i + run] == 0)
                {
                    run++;
                }
                // Runs of one or two zeros are cheaper written as plain 0 tokens.
                if (run < 3)
                {
                    if (run >= 1)
                    {
                        tokens.Add(0);
                    }
                    if (run >= 2)
                    {
                        tokens.Add(0);
                    }
                }
                else if (run < 11)
                {
                    tokens.Add(17);
                    tokens.Add(run - 3);
                }
                else
                {
                    tokens.Add(18);
                    tokens.Add(run - 11);
                }
                i += run;
            }
            else
            {
                int val = t[off + i++];
                tokens.Add(val);
                int repeat = 0;
                // The run is capped at 6, the most a 16 can repeat. For eight 5s this emits 5, 16,
                // 3, then 5 again on the next pass.
                while (i + repeat < len && repeat < 6 && t[off + i + repeat] == val)
                {
                    repeat++;
                }
                // With fewer than 3 repeats i is not advanced, so the repeated values are emitted
                // one by one on later passes.
                if (repeat >= 3)
                {
                    tokens.Add(16);
                    tokens.Add(repeat - 3);
                    i += repeat;
                }
            }
        }
        return tokens.ToArray();
    }

    private sealed class LengthLimiter
    {
        /// <summary>
        /// Returns one length per entry of a1, with 0 for every zero-frequency entry. b1 is the
        /// length cap.
        /// </summary>
        internal static int[] ComputeLimitedCodeLengths(int[] a1, int b1)
        {
            int[] indexes = new int[a1.Length];

            for (int i = 0; i < indexes.Length; ++i)
            {
                indexes[i] = i;
            }
            int[] arr2 = new int[a1.Length];
            Array.Copy(a1, arr2, a1.Length);
            // The indexes array is sorted alongside the frequencies so each computed length can be
            // written back to its original symbol.
            Array.Sort(arr2, indexes);
            int zeroCount;
            for (zeroCount = 0; zeroCount < arr2.Length && arr2[zeroCount] == 0; zeroCount++) {}

            int[] tmp = new int[arr2.Length - zeroCount];
            Array.Copy(arr2, zeroCount, tmp, 0, tmp.Length);

            int[] flow;
            if (tmp.Length == 0)
            {
                flow = new int[0];
            }
            else
            {
                if (tmp.Length != 1)
                {
                    flow = PackageMerge(tmp, b1);
                }
                else
                {
                    // A lone symbol still gets a 1-bit code.
                    flow = new int[] { 1 };
                }
            }
            int[] result = new int[a1.Length];

            for (int i = 0; i < flow.Length; i++)
            {
                result[indexes[i + zeroCount]] = flow[i];
            }
            return result;
        }

        /// <summary>
        /// arr1 holds the nonzero weights in ascending order (at least two) and num is the length
        /// cap. list2[j] is the sorted list after j rounds of pairing and merging, with list2[0]
        /// being the plain leaves.
        /// </summary>
        private static int[] PackageMerge(int[] arr1, int num)
        {
            int size = arr1.Length;
            int[][] list2 = new int[num][];
            list2[0] = arr1;

            // Adjacent items are paired into packages, and an odd last item is left out.
            int[] arr2 = new int[arr1.Length / 2];
            for (int i = 0; i < arr2.Length; i++)
            {
                arr2[i] = arr1[i * 2] + arr1[i * 2 + 1];
            }

            for (int j = 1; j < num; j++)
            {
                int[] arr3 = Merge(arr2, arr1);
                list2[j] = arr3;
                arr2 = new int[arr3.Length / 2];
                for (int i = 0; i < arr2.Length; i++)
                {
                    arr2[i] = arr3[i * 2] + arr3[i * 2 + 1];
                }
            }

            // The backward pass takes the first 2(n-1) items of the top list. For weights {1,2,3}
            // with num 2, the top list is [1,2,3,3]; it picks all three leaves plus one package,
            // which opens to leaves 1 and 2 in list 0. The lengths come out as {2,2,1}.
            int[] result = new int[size];
            int count = size - 1;

            for (int level = num - 1; level >= 0; level--)
            {
                int[] arr33 = list2[level];
                int packages = 0;
                int x = 0;
                for (int i = 0; i < count * 2; i++)
                {
                    // Leaves appear in each list in arr1's order and ahead of equal-weight
                    // packages, so matching the next leaf's value identifies it. Each list in
                    // which a leaf is picked adds one to its code length.
                    if (x < arr1.Length && arr1[x] == arr33[i])
                    {
                        result[x]++;
                        x++;
                    }
                    else
                    {
                        packages++;
                    }
                }
                // Each package taken here stands for two items of the next lower list.
                count = packages;
            }

            return result;
        }

        /// <summary>
        /// Standard merge of two ascending arrays. On a tie it takes from arr2, which is where
        /// PackageMerge passes the leaves.
        /// </summary>
        private static int[] Merge(int[] arr1, int[] arr2)
        {
            int[] result = new int[arr1.Length + arr2.Length];
            int ix1 = 0;
            int ix2 = 0;
            int ix3 = 0;
            while (ix1 < arr1.Length && ix2 < arr2.Length)
            {
                int v1 = arr1[ix1];
                int v2 = arr2[ix2];
                if (v1 < v2)
                {
                    result[ix3++] = arr1[ix1++];
                }
                else
                {
                    result[ix3++] = arr2[ix2++];
                }
            }
            while (ix1 < arr1.Length)
            {
                result[ix3++] = arr1[ix1++];
            }
            while (ix2 < arr2.Length)
            {
                result[ix3++] = arr2[ix2++];
            }
            return result;
        }
    }

    /// <summary>
    /// Pairs a code descriptor with the symbol index it came from, so BuildSubtree can label its
    /// leaves.
    /// </summary>
    private struct NodeSlot
    {
        internal CharRange Value;
        internal ushort Symbol;
    }
}
