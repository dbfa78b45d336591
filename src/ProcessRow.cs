/*
 * Builds a read-only display row for one process from preformatted text fields and a colour
 * string. The constructor stores every value once, and the display properties compose title and
 * summary strings from them. Fixed pieces of those strings come from StringTable, so reading
 * either composite property triggers StringTable's one-time load if it has not already run.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace CoreAffinity;

public sealed class ProcessRow
{
    private readonly string _priorityText;
    private readonly string _affinityText;
    private readonly int _threadCount;
    private readonly bool _isGameProcess;
    private readonly string _statusText;
    private readonly Brush _accentBrush;

    public ProcessRow(
        int processId,
        string processName,
        string priorityText,
        string affinityText,
        int threadCount,
        bool isGameProcess,
        string statusText,
        string accentHex)
    {
        ProcessId = processId;
        ProcessName = processName;
        _priorityText = priorityText;
        _affinityText = affinityText;
        _threadCount = threadCount;
        _isGameProcess = isGameProcess;
        _statusText = statusText;
        // The colour string is parsed once, at construction. Text the converter cannot parse
        // throws, so the row is never created.
        _accentBrush = (Brush)new BrushConverter().ConvertFromString(accentHex)!;
    }

    public int ProcessId { get; }

    public string ProcessName { get; }

    public string PriorityText => _priorityText;

    public string AffinityText => _affinityText;

    public int ThreadCount => _threadCount;

    public bool IsGameProcess => _isGameProcess;

    public string StatusText => _statusText;

    public Brush AccentBrush => _accentBrush;

    /// <summary>
    /// Game processes get one extra leading table entry. The process name, the id and the closing
    /// pieces are otherwise identical in both branches.
    /// </summary>
    public string DisplayTitle => IsGameProcess
        ? $"{StringTable.Get(826)}{ProcessName}{StringTable.Get(825)}{ProcessId}{StringTable.Get(150)}"
        : $"{ProcessName}{StringTable.Get(825)}{ProcessId}{StringTable.Get(150)}";

    /// <summary>
    /// Joins priority, thread count and affinity with separator entries. Entry 796 is the same
    /// separator ProcessRule uses before its thread-priority text.
    /// </summary>
    public string DisplaySummary => $"{StringTable.Get(827)}{PriorityText}{StringTable.Get(796)}{ThreadCount}{StringTable.Get(828)}{AffinityText}";
}
