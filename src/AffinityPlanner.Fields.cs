using System;
using System.Collections.Generic;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    private static readonly string PlannerName;
    private static readonly string DisabledModeName;
    private static readonly string ManagedModeName;
    private static readonly string SetLabel;
    private static readonly string EmptyTextAlt;
    private static readonly string ClearLabel;
    private static readonly string AutoModeName;
    private static readonly string FixedModeName;
    private static readonly string SeparatorText;
    private static readonly string SpreadModeName;
    private static readonly string UnknownText;
    private static readonly string DefaultText;
    private static readonly string DefaultTextAlt;
    private static readonly string UnknownTextAlt;
    private static readonly string UnknownTextSecond;
    private static readonly object SyncRoot;
    private static readonly Lazy<bool> IoPriorityPrivilegeEnabled;
    private static readonly string[] NormalThreadKeywords;

    /// <summary>
    /// The busiest-thread pin of ApplyToPid and ApplyProcessPlacement, by process id.
    /// </summary>
    private static readonly object BusiestThreadPinLock;
    private static readonly Dictionary<int, ProcessState> BusiestThreadPins;

    private static readonly HashSet<string> ExcludedProcessNames;

    /// <summary>
    /// Keywords that mark a game by its process name or window title.
    /// </summary>
    private static readonly string[] GameKeywords;

    private static readonly FlagRecord DisabledFlags;
    private static readonly FlagRecord EnabledFlags;

    /// <summary>
    /// Thread ids DistributeThreads moved to the pool, by process id.
    /// </summary>
    private static readonly Dictionary<int, int[]> PinnedThreads;
    private static readonly object PinnedThreadsLock;

    private static readonly Dictionary<int, ScanState> ScanStates;
    private static readonly object ScanStatesLock;

    /// <summary>
    /// Thread descriptions that mark a render thread.
    /// </summary>
    private static readonly string[] ThreadNameKeywords;
    private static readonly object ThreadNameLock;
    private static readonly Dictionary<int, string> ThreadNames;
    private static readonly Dictionary<(int, int), (int, bool, double)> ThreadSamples;

    /// <summary>
    /// True when Windows offers CPU sets for group 0.
    /// </summary>
    private static readonly Lazy<bool> AffinitySupported;
    private static readonly Lazy<int> PhysicalCoreCount;

    /// <summary>
    /// The order in which an automatic render pair is looked for.
    /// </summary>
    private static readonly int[] CoreOrder;

    private static readonly Dictionary<int, SamplingState> CoreAutoStates;
    private static readonly object CoreAutoLogicalCpuLock;
    private static readonly Dictionary<int, ScanOptions> ScanOptionsById;
    private static readonly object ScanOptionsLock;
    private static readonly object PhysicalPrioritySync;
    private static readonly Dictionary<int, ThreadPriorityManager> PhysicalPriorityStates;
    private static readonly Dictionary<int, long> PhysicalPriorityStartTicks;

    /// <summary>
    /// Logical core to CPU set id, built once by LoadCoreIdMap under cpuSetMapLock.
    /// </summary>
    private static Dictionary<int, uint>? cpuSetIdsByCore;
    private static readonly object cpuSetMapLock = new object();
}
