using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    private delegate bool CpuSetReader(IntPtr handle, uint[]? cpuSetIds, uint cpuSetIdCount, out uint requiredIdCount);

    /// <summary>
    /// One thread's selected CPU set ids, empty when it has none. On failure the error is the
    /// Win32 error code.
    /// </summary>
    private static bool QueryCpuSetIds(IntPtr threadHandle, out uint[] cpuSetIds, out string? error)
    {
        return ReadIdList(threadHandle, GetThreadSelectedCpuSets, out cpuSetIds, out error);
    }

    /// <summary>
    /// One process's default CPU set ids, empty when it has none.
    /// </summary>
    private static bool ReadCpuSetIds(IntPtr processHandle, out uint[] cpuSetIds, out string? error)
    {
        return ReadIdList(processHandle, GetProcessDefaultCpuSets, out cpuSetIds, out error);
    }

    private static bool ReadIdList(IntPtr handle, CpuSetReader reader, out uint[] cpuSetIds, out string? error)
    {
        cpuSetIds = Array.Empty<uint>();
        error = null;
        // The sizing call succeeds when there are no ids, and otherwise fails with 122
        // (ERROR_INSUFFICIENT_BUFFER) and reports how many there are.
        if (reader(handle, null, 0u, out var count))
        {
            return true;
        }

        var code = Marshal.GetLastWin32Error();
        if (code != 122)
        {
            error = code.ToString();
            return false;
        }

        var ids = new uint[count];
        if (!reader(handle, ids, count, out count))
        {
            error = Marshal.GetLastWin32Error().ToString();
            return false;
        }

        cpuSetIds = ids.Take((int)count).ToArray();
        return true;
    }

    /// <summary>
    /// Order and repeats do not count: {2, 1} matches {1, 2, 2}.
    /// </summary>
    private static bool SameElements(IEnumerable<uint> expected, IEnumerable<uint> actual)
    {
        return new HashSet<uint>(expected).SetEquals(actual);
    }

    /// <summary>
    /// The thread's ideal processor, or -1 when it cannot be read.
    /// </summary>
    private static int GetIdealCore(int threadId)
    {
        var handle = OpenThread(2112, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return -1;
        }

        try
        {
            return GetThreadIdealProcessorEx(handle, out var number) ? number.Number : -1;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Clears the thread's CPU sets and lets it run on every core again.
    /// </summary>
    private static void RestoreHandleDefaults(IntPtr handle)
    {
        ClearThreadAffinity(handle);
        SetThreadAffinityMask(handle, (nint)AllCoreMask());
    }

    /// <summary>
    /// Puts the thread on the cores' CPU sets, or on a hard mask when none of them has one, then
    /// makes the ideal core its ideal processor.
    /// </summary>
    private static ValidationResult ApplyMasksToHandle(IntPtr handle, IReadOnlyList<int> cores, int idealCore, out uint[] appliedCpuSetIds)
    {
        var mask = CoresToMask(cores);
        appliedCpuSetIds = MapCoresToIds(mask).ToArray();
        ValidationResult result;
        if (appliedCpuSetIds.Length > 0)
        {
            result = ApplyCpuSetIds(handle, appliedCpuSetIds);
        }
        else
        {
            ClearThreadAffinity(handle);
            result = SetThreadAffinityMask(handle, (nint)mask) != IntPtr.Zero
                ? ValidationResult.Success(StringTable.Get(209))
                : ValidationResult.Create(StringTable.Get(208) + Marshal.GetLastWin32Error());
        }

        if (result.GetIsValid())
        {
            SetThreadIdealProcessor(handle, (uint)Math.Max(0, idealCore));
        }

        return result;
    }

    private static ValidationResult ApplyThreadMasks(int threadId, uint[] cpuSetIds)
    {
        var handle = OpenThread(3168, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return ValidationResult.Create(StringTable.Get(86) + Marshal.GetLastWin32Error());
        }

        try
        {
            return ApplyCpuSetIds(handle, cpuSetIds);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    private static ValidationResult ApplyThreadMasks(int threadId, int[] cores, int idealCore, out uint[] appliedCpuSetIds)
    {
        appliedCpuSetIds = Array.Empty<uint>();
        var handle = OpenThread(3168, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return ValidationResult.Create(StringTable.Get(86) + Marshal.GetLastWin32Error());
        }

        try
        {
            return ApplyMasksToHandle(handle, cores, idealCore, out appliedCpuSetIds);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Cores missing from the map are dropped.
    /// </summary>
    private static uint[] MapCoresToMasks(IEnumerable<int> cores, IReadOnlyDictionary<int, ThreadStatusFlags> coreMap)
    {
        return cores.Where(coreMap.ContainsKey).Select(core => coreMap[core].CpuSetId).Distinct().ToArray();
    }

    private static bool TryPinThread(int threadId, int core)
    {
        return SetIdealProcessor(threadId, core).GetIsValid();
    }

    private static string JoinCoreList(IEnumerable<int> cores)
    {
        return FormatCoreList(CoresToMask(cores));
    }

    /// <summary>
    /// Makes the cores the process's default CPU sets and reads them back.
    /// </summary>
    private static string ApplyCoreAffinity(Process process, IReadOnlyList<int> coreIds, IReadOnlyDictionary<int, ThreadStatusFlags> coreMap)
    {
        var ids = MapCoresToMasks(coreIds, coreMap);
        if (ids.Length == 0)
        {
            return StringTable.Get(391);
        }

        var handle = OpenProcess(0x3000u, false, (uint)process.Id);
        if (handle == IntPtr.Zero)
        {
            return $"{StringTable.Get(392)}{Marshal.GetLastWin32Error()}";
        }

        try
        {
            if (!SetProcessDefaultCpuSets(handle, ids, (uint)ids.Length))
            {
                return $"{StringTable.Get(393)}{Marshal.GetLastWin32Error()}";
            }

            if (!ReadCpuSetIds(handle, out var applied, out var readError))
            {
                return StringTable.Get(394) + readError;
            }

            return SameElements(ids, applied)
                ? $"{StringTable.Get(396)}{string.Join(StringTable.Get(93), applied)}{StringTable.Get(397)}"
                : $"{StringTable.Get(395)}{string.Join(StringTable.Get(93), ids)}{StringTable.Get(94)}{string.Join(StringTable.Get(93), applied)}{StringTable.Get(95)}";
        }
        catch (EntryPointNotFoundException)
        {
            return StringTable.Get(401);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Sets the hard process affinity mask and reads it back. A read-back that differs fails with
    /// the cores actually set as the error.
    /// </summary>
    private static bool TryApplyProcessMask(Process process, ulong mask, out ulong appliedMask, out string? error)
    {
        try
        {
            process.ProcessorAffinity = (nint)mask;
            process.Refresh();
            appliedMask = GetProcessorAffinity(process);
        }
        catch (Exception ex)
        {
            appliedMask = 0;
            error = ex.Message;
            return false;
        }

        error = appliedMask == mask ? null : FormatCoreList(appliedMask);
        return error == null;
    }

    private static bool CanApplyAffinity()
    {
        return MapCoresToIds(AllCoreMask()).Count > 0;
    }

    private static int CountPhysicalCores()
    {
        return CpuTopology.GetCoreGroups()?.GetGroups().Count ?? CpuTopology.LogicalProcessorCount();
    }

    private enum AffinityMode
    {
        AllThreads,
        OneThreadPerCore
    }

    /// <summary>
    /// With simultaneous multithreading, the process CPU sets keep one logical processor a core.
    /// </summary>
    private static AffinityMode GetAffinityMode()
    {
        return PhysicalCoreCount.Value < CpuTopology.LogicalProcessorCount() ? AffinityMode.OneThreadPerCore : AffinityMode.AllThreads;
    }

    /// <summary>
    /// One CPU set a physical core, the preferred one standing for its own core.
    /// </summary>
    private static List<ThreadStatusFlags> SelectDistinctCores(IReadOnlyList<ThreadStatusFlags> candidates, ThreadStatusFlags preferred)
    {
        var distinct = new List<ThreadStatusFlags>();
        foreach (var cpuSet in candidates.Prepend(preferred))
        {
            if (!distinct.Any(kept => kept.Group == cpuSet.Group && kept.CoreIndex == cpuSet.CoreIndex))
            {
                distinct.Add(cpuSet);
            }
        }

        return distinct;
    }

    /// <summary>
    /// In OneThreadPerCore the candidates outside the distinct set are excluded, and the note
    /// lists their logical processors.
    /// </summary>
    private static (List<ThreadStatusFlags> Excluded, List<ThreadStatusFlags> Kept, string Note) SelectCores(
        IReadOnlyList<ThreadStatusFlags> candidates,
        ThreadStatusFlags preferred,
        List<ThreadStatusFlags> distinct,
        AffinityMode mode)
    {
        var excluded = mode == AffinityMode.OneThreadPerCore ? candidates.Except(distinct).ToList() : new List<ThreadStatusFlags>();
        var kept = candidates.Except(excluded).ToList();
        return (excluded, kept, excluded.Count == 0 ? StringTable.Get(271) : JoinCoreList(excluded.Select(cpuSet => (int)cpuSet.LogicalIndex)));
    }

    /// <summary>
    /// Every thread of the process with its selected CPU set ids. Threads that cannot be read are
    /// left out.
    /// </summary>
    private static List<(int ThreadId, uint[] CpuSetIds)> GetCpuSetIds(int processId)
    {
        var threads = new List<(int ThreadId, uint[] CpuSetIds)>();
        using var process = Process.GetProcessById(processId);
        foreach (var threadId in GetThreadIds(process))
        {
            var handle = OpenThread(2112, false, (uint)threadId);
            if (handle == IntPtr.Zero)
            {
                continue;
            }

            try
            {
                if (QueryCpuSetIds(handle, out var ids, out _))
                {
                    threads.Add((threadId, ids));
                }
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        return threads;
    }

    /// <summary>
    /// Removes and returns the threads recorded for the process in PinnedThreads that are not in
    /// the kept set.
    /// </summary>
    private static List<int> TakeStaleCores(int processId, HashSet<int> kept)
    {
        lock (PinnedThreadsLock)
        {
            if (!PinnedThreads.TryGetValue(processId, out var threadIds))
            {
                return new List<int>();
            }

            var stale = threadIds.Where(threadId => !kept.Contains(threadId)).ToList();
            var remaining = threadIds.Except(stale).ToArray();
            if (remaining.Length == 0)
            {
                PinnedThreads.Remove(processId);
            }
            else
            {
                PinnedThreads[processId] = remaining;
            }

            return stale;
        }
    }

    private static int MaxCoresFromEnvironment()
    {
        return Environment.ProcessorCount;
    }
}
