/*
 * Holds an immutable value and label pair, with no behaviour beyond its two properties.
 */
using System.Runtime.CompilerServices;

namespace CoreAffinity;

public sealed class OptionItem
{
    public OptionItem(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }

    public string Label { get; }
}
