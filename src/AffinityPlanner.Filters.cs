using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    /// <summary>
    /// The stateless selectors and predicates the LINQ queries share.
    /// </summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new DelegateCache();

        public uint GetCoreMaskValue(ThreadStatusFlags cpuSet) => cpuSet.CpuSetId;

        public uint GetCoreMaskSecond(ThreadStatusFlags cpuSet) => cpuSet.CpuSetId;

        public ushort GetCoreGroupId(ThreadStatusFlags cpuSet) => cpuSet.Group;

        public byte GetCoreNodeIndex(ThreadStatusFlags cpuSet) => cpuSet.LogicalIndex;

        public byte GetCoreSlotIndex(ThreadStatusFlags cpuSet) => cpuSet.LogicalIndex;

        public bool InCoreRange(int core) => core >= 0 && core < 64;

        public byte GetSlotEfficiencyClass(ThreadSlotKey slot) => slot.EfficiencyClass;

        public byte GetSlotCoreIndex(ThreadSlotKey slot) => slot.CoreIndex;

        /// <summary>
        /// The number of logical processors on one core.
        /// </summary>
        public int CountSlots(IGrouping<byte, ThreadSlotKey> core) => core.Count();

        /// <summary>
        /// One record for a thread that several CPU set entries named.
        /// </summary>
        public ThreadRecord CountSlots(IGrouping<int, ThreadRecord> thread) => thread.First();

        public bool HasMultipleCores(int count) => count > 1;

        public ThreadRecord? FindCoreProcess((int ThreadId, uint[] CpuSetIds) thread) =>
            thread.CpuSetIds.Length == 0 ? null : new ThreadRecord(thread.ThreadId, 0);

        public bool IsCoreProcessSet(ThreadRecord? thread) => thread is not null;

        public int GetCoreProcessId(ThreadRecord thread) => thread.ThreadId;

        public string DescribeCoreProcess(ThreadRecord thread) => thread.ThreadId.ToString();

        public bool DescribeItem((int ThreadId, double Load) sample) => sample.Load > 0;

        public double DescribeItemShort((int ThreadId, double Load) sample) => sample.Load;

        public ThreadRecord GetItemCoreId((int ThreadId, double Load) sample) => new ThreadRecord(sample.ThreadId, sample.Load);
    }

    /// <summary>
    /// CPU milliseconds each thread used since BaselineLoads was taken. A thread missing from the
    /// baseline counts from 0, and negative growth is clamped to 0.
    /// </summary>
    private sealed class CoreLoadDelta
    {
        public Dictionary<int, double> BaselineLoads = new Dictionary<int, double>();

        public (int, double) ComputeDelta(KeyValuePair<int, double> sample) =>
            (sample.Key, Math.Max(0.0, sample.Value - BaselineLoads.GetValueOrDefault(sample.Key)));
    }

    private sealed class PrimaryCoreFilter
    {
        public ProcessRule Source = null!;

        public bool MatchesPrimary(ThreadStatusFlags cpuSet) => cpuSet.LogicalIndex == Source.PrimaryCoreId;
    }

    private sealed class CoreExclusionFilter
    {
        public (List<ThreadStatusFlags> Excluded, List<ThreadStatusFlags> Kept, string Note) Exclusion;

        public bool IsNotExcluded(ThreadStatusFlags cpuSet) => !Exclusion.Excluded.Contains(cpuSet);
    }

    /// <summary>
    /// A CPU set is usable unless another process holds it for its own use.
    /// </summary>
    private sealed class PrimaryCoreSelector
    {
        public IReadOnlyList<ushort> GroupIds = Array.Empty<ushort>();
        public ProcessRule Source = null!;
        public HashSet<int> PreferredCores = new HashSet<int>();

        public bool IsInGroupIds(ThreadStatusFlags cpuSet) => GroupIds.Contains(cpuSet.Group);

        public bool IsPreferredActive(ThreadStatusFlags cpuSet) => PreferredCores.Contains(cpuSet.LogicalIndex) && IsUsable(cpuSet);

        public bool IsPreferredInactive(ThreadStatusFlags cpuSet) => PreferredCores.Contains(cpuSet.LogicalIndex) && !IsUsable(cpuSet);

        public bool IsPrimaryActive(ThreadStatusFlags cpuSet) => cpuSet.IsPrimary && IsUsable(cpuSet);

        private static bool IsUsable(ThreadStatusFlags cpuSet) => !cpuSet.Allocated || cpuSet.AllocatedToTargetProcess;
    }

    private sealed class CoreAssignmentMapper
    {
        public List<ThreadSlotKey> Slots = new List<ThreadSlotKey>();
        public CoreGroupCatalog? Topology;

        public ThreadStatusFlags MapToCore(ThreadSlotKey slot) => BuildCpuSetEntry(slot, Slots, Topology!);
    }

    private sealed class CoreKeyMatcher
    {
        public ThreadSlotKey Key;

        /// <summary>
        /// The topology only describes group 0.
        /// </summary>
        public bool MatchesGroupIds(BoostSettings core) => Key.Group == 0 && core.GetThreadIds().Contains(Key.LogicalIndex);

        public bool MatchesGroupKey(ThreadSlotKey slot) => slot.Group == Key.Group;

        public bool MatchesCoreKey(ThreadSlotKey slot) => slot.Group == Key.Group && slot.CoreIndex == Key.CoreIndex;
    }

    private sealed class WindowTitleFilter
    {
        public Process TargetProcess = null!;

        public bool MatchesTitle(string keyword) => TargetProcess.MainWindowTitle.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ProcessNameFilter
    {
        public string Pattern = string.Empty;

        public bool MatchesName(string keyword) => Pattern.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ExcludedCoreFilter
    {
        public HashSet<int> ExcludedCores = new HashSet<int>();

        public bool IsIncluded(int core) => !ExcludedCores.Contains(core);
    }

    private static class ThreadFilter
    {
        /// <summary>
        /// The even core of the nearest pair, outward from the primary core's pair, whose two cores
        /// are both in the mask. The primary pair itself is never chosen. -1 when none fits.
        /// </summary>
        public static int FindFreeBitPair(int primaryCore, ulong allowedMask)
        {
            var primaryPair = primaryCore & ~1;
            for (var distance = 2; distance < 128; distance += 2)
            {
                foreach (var core in new[] { primaryPair + distance, primaryPair - distance })
                {
                    if (core >= 0 && core < 63 && ((allowedMask >> core) & 3UL) == 3UL)
                    {
                        return core;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Threads whose description contains one of the render-thread keywords.
        /// </summary>
        public static int[] GetMatchingThreadIds(Process process)
        {
            return ThreadNameMap(process)
                .Where(pair => ThreadNameKeywords.Any(keyword => pair.Key.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                .Select(pair => pair.Value)
                .ToArray();
        }
    }
}
