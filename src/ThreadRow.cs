/*
 * Builds a read-only display row for one thread from preformatted text fields and a colour string.
 * The constructor stores each value once, and DisplayTitle and DisplaySummary combine them with
 * fixed table entries.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace CoreAffinity;

public sealed class ThreadRow
{
    private readonly string _cpuTimeText;
    private readonly string _priorityText;
    private readonly string _ioPriorityText;
    private readonly string _affinityText;
    private readonly string _statusText;
    private readonly Brush _accentBrush;

    public ThreadRow(
        int threadId,
        string cpuTimeText,
        string priorityText,
        string ioPriorityText,
        string affinityText,
        string statusText,
        string accentHex)
    {
        ThreadId = threadId;
        _cpuTimeText = cpuTimeText;
        _priorityText = priorityText;
        _ioPriorityText = ioPriorityText;
        _affinityText = affinityText;
        _statusText = statusText;
        // Parsed once here. An unparseable colour string makes the constructor throw.
        _accentBrush = (Brush)new BrushConverter().ConvertFromString(accentHex)!;
    }

    public int ThreadId { get; }

    public string CpuTimeText => _cpuTimeText;

    public string PriorityText => _priorityText;

    public string IoPriorityText => _ioPriorityText;

    public string AffinityText => _affinityText;

    public string StatusText => _statusText;

    public Brush AccentBrush => _accentBrush;

    /// <summary>
    /// The fixed table entry is followed by the thread id.
    /// </summary>
    public string DisplayTitle => $"{StringTable.Get(2)}{ThreadId}";

    /// <summary>
    /// Entry 724 also prefixes core numbers in ProcessRule. Entry 797 is the same separator
    /// ProcessRule places before I/O priority.
    /// </summary>
    public string DisplaySummary => $"{StringTable.Get(724)}{CpuTimeText}{StringTable.Get(829)}{PriorityText}{StringTable.Get(797)}{IoPriorityText}";
}
