using System.Collections.Generic;

/// <summary>
/// Growing list of ints: a appends a value, b returns the values in order.
/// </summary>
internal sealed class TokenList
{
    private readonly List<int> values = new List<int>();

    internal void a(int value)
    {
        values.Add(value);
    }

    internal int[] b()
    {
        return values.ToArray();
    }
}
