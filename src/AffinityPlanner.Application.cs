/*
 * Plans and applies Windows CPU-set placement for a process and its threads, and reports on it.
 * TryApplyCpuSets first discovers the CPU sets the process can see (GetProcessCpuSets, then
 * ParseCpuSetInformation). It narrows them to the process's first processor group and the rule's
 * preferred cores, and may trim them further by the affinity mode. It then writes them as the
 * process default CPU sets, reads them back to check them, and turns off power throttling.
 * ApplyThreadCpuSets does the same for one thread, PollCpuSetStatus clears the process defaults,
 * and AppendAffinityReport adds a thread summary to a profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    /// <summary>
    /// Adds either one alias saying no eligible threads were found, or one CPU id entry per thread
    /// plus aliases for stale cores and a summary. The summary label differs for threads found by
    /// timing measurement and threads already known. Returns the same report instance it was given.
    /// </summary>
    private ProcessProfile AppendAffinityReport(Process process, ProcessProfile report)
    {
        ThreadRecord[] threads = FindEligibleThreads(process, out bool measured);
        if (threads.Length == 0)
        {
            report.AddAlias(StringTable.Get(381));
            return report;
        }
        foreach (ThreadRecord thread in threads)
        {
            report.AddCpuId(thread.ThreadId);
        }
        // Passes an empty exclusion set, so no core is left out of the stale-core lookup for this
        // process id; a count is reported only when it is nonzero.
        List<int> staleCores = TakeStaleCores(process.Id, new HashSet<int>());
        if (staleCores.Count > 0)
        {
            report.AddAlias($"{StringTable.Get(382)}{staleCores.Count}{StringTable.Get(383)}");
        }
        report.AddAlias($"{StringTable.Get(384)}{(measured ? StringTable.Get(386) : StringTable.Get(385))}{StringTable.Get(387)}{threads.Length}{StringTable.Get(388)}" + string.Join(StringTable.Get(38), Enumerable.Select(threads, DelegateCache.Instance.DescribeCoreProcess)));
        return report;
    }

    /// <summary>
    /// Prefers threads already known from the process's recorded CPU set ids. Only when none are
    /// known does it sample thread CPU times twice, 600 ms apart, and take the busiest threads.
    /// measured is true only when that sampling path yields at least one thread, so callers can
    /// tell the two sources apart.
    /// </summary>
    private static ThreadRecord[] FindEligibleThreads(Process process, out bool measured)
    {
        var delta = new CoreLoadDelta();
        measured = false;
        // Maps each recorded CPU set id to a record, keeps those IsCoreProcessSet accepts, and
        // groups them by GetCoreProcessId so each group yields one entry.
        ThreadRecord[] known = Enumerable.ToArray(Enumerable.Select(Enumerable.GroupBy(Enumerable.Cast<ThreadRecord>(Enumerable.Where(Enumerable.Select(GetCpuSetIds(process.Id), DelegateCache.Instance.FindCoreProcess), DelegateCache.Instance.IsCoreProcessSet)), DelegateCache.Instance.GetCoreProcessId), DelegateCache.Instance.CountSlots));
        if (known.Length != 0)
        {
            return known;
        }
        // The baseline is stored on the delta object before the sleep so ComputeDelta can compare
        // each entry of the second snapshot against it.
        delta.BaselineLoads = SnapshotThreadTimes(process);
        Thread.Sleep(600);
        // Keeps delta entries accepted by DescribeItem, sorts them by the DescribeItemShort key in
        // descending order, and caps the count at MaxCoresFromEnvironment before mapping each one
        // to a thread record.
        ThreadRecord[] busiest = Enumerable.ToArray(Enumerable.Select(Enumerable.Take(Enumerable.OrderByDescending(Enumerable.Where(Enumerable.Select<KeyValuePair<int, double>, (int, double)>(SnapshotThreadTimes(process), delta.ComputeDelta), DelegateCache.Instance.DescribeItem), DelegateCache.Instance.DescribeItemShort), MaxCoresFromEnvironment()), DelegateCache.Instance.GetItemCoreId));
        measured = busiest.Length != 0;
        return busiest;
    }

    /// <summary>
    /// Returns true with error null only after the CPU sets were written and read back as matching.
    /// Every failure path returns false with error set and state equal to the shared failure prefix
    /// followed by that error.
    /// </summary>
    private static bool TryApplyCpuSets(Process process, ProcessRule rule, out string error, out string state)
    {
        var filter = new PrimaryCoreFilter();
        filter.Source = rule;
        _ = AffinitySupported.Value;
        // An empty result means discovery failed; discoveryError carries the reason, with a
        // generic message used when it is null.
        IReadOnlyList<ThreadStatusFlags> cpuSets = GetProcessCpuSets(process, out string discoveryError);
        if (cpuSets.Count == 0)
        {
            error = discoveryError ?? StringTable.Get(389);
            state = StringTable.Get(390) + error;
            return false;
        }
        // Group ids come back as just group 0 on any failure, and the multi-group note is
        // discarded here.
        IReadOnlyList<ushort> groupIds = GetProcessGroupIds(process, out _);
        IReadOnlyList<ThreadStatusFlags> candidates = SelectPreferredCpuSets(filter.Source, cpuSets, groupIds, out _);
        var mode = GetAffinityMode();
        string selectionNote = StringTable.Get(271);
        IReadOnlyList<ThreadStatusFlags> selected = candidates;
        // With the default mode the candidates are used as they are. Otherwise the first primary
        // candidate, or failing that the first candidate, anchors SelectCores, which returns the
        // cores to exclude and a note; the exclusion applies only when that set is non-empty.
        if (mode != default)
        {
            ThreadStatusFlags preferred = Enumerable.FirstOrDefault(candidates, filter.MatchesPrimary) ?? Enumerable.FirstOrDefault(candidates);
            if (preferred is not null)
            {
                var exclusion = new CoreExclusionFilter();
                List<ThreadStatusFlags> siblings = SelectDistinctCores(candidates, preferred);
                if (siblings.Count == 0)
                {
                    // Falls back to the anchor alone so SelectCores always receives at least one
                    // sibling.
                    siblings = [preferred];
                }
                exclusion.Exclusion = SelectCores(candidates, preferred, siblings, mode);
                selectionNote = exclusion.Exclusion.Item3;
                if (exclusion.Exclusion.Item1.Count > 0)
                {
                    selected = Enumerable.ToArray(Enumerable.Where(candidates, exclusion.IsNotExcluded));
                }
            }
        }
        // Distinct ids sorted ascending, so the list that is written and later compared has a
        // stable order whatever the order of the candidates.
        uint[] ids = Enumerable.ToArray(Enumerable.OrderBy(Enumerable.Distinct(Enumerable.Select(selected, DelegateCache.Instance.GetCoreMaskValue)), static x => x));
        if (ids.Length == 0)
        {
            error = StringTable.Get(391);
            state = StringTable.Get(390) + error;
            return false;
        }
        // 0x3200 is PROCESS_QUERY_LIMITED_INFORMATION, PROCESS_SET_LIMITED_INFORMATION and
        // PROCESS_SET_INFORMATION. Setting default CPU sets needs the limited set right, reading
        // them back the query right, and turning off power throttling the full set right.
        IntPtr handle = OpenProcess(0x3200u, false, (uint)process.Id);
        if (handle == IntPtr.Zero)
        {
            error = $"{StringTable.Get(392)}{Marshal.GetLastWin32Error()}";
            state = StringTable.Get(390) + error;
            return false;
        }
        try
        {
            if (!SetProcessDefaultCpuSets(handle, ids, (uint)ids.Length))
            {
                error = $"{StringTable.Get(393)}{Marshal.GetLastWin32Error()}";
                state = StringTable.Get(390) + error;
                return false;
            }
            // Reading the ids back confirms the system kept exactly the requested set, instead of
            // relying on the return value alone.
            if (!ReadCpuSetIds(handle, out uint[] applied, out string readError))
            {
                error = StringTable.Get(394) + readError;
                state = StringTable.Get(390) + error;
                return false;
            }
            if (!SameElements(ids, applied))
            {
                error = $"{StringTable.Get(395)}{string.Join(StringTable.Get(93), ids)}{StringTable.Get(94)}{string.Join(StringTable.Get(93), applied)}{StringTable.Get(95)}";
                state = StringTable.Get(390) + error;
                return false;
            }
            // A throttling failure is not fatal: DisableProcessThrottling returns null in that
            // case and the success message simply leaves out the note.
            string throttleNote = DisableProcessThrottling(handle);
            error = null;
            state = $"{StringTable.Get(396)}{string.Join(StringTable.Get(93), applied)}{StringTable.Get(397)}{StringTable.Get(398)}{(AffinitySupported.Value ? StringTable.Get(400) : StringTable.Get(399))}" +
                    (throttleNote == null ? StringTable.Get(271) : StringTable.Get(47) + throttleNote) +
                    (selectionNote.Length > 0 ? StringTable.Get(47) + selectionNote : StringTable.Get(271));
            return true;
        }
        catch (EntryPointNotFoundException)
        {
            // Reached when a native entry point is missing from the loaded system library;
            // reported as an ordinary failure.
            error = StringTable.Get(401);
            state = StringTable.Get(390) + error;
            return false;
        }
        finally
        {
            // The handle is closed on every path, including the early returns inside the try.
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Clears the process default CPU sets by passing a null array with count 0, then reads them
    /// back, retrying up to three times 120 ms apart until the list is empty. For example, empty on
    /// the first read gives the plain success message; empty on the second names attempt 2; still
    /// non-empty after the third lists the remaining ids.
    /// </summary>
    private static string PollCpuSetStatus(Process process)
    {
        // 0x3000 combines PROCESS_QUERY_LIMITED_INFORMATION and PROCESS_SET_LIMITED_INFORMATION,
        // which covers setting and reading default CPU sets.
        IntPtr handle = OpenProcess(0x3000u, false, (uint)process.Id);
        if (handle == IntPtr.Zero)
        {
            return $"{StringTable.Get(402)}{Marshal.GetLastWin32Error()}{StringTable.Get(150)}";
        }
        try
        {
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                if (!SetProcessDefaultCpuSets(handle, IntPtr.Zero, 0u))
                {
                    return $"{StringTable.Get(403)}{Marshal.GetLastWin32Error()}{StringTable.Get(150)}";
                }
                if (!ReadCpuSetIds(handle, out uint[] ids, out string readError))
                {
                    return StringTable.Get(404) + readError + StringTable.Get(150);
                }
                if (ids.Length == 0)
                {
                    return attempt != 1 ? $"{StringTable.Get(405)}{attempt}{StringTable.Get(406)}" : StringTable.Get(407);
                }
                if (attempt == 3)
                {
                    return StringTable.Get(408) + string.Join(StringTable.Get(93), ids) + StringTable.Get(95);
                }
                Thread.Sleep(120);
            }
            return StringTable.Get(409);
        }
        catch (EntryPointNotFoundException)
        {
            return StringTable.Get(410);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// 0xC60 is THREAD_QUERY_LIMITED_INFORMATION, THREAD_SET_LIMITED_INFORMATION,
    /// THREAD_QUERY_INFORMATION and THREAD_SET_INFORMATION. If the thread's selected CPU sets
    /// already equal the target ids, the write is skipped and only throttling is turned off;
    /// otherwise ApplyCpuSetIds writes and checks them.
    /// </summary>
    private static ValidationResult ApplyThreadCpuSets(int threadId, IReadOnlyList<ThreadStatusFlags> cpuSets)
    {
        IntPtr handle = OpenThread(0xC60, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return ValidationResult.Create($"{StringTable.Get(86)}{Marshal.GetLastWin32Error()}");
        }
        try
        {
            uint[] ids = Enumerable.ToArray(Enumerable.OrderBy(Enumerable.Distinct(Enumerable.Select(cpuSets, DelegateCache.Instance.GetCoreMaskSecond)), static x => x));
            // A failed query is treated like a mismatch, so the write is attempted anyway.
            if (QueryCpuSetIds(handle, out uint[] current, out _) && SameElements(ids, current))
            {
                string currentNote = DisableThreadThrottling(handle);
                return ValidationResult.Success(currentNote == null ? StringTable.Get(412) : StringTable.Get(411) + currentNote);
            }
            ValidationResult result = ApplyCpuSetIds(handle, ids);
            if (!result.GetIsValid())
            {
                // The extra text is appended to the error message from ApplyCpuSetIds.
                return ValidationResult.Create(result.ErrorMessage + StringTable.Get(413));
            }
            string throttleNote = DisableThreadThrottling(handle);
            return ValidationResult.Success(throttleNote == null ? result.GetDetail() : result.GetDetail() + StringTable.Get(414) + throttleNote);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Writes the thread's selected CPU sets, then queries them back and compares them with the
    /// requested ids. A missing entry point, a failed query (given a generic reason when none is
    /// supplied) or a mismatch each produce a failed ValidationResult with details.
    /// </summary>
    private static ValidationResult ApplyCpuSetIds(IntPtr handle, uint[] ids)
    {
        try
        {
            if (!SetThreadSelectedCpuSets(handle, ids, (uint)ids.Length))
            {
                return ValidationResult.Create($"{StringTable.Get(415)}{Marshal.GetLastWin32Error()}");
            }
        }
        catch (EntryPointNotFoundException)
        {
            return ValidationResult.Create(StringTable.Get(89));
        }
        if (!QueryCpuSetIds(handle, out uint[] applied, out string readError))
        {
            return ValidationResult.Create(StringTable.Get(90) + (readError ?? StringTable.Get(91)));
        }
        if (!SameElements(ids, applied))
        {
            return ValidationResult.Create($"{StringTable.Get(92)}{string.Join(StringTable.Get(93), ids)}{StringTable.Get(94)}{string.Join(StringTable.Get(93), applied)}{StringTable.Get(95)}");
        }
        return ValidationResult.Success(StringTable.Get(416));
    }

    /// <summary>
    /// Version 1, ControlMask bit 1 (execution speed) and StateMask 0 tell Windows not to throttle
    /// the process's execution speed; class 4 is ProcessPowerThrottling. Returns a note on success
    /// and null on failure or when the API or library is unavailable, so null means nothing to
    /// report.
    /// </summary>
    private static string DisableProcessThrottling(IntPtr handle)
    {
        try
        {
            var state = new PowerThrottlingState { Version = 1u, ControlMask = 1u, StateMask = 0u };
            uint size = (uint)Marshal.SizeOf<PowerThrottlingState>();
            return SetProcessInformation(handle, 4, ref state, size) ? StringTable.Get(417) : null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same as the process variant but for a thread, using information class 3
    /// (ThreadPowerThrottling); only a missing entry point is caught here.
    /// </summary>
    private static string DisableThreadThrottling(IntPtr handle)
    {
        try
        {
            var state = new ThreadThrottlingState { Version = 1u, ControlMask = 1u, StateMask = 0u };
            uint size = (uint)Marshal.SizeOf<ThreadThrottlingState>();
            return SetThreadInformation(handle, 3, ref state, size) ? StringTable.Get(418) : null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the process with PROCESS_QUERY_LIMITED_INFORMATION only; if that fails it returns an
    /// empty list with the Win32 error code in error.
    /// </summary>
    private static IReadOnlyList<ThreadStatusFlags> GetProcessCpuSets(Process process, out string error)
    {
        error = null;
        IntPtr handle = OpenProcess(0x1000u, false, (uint)process.Id);
        if (handle == IntPtr.Zero)
        {
            error = $"{StringTable.Get(419)}{Marshal.GetLastWin32Error()}";
            return [];
        }
        try
        {
            return ParseCpuSetInformation(handle, out error);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Uses the two-call pattern: the first call with no buffer reports the size needed, and error
    /// 122 (ERROR_INSUFFICIENT_BUFFER) from it is expected rather than a failure.
    /// </summary>
    private static IReadOnlyList<ThreadStatusFlags> ParseCpuSetInformation(IntPtr process, out string error)
    {
        error = null;
        try
        {
            if (!GetSystemCpuSetInformation(IntPtr.Zero, 0, out int length, process, 0u) && Marshal.GetLastWin32Error() != 122)
            {
                error = $"{StringTable.Get(420)}{Marshal.GetLastWin32Error()}";
                return [];
            }
            // A zero or negative length leaves nothing to parse, so it is reported instead of
            // allocating.
            if (length <= 0)
            {
                error = StringTable.Get(421);
                return [];
            }
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                var mapper = new CoreAssignmentMapper();
                if (!GetSystemCpuSetInformation(buffer, length, out length, process, 0u))
                {
                    error = $"{StringTable.Get(422)}{Marshal.GetLastWin32Error()}";
                    return [];
                }
                mapper.Slots = new List<ThreadSlotKey>();
                int offset = 0;
                // Each SYSTEM_CPU_SET_INFORMATION record begins with its own size, so the walk
                // advances by that size. A non-positive size, or one that runs past the buffer,
                // stops the walk and keeps it from looping forever or reading outside the
                // allocation.
                while (offset < length)
                {
                    int entrySize = Marshal.ReadInt32(buffer, offset);
                    if (entrySize <= 0 || offset + entrySize > length)
                    {
                        break;
                    }
                    // Type 0 is a CPU set record, and 20 bytes are needed to reach the AllFlags
                    // byte at offset 19. The fields read are Id (8), Group (12),
                    // LogicalProcessorIndex (14), CoreIndex (15), EfficiencyClass (18) and
                    // AllFlags (19); the bytes at 16 and 17 are skipped.
                    if (Marshal.ReadInt32(buffer, offset + 4) == 0 && entrySize >= 20)
                    {
                        mapper.Slots.Add(new ThreadSlotKey(
                            (uint)Marshal.ReadInt32(buffer, offset + 8),
                            (ushort)Marshal.ReadInt16(buffer, offset + 12),
                            Marshal.ReadByte(buffer, offset + 14),
                            Marshal.ReadByte(buffer, offset + 15),
                            Marshal.ReadByte(buffer, offset + 18),
                            Marshal.ReadByte(buffer, offset + 19)));
                    }
                    offset += entrySize;
                }
                if (mapper.Slots.Count == 0)
                {
                    error = StringTable.Get(423);
                    return [];
                }
                // The topology is loaded only after the buffer has yielded at least one usable
                // record.
                mapper.Topology = CoreTopology.Load();
                return Enumerable.ToArray(Enumerable.Select(mapper.Slots, mapper.MapToCore));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (EntryPointNotFoundException)
        {
            error = StringTable.Get(424);
            return [];
        }
    }

    /// <summary>
    /// A matching topology entry decides primacy directly. Without one, mixed efficiency classes
    /// within the same processor group make only the highest class primary; with a single class,
    /// the slots are grouped by core index to compare how many logical processors each core holds.
    /// </summary>
    private static ThreadStatusFlags BuildCpuSetEntry(ThreadSlotKey slot, List<ThreadSlotKey> slots, CoreGroupCatalog topology)
    {
        var matcher = new CoreKeyMatcher();
        matcher.Key = slot;
        bool isPrimary;
        BoostSettings entry = topology is not null ? Enumerable.FirstOrDefault(topology.GetEntries(), matcher.MatchesGroupIds) : null;
        if (entry is not null)
        {
            isPrimary = !entry.IsEnabledState();
        }
        else
        {
            ThreadSlotKey[] sameGroup = Enumerable.ToArray(Enumerable.Where(slots, matcher.MatchesGroupKey));
            byte[] classes = Enumerable.ToArray(Enumerable.Distinct(Enumerable.Select(sameGroup, DelegateCache.Instance.GetSlotEfficiencyClass)));
            if (classes.Length > 1)
            {
                isPrimary = matcher.Key.EfficiencyClass == Enumerable.Max(classes);
            }
            else
            {
                int[] counts = Enumerable.ToArray(Enumerable.Distinct(Enumerable.Select<IGrouping<byte, ThreadSlotKey>, int>(Enumerable.GroupBy(sameGroup, DelegateCache.Instance.GetSlotCoreIndex), DelegateCache.Instance.CountSlots)));
                // If the per-core counts include 1 together with a count accepted by
                // HasMultipleCores, the slot is primary only when more than one same-group slot
                // matches MatchesCoreKey; in every other case the slot is primary.
                isPrimary = !(Enumerable.Contains(counts, 1) && Enumerable.Any(counts, DelegateCache.Instance.HasMultipleCores)) || Enumerable.Count(sameGroup, matcher.MatchesCoreKey) > 1;
            }
        }
        // Bits 1, 2, 4 and 8 of AllFlags become the four flag arguments; in
        // SYSTEM_CPU_SET_INFORMATION these are Parked, Allocated, AllocatedToTargetProcess and
        // RealTime.
        return new ThreadStatusFlags(
            matcher.Key.CpuSetId,
            matcher.Key.Group,
            matcher.Key.LogicalIndex,
            matcher.Key.CoreIndex,
            matcher.Key.EfficiencyClass,
            (matcher.Key.Flags & 1) != 0,
            (matcher.Key.Flags & 2) != 0,
            (matcher.Key.Flags & 4) != 0,
            (matcher.Key.Flags & 8) != 0,
            isPrimary);
    }

    /// <summary>
    /// Any failure yields group 0, so callers always get at least one group. When the process spans
    /// several groups, only the lowest id is kept and note lists all of them.
    /// </summary>
    private static IReadOnlyList<ushort> GetProcessGroupIds(Process process, out string note)
    {
        note = null;
        IntPtr handle = OpenProcess(0x1000u, false, (uint)process.Id);
        if (handle == IntPtr.Zero)
        {
            return [0];
        }
        try
        {
            ushort count = 0;
            // The first call with a zero count learns how many groups there are; error 122 is
            // expected here.
            if (!GetProcessGroupAffinity(handle, ref count, null) && Marshal.GetLastWin32Error() != 122)
            {
                return [0];
            }
            if (count == 0)
            {
                return [0];
            }
            var groups = new ushort[count];
            if (!GetProcessGroupAffinity(handle, ref count, groups))
            {
                return [0];
            }
            // Take(count) uses the count returned by the second call, which may be smaller than
            // the array.
            ushort[] distinct = Enumerable.ToArray(Enumerable.OrderBy(Enumerable.Distinct(Enumerable.Take(groups, count)), static x => x));
            if (distinct.Length > 1)
            {
                note = $"{StringTable.Get(425)}{distinct.Length}{StringTable.Get(426)}{string.Join(StringTable.Get(93), distinct)}{StringTable.Get(427)}";
                distinct = new ushort[] { distinct[0] };
            }
            // new ushort[1] is a single group 0.
            return distinct.Length == 0 ? new ushort[1] : distinct;
        }
        catch (EntryPointNotFoundException)
        {
            return [0];
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Keeps only CPU sets in the given groups, then returns those IsPreferredActive accepts,
    /// ordered by group and then node index. Slot indexes of preferred sets rejected as inactive go
    /// into exclusionNote. If no preferred set is active, the first set IsPrimaryActive accepts is
    /// returned alone, or an empty list if there is none.
    /// </summary>
    private static IReadOnlyList<ThreadStatusFlags> SelectPreferredCpuSets(ProcessRule rule, IReadOnlyList<ThreadStatusFlags> cpuSets, IReadOnlyList<ushort> groupIds, out string exclusionNote)
    {
        var selector = new PrimaryCoreSelector();
        selector.GroupIds = groupIds;
        selector.Source = rule;
        exclusionNote = null;
        // Allowed core ids that fail the InCoreRange check are dropped before the selector's
        // predicates use the set.
        selector.PreferredCores = Enumerable.ToHashSet(Enumerable.Where(selector.Source.AllowedCoreIds, DelegateCache.Instance.InCoreRange));
        ThreadStatusFlags[] inGroup = Enumerable.ToArray(Enumerable.Where(cpuSets, selector.IsInGroupIds));
        List<ThreadStatusFlags> preferred = Enumerable.ToList(Enumerable.ThenBy(Enumerable.OrderBy(Enumerable.Where(inGroup, selector.IsPreferredActive), DelegateCache.Instance.GetCoreGroupId), DelegateCache.Instance.GetCoreNodeIndex));
        byte[] skipped = Enumerable.ToArray(Enumerable.OrderBy(Enumerable.Distinct(Enumerable.Select(Enumerable.Where(inGroup, selector.IsPreferredInactive), DelegateCache.Instance.GetCoreSlotIndex)), static x => x));
        if (skipped.Length != 0)
        {
            exclusionNote = StringTable.Get(428) + string.Join(StringTable.Get(93), skipped) + StringTable.Get(429);
        }
        if (preferred.Count > 0)
        {
            return preferred;
        }
        ThreadStatusFlags fallback = Enumerable.FirstOrDefault(inGroup, selector.IsPrimaryActive);
        if (fallback is not null)
        {
            IReadOnlyList<ThreadStatusFlags> single = [fallback];
            return single;
        }
        return [];
    }
}
