/*
 * Holds an immutable name and description pair, and shows only the name when the item is converted
 * to text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CoreAffinity;

public sealed class ChoiceItem
{
    public ChoiceItem(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }

    public string Description { get; }

    public override string ToString() => Name;
}
