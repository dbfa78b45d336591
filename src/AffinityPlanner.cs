/*
 * Plans and applies per-process and per-thread CPU placement and scheduling priority on Windows,
 * working through thread handles opened by id and native calls. The main path is ApplyToPid: under
 * BusiestThreadPinLock it finds the busiest thread and undoes any earlier pin through
 * ReleaseCoreLocked. It then stores the new thread id, and ApplyCoreMask records the thread's
 * original priority and CPU sets before it changes them. Per-process ProcessState entries in
 * BusiestThreadPins hold the pinned thread, the saved settings and a move counter, so release can
 * restore later. Other helpers build affinity masks, format core lists and map logical core
 * indices to CPU set ids through a lazily built cache guarded by cpuSetMapLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    /// <summary>
    /// Normalizes a rule in place before use: it rewrites one mode alias to mode 39 and makes sure
    /// the primary core is allowed. For mode 39 only, it also picks a secondary core and adds the
    /// sibling cores of both the primary and the secondary to AllowedCoreIds.
    /// </summary>
    private static void ApplySettings(ProcessRule rule)
    {
        if (string.Equals(rule.CoreMode, StringTable.Get(155), StringComparison.OrdinalIgnoreCase))
        {
            rule.CoreMode = StringTable.Get(39);
        }

        // A negative PrimaryCoreId means no primary core, so nothing is added.
        if (rule.PrimaryCoreId >= 0 && !rule.AllowedCoreIds.Contains(rule.PrimaryCoreId))
        {
            rule.AllowedCoreIds.Add(rule.PrimaryCoreId);
        }

        // Every step below applies only to mode 39, which includes the alias rewritten above.
        if (rule.CoreMode != StringTable.Get(39))
        {
            return;
        }

        // When the secondary matches the primary, it becomes the first allowed core that differs
        // from the primary. If no such core exists, it stays equal to the primary.
        if (rule.SecondaryCoreId == rule.PrimaryCoreId)
        {
            rule.SecondaryCoreId = rule.AllowedCoreIds.FirstOrDefault(core => core != rule.PrimaryCoreId, rule.PrimaryCoreId);
        }

        if (!rule.AllowedCoreIds.Contains(rule.SecondaryCoreId))
        {
            rule.AllowedCoreIds.Add(rule.SecondaryCoreId);
        }

        // The cores come from CoresForIndex, so each added set is either a topology group or an
        // even/odd pair. Duplicates are skipped, so the list stays free of repeats.
        foreach (var core in CoresForIndex(rule.PrimaryCoreId)
            .Concat(CoresForIndex(rule.SecondaryCoreId)))
        {
            if (!rule.AllowedCoreIds.Contains(core))
            {
                rule.AllowedCoreIds.Add(core);
            }
        }
    }

    /// <summary>
    /// Builds a mask from the core group that contains the given core, not from the core alone.
    /// </summary>
    private static ulong CoreMaskOf(int core)
    {
        return CoresToMask(CoresForIndex(core));
    }

    /// <summary>
    /// Sets one bit for each logical processor from 0 up to the reported count minus one.
    /// </summary>
    private static ulong AllCoreMask()
    {
        return CoresToMask(Enumerable.Range(0, CpuTopology.LogicalProcessorCount()));
    }

    /// <summary>
    /// Returns the logical processors that share a core group with the given index. It uses the
    /// topology catalog when one of its groups contains the index, and an even/odd pair otherwise.
    /// </summary>
    private static IReadOnlyList<int> CoresForIndex(int primaryCore)
    {
        var coreCount = CpuTopology.LogicalProcessorCount();
        // With no reported processors, core 0 alone is returned so callers always get at least one
        // entry.
        if (coreCount <= 0)
        {
            return new SingleItemList<int>(0);
        }

        // Clamps the index into range. For example, -3 becomes 0, and 9 with 8 processors becomes
        // 7.
        primaryCore = Math.Max(0, Math.Min(primaryCore, coreCount - 1));

        // The catalog may be null, and no group may contain the index. Both cases fall through to
        // the pairing below.
        var catalog = CpuTopology.GetCoreGroups();
        var group = catalog is null
            ? null
            : catalog.GetGroups().FirstOrDefault(candidate => candidate.GetThreadIds().Contains(primaryCore));
        if (group is not null)
        {
            return group.GetThreadIds();
        }

        // Rounds down to an even index and adds the next one if it exists. For example, with 8
        // processors, core 5 gives {4, 5}. With 7 processors, core 6 gives {6}, because 7 is out
        // of range.
        var normalizedPrimary = primaryCore % 2 == 0 ? primaryCore : primaryCore - 1;
        var fallback = new List<int> { normalizedPrimary };
        if (normalizedPrimary + 1 < coreCount)
        {
            fallback.Add(normalizedPrimary + 1);
        }

        return fallback;
    }

    /// <summary>
    /// Sets PriorityBoostEnabled on the process rather than only reading it. It records either a
    /// success text or the exception message, then joins the detail behind a prefix.
    /// </summary>
    private static string DescribePriorityBoost(Process process)
    {
        var detail = new List<string>();
        try
        {
            process.PriorityBoostEnabled = true;
            detail.Add(StringTable.Get(156));
        }
        catch (Exception ex)
        {
            detail.Add(StringTable.Get(157) + ex.Message);
        }

        return StringTable.Get(158) + string.Join(StringTable.Get(159), detail);
    }

    /// <summary>
    /// Chooses one action per rule, and the order of checks matters. Mode 66 only tags the profile.
    /// A priority profile hands off to ApplyPriority. Known modes only tag. Ids gathered from the
    /// profile get thread priority. Any mode other than 39 tags and stops. Mode 39 sets priority on
    /// the two busiest threads.
    /// </summary>
    private static void ApplyToProcess(Process process, ProcessRule rule, ProcessProfile profile)
    {
        if (rule.CoreMode == StringTable.Get(66))
        {
            profile.AddTagCount(StringTable.Get(160));
            return;
        }

        if (HasPriorityProfile(rule))
        {
            ApplyPriority(process, rule, profile);
            return;
        }

        // Collects the profile's min and max values, entry ids and CPU ids into one list. Each
        // value is later passed to ApplyPriorityToThread as a thread id.
        var cpuSets = new List<int>();
        if (profile.GetMinCores() is { } minCore)
        {
            cpuSets.Add(minCore);
        }
        if (profile.GetMaxCores() is { } maxCore)
        {
            cpuSets.Add(maxCore);
        }
        foreach (var entry in profile.GetEntries())
        {
            cpuSets.Add(entry.GetEntryId());
        }
        foreach (var cpuId in profile.GetCpuIds())
        {
            cpuSets.Add(cpuId);
        }

        // Removes duplicates so that no id is opened and changed twice.
        cpuSets = cpuSets.Distinct().ToList();

        // Known modes return here even when ids were gathered, so the list is not used for them.
        if (IsKnownMode(rule.CoreMode))
        {
            profile.AddTagCount(rule.CoreMode == StringTable.Get(62)
                ? StringTable.Get(162)
                : ProcessRule.FormatCoreMode(rule.CoreMode) + StringTable.Get(161));
            return;
        }

        // When the profile supplies any ids, those ids are changed and the busiest-thread
        // selection below is skipped.
        if (cpuSets.Count > 0)
        {
            foreach (var threadId in cpuSets)
            {
                ApplyPriorityToThread(threadId, rule.ThreadPriority, rule.ThreadIoPriority, StringTable.Get(163), profile);
            }
            return;
        }

        if (rule.CoreMode != StringTable.Get(39))
        {
            profile.AddTagCount(StringTable.Get(164));
            return;
        }

        // Sets priority on at most two threads, as returned by PickTopThreads.
        foreach (var thread in PickTopThreads(process, 2))
        {
            ApplyPriorityToThread(thread.ThreadId, rule.ThreadPriority, rule.ThreadIoPriority, StringTable.Get(165), profile);
        }
    }

    /// <summary>
    /// Creates and stores an empty state on first use for a pid, so later calls for the same pid
    /// share one object. ApplyToPid calls it while holding BusiestThreadPinLock.
    /// </summary>
    private static ProcessState GetOrCreateState(int pid)
    {
        if (!BusiestThreadPins.TryGetValue(pid, out var state))
        {
            state = new ProcessState();
            BusiestThreadPins[pid] = state;
        }

        return state;
    }

    /// <summary>
    /// Returns the pinned thread id for the pid, or 0 when the pid has no state or no pin.
    /// </summary>
    public int GetPreferredCore(int pid)
    {
        lock (BusiestThreadPinLock)
        {
            return BusiestThreadPins.TryGetValue(pid, out var state) ? state.PinnedThreadId : 0;
        }
    }

    /// <summary>
    /// Returns the state's moveCount, which ApplyToPid raises after each successful pin. It returns
    /// 0 for an unknown pid.
    /// </summary>
    public int GetCurrentCore(int pid)
    {
        lock (BusiestThreadPinLock)
        {
            return BusiestThreadPins.TryGetValue(pid, out var state) ? state.moveCount : 0;
        }
    }

    /// <summary>
    /// Pins a process's busiest thread and returns a report text. It returns null when the mode is
    /// not one of the two handled modes, when no busiest thread is found, or when the busiest
    /// thread is already pinned. If applying fails, it returns the error text. Exceptions from
    /// Process.GetProcessById propagate out of the lock.
    /// </summary>
    public string? ApplyToPid(int pid, ProcessRule rule)
    {
        var mode = rule.CoreMode;
        // Only modes 60 and 61 are handled here; any other mode returns null.
        if (mode != StringTable.Get(61) && mode != StringTable.Get(60))
        {
            return null;
        }

        lock (BusiestThreadPinLock)
        {
            using (var process = Process.GetProcessById(pid))
            {
                var state = GetOrCreateState(pid);
                // When the busiest thread is already the pinned one, the call returns before any
                // release, so repeated calls do not churn a stable pin.
                var busiest = PickBusiestThread(process);
                if (busiest is not { } thread || thread.ThreadId == state.PinnedThreadId)
                {
                    return null;
                }

                // Read the old thread id before releasing. ReleaseCoreLocked restores whatever
                // thread PinnedThreadId names, so the new id must be stored only after the old
                // thread has been restored.
                var previousThreadId = state.PinnedThreadId;
                ReleaseCoreLocked(pid);
                state.PinnedThreadId = thread.ThreadId;
                // Mode 60 sets only the ideal processor; mode 61 applies CPU sets for
                // PrimaryCoreId.
                var pinned = ApplyCoreMask(state, thread.ThreadId, rule, out _, rule.CoreMode == StringTable.Get(60));
                if (!pinned.GetIsValid())
                {
                    // Undone so the thread is not reported as pinned and the next call tries again.
                    ReleaseCoreLocked(pid);
                    return pinned.ErrorMessage;
                }

                // Counted only after a successful pin, so a failed attempt leaves the count
                // unchanged.
                state.moveCount++;

                // A fresh profile carries only the new thread id as its min-cores value for
                // ApplyPriority.
                var profile = new ProcessProfile();
                profile.SetMinCores(thread.ThreadId);
                ApplyPriority(process, rule, profile);

                // A previous id of 0 means nothing was pinned before, so the text without a "from"
                // thread is used.
                if (previousThreadId != 0)
                {
                    return StringTable.Get(166) + previousThreadId +
                           StringTable.Get(167) + thread.ThreadId +
                           StringTable.Get(168) + thread.Load.ToString(StringTable.Get(32)) +
                           StringTable.Get(169);
                }

                return StringTable.Get(170) + thread.ThreadId +
                       StringTable.Get(168) + thread.Load.ToString(StringTable.Get(32)) +
                       StringTable.Get(169);
            }
        }
    }

    /// <summary>
    /// Checks that the pinned thread still has exactly the CPU set ids mapped from PrimaryCoreId
    /// and, when a fixed priority is requested, that the priority matches. On failures after the
    /// query, cpuSetIds keeps the ids that were read.
    /// </summary>
    private bool TryReadAffinity(int pid, ProcessRule rule, out uint[] cpuSetIds)
    {
        cpuSetIds = Array.Empty<uint>();
        var threadId = GetOrCreateState(pid).PinnedThreadId;
        if (threadId == 0)
        {
            return false;
        }

        var handle = OpenThread(2112, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // A query failure or an empty CPU set list both count as not applied.
            if (!QueryCpuSetIds(handle, out cpuSetIds, out _) || cpuSetIds.Length == 0)
            {
                return false;
            }

            // The expected ids come from the single primary core's bit, not from its core group.
            // An empty mapping counts as a mismatch.
            var expectedIds = MapCoresToIds(CoresToMask(new SingleItemList<int>(rule.PrimaryCoreId)));
            if (expectedIds.Count == 0 || !SameElements(expectedIds, cpuSetIds))
            {
                return false;
            }

            // The priority is compared only when the rule has no priority profile and asks for a
            // concrete priority. The value from table entry 171 skips the check.
            if (!HasPriorityProfile(rule) && rule.ThreadPriority != StringTable.Get(171))
            {
                var expectedPriority = ParsePriorityLevel(rule.ThreadPriority, out _);
                if (GetThreadPriority(handle) != expectedPriority)
                {
                    return false;
                }
            }

            return true;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Checks the pinned thread's ideal processor instead of its CPU sets. cpuSetIds is always
    /// returned empty.
    /// </summary>
    private bool TryVerifyAffinity(int pid, ProcessRule rule, out uint[] cpuSetIds)
    {
        cpuSetIds = Array.Empty<uint>();
        var threadId = GetOrCreateState(pid).PinnedThreadId;
        if (threadId == 0)
        {
            return false;
        }

        // A pid with no pinned thread returns false above, before this comparison.
        if (GetIdealCore(threadId) != rule.PrimaryCoreId)
        {
            return false;
        }

        var handle = OpenThread(2112, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            if (!HasPriorityProfile(rule) && rule.ThreadPriority != StringTable.Get(171))
            {
                var expectedPriority = ParsePriorityLevel(rule.ThreadPriority, out _);
                if (GetThreadPriority(handle) != expectedPriority)
                {
                    return false;
                }
            }

            return true;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Public entry that takes BusiestThreadPinLock around ReleaseCoreLocked; the state entry
    /// itself is kept.
    /// </summary>
    public void ReleaseCore(int pid)
    {
        lock (BusiestThreadPinLock)
        {
            ReleaseCoreLocked(pid);
        }
    }

    /// <summary>
    /// Restores the pinned thread and then drops the pid's state, which also discards its
    /// moveCount.
    /// </summary>
    public void RemoveState(int pid)
    {
        lock (BusiestThreadPinLock)
        {
            ReleaseCoreLocked(pid);
            BusiestThreadPins.Remove(pid);
        }
    }

    /// <summary>
    /// Undoes the changes on the thread whose id is in PinnedThreadId. It restores the priority and
    /// CPU sets that ApplyCoreMask recorded, or the handle defaults when none were recorded. The
    /// caller must hold BusiestThreadPinLock.
    /// </summary>
    private void ReleaseCoreLocked(int pid)
    {
        var state = BusiestThreadPins.TryGetValue(pid, out var existing) ? existing : null;
        var threadId = state != null ? state.PinnedThreadId : 0;
        // The pin is cleared before the thread is opened, so the state no longer names the thread
        // even if the open below fails.
        if (state != null)
        {
            state.PinnedThreadId = 0;
        }

        // Without a pinned thread there is nothing to restore, but any saved values are still
        // cleared.
        if (threadId == 0)
        {
            ResetState(state);
            return;
        }

        var handle = OpenThread(3168, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            ResetState(state);
            return;
        }

        try
        {
            // Priority is restored only when ApplyCoreMask recorded one. It records none for rules
            // with a priority profile or when reading the priority failed.
            if (state?.originalPriority is { } originalPriority)
            {
                SetThreadPriority(handle, originalPriority);
            }

            // Saved CPU sets take precedence. Returning inside the try still runs the finally
            // block, so the handle is closed and the state is reset.
            if (state != null && state.hasSavedCpuSets)
            {
                var previousIds = state.savedCpuSetIds;
                if (previousIds != null && previousIds.Length > 0)
                {
                    try
                    {
                        SetThreadSelectedCpuSets(handle, state.savedCpuSetIds, (uint)state.savedCpuSetIds.Length);
                        return;
                    }
                    catch (EntryPointNotFoundException)
                    {
                        return;
                    }
                }
            }

            // Reached only when no CPU sets were saved.
            RestoreHandleDefaults(handle);
        }
        finally
        {
            CloseHandle(handle);
            ResetState(state);
        }
    }

    /// <summary>
    /// Clears the saved priority and CPU sets. PinnedThreadId and moveCount are left untouched.
    /// </summary>
    private static void ResetState(ProcessState? state)
    {
        if (state == null)
        {
            return;
        }

        state.originalPriority = null;
        state.savedCpuSetIds = Array.Empty<uint>();
        state.hasSavedCpuSets = false;
    }

    /// <summary>
    /// Records the thread's current priority and CPU sets in state so ReleaseCoreLocked can undo
    /// them, then applies the rule's priority. It then sets either the ideal processor or CPU sets
    /// for PrimaryCoreId. These values are saved before anything is changed, so release restores
    /// what the thread had before the pin.
    /// </summary>
    private ValidationResult ApplyCoreMask(ProcessState state, int threadId, ProcessRule rule, out uint[] appliedCpuSetIds, bool idealProcessorOnly = false)
    {
        appliedCpuSetIds = Array.Empty<uint>();
        var handle = OpenThread(3168, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return ValidationResult.Create(StringTable.Get(86) + Marshal.GetLastWin32Error());
        }

        try
        {
            var originalPriority = GetThreadPriority(handle);
            // A result of int.MaxValue is treated as a failed read and saves nothing, so release
            // will not write it back.
            state.originalPriority = !HasPriorityProfile(rule) && originalPriority != int.MaxValue
                ? (int?)originalPriority
                : null;
            // An empty or failed query leaves hasSavedCpuSets false, and release then falls back
            // to handle defaults.
            state.hasSavedCpuSets = QueryCpuSetIds(handle, out var previousIds, out _) && previousIds.Length != 0;
            state.savedCpuSetIds = state.hasSavedCpuSets ? previousIds : Array.Empty<uint>();

            var prioritySet = true;
            var priorityError = 0;
            if (!HasPriorityProfile(rule) && rule.ThreadPriority != StringTable.Get(171))
            {
                prioritySet = SetThreadPriority(handle, ParsePriorityLevel(rule.ThreadPriority, out _));
                if (!prioritySet)
                {
                    priorityError = Marshal.GetLastWin32Error();
                }
            }

            // In this path the result reflects only the ideal processor, and a priority failure is
            // not reported.
            if (idealProcessorOnly)
            {
                // A negative primary core is clamped to 0. A return value of uint.MaxValue is
                // treated as a failure.
                if (SetThreadIdealProcessor(handle, (uint)Math.Max(0, rule.PrimaryCoreId)) == uint.MaxValue)
                {
                    return ValidationResult.Create(StringTable.Get(172) + Marshal.GetLastWin32Error());
                }

                // The ideal core is read back, because a call that did not fail may still leave a
                // different core than requested.
                var idealCore = GetIdealCore(threadId);
                return idealCore != rule.PrimaryCoreId
                    ? ValidationResult.Create(StringTable.Get(173) + rule.PrimaryCoreId + StringTable.Get(174) + idealCore)
                    : ValidationResult.Success(StringTable.Get(175));
            }

            // Applies only the primary core itself, not its core group.
            var applied = ApplyMasksToHandle(handle, new SingleItemList<int>(rule.PrimaryCoreId), rule.PrimaryCoreId, out appliedCpuSetIds);
            // An affinity failure is returned as is. A successful affinity with a failed priority
            // is still a success, with the priority error code appended to the detail.
            if (!applied.GetIsValid() || prioritySet)
            {
                return applied;
            }

            return ValidationResult.Success(applied.GetDetail() + StringTable.Get(176) + priorityError + StringTable.Get(177));
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Applies the same priority settings to each thread id that GetThreadIds returns for the
    /// process.
    /// </summary>
    private static void ApplyPriorityToAll(Process process, string threadPriority, string ioPriority, string label, ProcessProfile profile)
    {
        foreach (var threadId in GetThreadIds(process))
        {
            ApplyPriorityToThread(threadId, threadPriority, ioPriority, label, profile);
        }
    }

    /// <summary>
    /// Sets a thread's scheduling priority and then its I/O priority hint, writing each outcome
    /// into the profile as a tag or an error name. A priority failure does not stop the I/O step.
    /// </summary>
    private static void ApplyPriorityToThread(int threadId, string threadPriority, string ioPriority, string label, ProcessProfile profile)
    {
        var handle = OpenThread(1056, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            profile.AddName(label + StringTable.Get(178) + Marshal.GetLastWin32Error());
            return;
        }

        try
        {
            // This value means the thread priority is left alone. The return also skips the I/O
            // priority step.
            if (threadPriority == StringTable.Get(171))
            {
                profile.AddTagCount(label + StringTable.Get(179));
                return;
            }

            // downgraded is true only when the requested level needed the privilege and it was not
            // enabled.
            var priority = ParsePriorityLevel(threadPriority, out var downgraded);
            if (SetThreadPriority(handle, priority))
            {
                profile.AddTagCount(downgraded ? label + StringTable.Get(181) : label + StringTable.Get(180) + threadPriority);
            }
            else
            {
                profile.AddName(label + StringTable.Get(182) + Marshal.GetLastWin32Error());
            }

            var ioHint = ParseIoPriority(ioPriority);
            var ioLabel = ioPriority;
            // Hint 3 is used only when the privilege is enabled. Otherwise it drops to hint 2, and
            // the report uses a different label.
            if (ioHint == 3u && !IoPriorityPrivilegeEnabled.Value)
            {
                ioHint = 2u;
                ioLabel = StringTable.Get(183);
            }

            // A status of 0 counts as success; any other status is reported in the format from
            // table entry 186.
            var status = NtSetInformationThread(handle, 22, ref ioHint, 4);
            if (status == 0)
            {
                profile.AddTagCount(label + StringTable.Get(184) + ioLabel);
                return;
            }

            profile.AddName(label + StringTable.Get(185) + status.ToString(StringTable.Get(186)));
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Maps known priority names to numeric levels. Any unmatched value gives 2 with downgraded
    /// false. One name depends on the privilege through ResolvePriorityDefault.
    /// </summary>
    private static int ParsePriorityLevel(string value, out bool downgraded)
    {
        downgraded = false;
        if (value == StringTable.Get(187))
        {
            return -15;
        }
        if (value == StringTable.Get(188))
        {
            return -2;
        }
        if (value == StringTable.Get(189))
        {
            return 0;
        }
        if (value == StringTable.Get(190))
        {
            return -1;
        }
        if (value == StringTable.Get(191))
        {
            return 1;
        }
        if (value == StringTable.Get(192))
        {
            return 2;
        }
        if (value == StringTable.Get(193))
        {
            return ResolvePriorityDefault(out downgraded);
        }

        return 2;
    }

    /// <summary>
    /// Returns 15 when IoPriorityPrivilegeEnabled is true. Otherwise it returns 2 and sets
    /// downgraded so callers can report the substitution.
    /// </summary>
    private static int ResolvePriorityDefault(out bool downgraded)
    {
        if (IoPriorityPrivilegeEnabled.Value)
        {
            downgraded = false;
            return 15;
        }

        downgraded = true;
        return 2;
    }

    /// <summary>
    /// Maps names to hints 0, 1 and 3; any other value gives 2.
    /// </summary>
    private static uint ParseIoPriority(string value)
    {
        if (value == StringTable.Get(194))
        {
            return 0u;
        }
        if (value == StringTable.Get(195))
        {
            return 1u;
        }
        if (value == StringTable.Get(196))
        {
            return 3u;
        }

        return 2u;
    }

    /// <summary>
    /// Tries to enable the privilege named by table entry 197 on the current process token, and
    /// returns false on any failing step. The token handle is closed in every case once it has been
    /// opened.
    /// </summary>
    private static bool TryEnableIoPriorityPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), 40u, out var token))
        {
            return false;
        }

        try
        {
            if (!LookupPrivilegeValue(null, StringTable.Get(197), out var luid))
            {
                return false;
            }

            var privileges = new TokenPrivileges
            {
                PrivilegeCount = 1u,
                Privileges = new LuidAndAttributes
                {
                    Luid = luid,
                    Attributes = 2u,
                },
            };

            // AdjustTokenPrivileges can return true without granting the privilege. The last error
            // is therefore cleared first and checked afterwards, so a stale error cannot cause a
            // false failure.
            Marshal.SetLastPInvokeError(0);
            return AdjustTokenPrivileges(token, false, ref privileges, 0u, IntPtr.Zero, IntPtr.Zero) &&
                   Marshal.GetLastPInvokeError() == 0;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Applies or skips a process-wide mask depending on CoreMode. Paths that change nothing report
    /// the current affinity in appliedMask with a null error. Modes 63 and 64, and any mode
    /// IsKnownMode rejects, set the mask through TryApplyProcessMask.
    /// </summary>
    private bool TryApplyMask(ProcessRule rule, Process process, ulong mask, out ulong appliedMask, out string? error, out string detail)
    {
        if (rule.CoreMode == StringTable.Get(67))
        {
            appliedMask = GetProcessorAffinity(process);
            // In mode 67, a negative primary core means no CPU sets are applied, and only the
            // status is reported.
            if (rule.PrimaryCoreId < 0)
            {
                error = null;
                detail = StringTable.Get(198) + PollCpuSetStatus(process);
                return true;
            }

            return TryApplyCpuSets(process, rule, out error, out detail);
        }

        // Mode 39 leaves process affinity unchanged, because its placement happens per thread
        // elsewhere.
        if (rule.CoreMode == StringTable.Get(39))
        {
            appliedMask = GetProcessorAffinity(process);
            error = null;
            detail = StringTable.Get(199);
            return true;
        }

        var mode = rule.CoreMode;
        // This branch does the same as the unknown-mode fallback at the end, but is checked before
        // IsKnownMode.
        if (mode == StringTable.Get(63) || mode == StringTable.Get(64))
        {
            var applied = TryApplyProcessMask(process, mask, out appliedMask, out error);
            detail = applied ? StringTable.Get(201) : StringTable.Get(200) + error + StringTable.Get(150);
            return applied;
        }

        if (IsKnownMode(rule.CoreMode))
        {
            appliedMask = GetProcessorAffinity(process);
            error = null;
            detail = ProcessRule.FormatCoreMode(rule.CoreMode) + StringTable.Get(202);
            return true;
        }

        var result = TryApplyProcessMask(process, mask, out appliedMask, out error);
        detail = result ? StringTable.Get(201) : StringTable.Get(200) + error + StringTable.Get(150);
        return result;
    }

    /// <summary>
    /// Modes 40, 66 and 39 all produce the same text from table entry 204. Mode 67 prefixes the
    /// core list, and every other mode shows the plain list.
    /// </summary>
    private static string DescribeMask(ProcessRule rule, ulong mask)
    {
        if (rule.CoreMode == StringTable.Get(67))
        {
            return StringTable.Get(203) + FormatCoreList(mask);
        }
        if (rule.CoreMode == StringTable.Get(40))
        {
            return StringTable.Get(204);
        }
        if (rule.CoreMode == StringTable.Get(66))
        {
            return StringTable.Get(204);
        }
        if (rule.CoreMode != StringTable.Get(39))
        {
            return FormatCoreList(mask);
        }

        return StringTable.Get(204);
    }

    /// <summary>
    /// Any exception, such as from a process that has exited or cannot be queried, gives the
    /// fallback text.
    /// </summary>
    private static string GetPriorityClassName(Process process)
    {
        try
        {
            return process.PriorityClass.ToString();
        }
        catch
        {
            return StringTable.Get(91);
        }
    }

    /// <summary>
    /// Any failure reading the affinity gives the fallback text from table entry 205.
    /// </summary>
    private static string GetAffinityText(Process process)
    {
        try
        {
            return FormatCoreList(GetProcessorAffinity(process));
        }
        catch
        {
            return StringTable.Get(205);
        }
    }

    private static ulong GetProcessorAffinity(Process process)
    {
        return (ulong)process.ProcessorAffinity;
    }

    /// <summary>
    /// Lists the set bit positions from 0 to 63. For example, mask 11 (binary 1011) gives cores 0,
    /// 1 and 3 joined by the table 159 separator. Mask 0 gives the text from table entry 206.
    /// </summary>
    private static string FormatCoreList(ulong affinity)
    {
        var cores = new List<int>();
        for (var core = 0; core < 64; core++)
        {
            if ((affinity & (1UL << core)) != 0)
            {
                cores.Add(core);
            }
        }

        return cores.Count == 0 ? StringTable.Get(206) : string.Join(StringTable.Get(159), cores.Select(core => core.ToString()));
    }

    /// <summary>
    /// Removes every occurrence of table entry 33 and then parses using the current culture.
    /// Anything unparsable gives 0.
    /// </summary>
    private static double ParseLocalizedNumber(string value)
    {
        if (!double.TryParse(value.Replace(StringTable.Get(33), string.Empty), out var result))
        {
            return 0;
        }
        return result;
    }

    /// <summary>
    /// Returns a name for the thread's current I/O hint. Hints 0, 1 and 3 map to the names
    /// ParseIoPriority accepts, and any other hint maps to table entry 189. An open or query
    /// failure gives table entry 205.
    /// </summary>
    private static string GetThreadIoPriorityName(int threadId)
    {
        var handle = OpenThread(1088, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return StringTable.Get(205);
        }

        try
        {
            uint ioHint = 0u;
            if (NtQueryInformationThread(handle, 22, ref ioHint, 4, IntPtr.Zero) != 0)
            {
                return StringTable.Get(205);
            }

            return ioHint switch
            {
                0u => StringTable.Get(194),
                1u => StringTable.Get(195),
                3u => StringTable.Get(196),
                _ => StringTable.Get(189)
            };
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Clears the thread's CPU sets and then tries CPU sets built from the mask. It falls back to a
    /// hard affinity mask when no ids map or the set call fails. The ideal processor is set after
    /// either path, and its result is ignored.
    /// </summary>
    private static ValidationResult SetAffinityWithPriority(int threadId, ulong mask, int? idealCore)
    {
        var handle = OpenThread(3168, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return ValidationResult.Create(StringTable.Get(86) + Marshal.GetLastWin32Error());
        }

        try
        {
            ClearThreadAffinity(handle);
            var cpuSetIds = MapCoresToIds(mask);
            // An empty id list means the mask has no bits with known CPU set ids, so the hard mask
            // is used instead.
            if (cpuSetIds.Count > 0 && SetThreadSelectedCpuSets(handle, cpuSetIds.ToArray(), (uint)cpuSetIds.Count))
            {
                if (idealCore.HasValue)
                {
                    SetThreadIdealProcessor(handle, (uint)Math.Max(0, idealCore.Value));
                }
                return ValidationResult.Success(StringTable.Get(207));
            }

            // A zero return, which is the previous mask, is the failure signal here.
            if (SetThreadAffinityMask(handle, (nint)mask) == IntPtr.Zero)
            {
                return ValidationResult.Create(StringTable.Get(208) + Marshal.GetLastWin32Error());
            }

            if (idealCore.HasValue)
            {
                SetThreadIdealProcessor(handle, (uint)Math.Max(0, idealCore.Value));
            }
            return ValidationResult.Success(StringTable.Get(209));
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Clears the CPU sets first, so only the hard affinity mask constrains the thread.
    /// </summary>
    private static ValidationResult SetAffinityMask(int threadId, ulong mask)
    {
        var handle = OpenThread(3168, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return ValidationResult.Create(StringTable.Get(86) + Marshal.GetLastWin32Error());
        }

        try
        {
            ClearThreadAffinity(handle);
            return SetThreadAffinityMask(handle, (nint)mask) != IntPtr.Zero
                ? ValidationResult.Success(StringTable.Get(210))
                : ValidationResult.Create(StringTable.Get(211) + Marshal.GetLastWin32Error());
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// A negative core is clamped to 0, and a return value of uint.MaxValue is reported as a
    /// failure.
    /// </summary>
    private static ValidationResult SetIdealProcessor(int threadId, int core)
    {
        var handle = OpenThread(3168, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return ValidationResult.Create(StringTable.Get(86) + Marshal.GetLastWin32Error());
        }

        try
        {
            return SetThreadIdealProcessor(handle, (uint)Math.Max(0, core)) != uint.MaxValue
                ? ValidationResult.Success(StringTable.Get(212))
                : ValidationResult.Create(StringTable.Get(172) + Marshal.GetLastWin32Error());
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// A null list with a count of 0 clears the thread's CPU set assignment. Any exception is
    /// swallowed so callers continue on systems without this API.
    /// </summary>
    private static void ClearThreadAffinity(nint handle)
    {
        try
        {
            SetThreadSelectedCpuSets(handle, IntPtr.Zero, 0u);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Converts mask bits 0 to 63 into CPU set ids, silently skipping bits with no known id. For
    /// example, mask 5 with a map {0: 256, 2: 258} gives [256, 258]. An empty result means no ids
    /// were mapped.
    /// </summary>
    private static List<uint> MapCoresToIds(ulong mask)
    {
        LoadCoreIdMap();
        if (cpuSetIdsByCore == null)
        {
            return new List<uint>();
        }

        var cpuSetIds = new List<uint>();
        for (var core = 0; core < 64; core++)
        {
            if ((mask & (1UL << core)) != 0 && cpuSetIdsByCore.TryGetValue(core, out var cpuSetId))
            {
                cpuSetIds.Add(cpuSetId);
            }
        }

        return cpuSetIds;
    }

    /// <summary>
    /// Builds the core-to-id cache once under cpuSetMapLock. A run that ends early or finds no
    /// entries leaves the cache null, so the next call retries. A missing library or entry point
    /// stores an empty map, which stops further attempts.
    /// </summary>
    private static void LoadCoreIdMap()
    {
        lock (cpuSetMapLock)
        {
            if (cpuSetIdsByCore != null)
            {
                return;
            }

            try
            {
                // The first call asks only for the buffer size; a failure with any error other
                // than 122 ends the load.
                if (!GetSystemCpuSetInformation(IntPtr.Zero, 0, out var length, IntPtr.Zero, 0u) &&
                    Marshal.GetLastWin32Error() != 122)
                {
                    return;
                }

                if (length <= 0)
                {
                    return;
                }

                var buffer = Marshal.AllocHGlobal(length);
                var map = new Dictionary<int, uint>();
                try
                {
                    if (!GetSystemCpuSetInformation(buffer, length, out length, IntPtr.Zero, 0u))
                    {
                        return;
                    }

                    // Walks variable-size entries, each starting with its own size. A size under
                    // 12, or one that would run past the data, stops the walk so reads stay inside
                    // the buffer.
                    var offset = 0;
                    while (offset + 12 <= length)
                    {
                        var entrySize = Marshal.ReadInt32(buffer, offset);
                        if (entrySize < 12 || offset + entrySize > length)
                        {
                            break;
                        }

                        // Only entries whose field at offset 4 is zero and that are at least 20
                        // bytes long are read.
                        if (Marshal.ReadInt32(buffer, offset + 4) == 0 && entrySize >= 20)
                        {
                            var cpuSetId = (uint)Marshal.ReadInt32(buffer, offset + 8);
                            var group = (ushort)Marshal.ReadInt16(buffer, offset + 12);
                            var logicalIndex = Marshal.ReadByte(buffer, offset + 14);
                            // Only group 0 with indices below 64 is kept, matching the 64-bit
                            // masks used elsewhere.
                            if (group == 0 && logicalIndex < 64)
                            {
                                map[logicalIndex] = cpuSetId;
                            }
                        }

                        offset += entrySize;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }

                // An empty map is not stored, which keeps the cache null so a later call retries
                // the load.
                if (map.Count > 0)
                {
                    cpuSetIdsByCore = map;
                }
            }
            catch (EntryPointNotFoundException)
            {
                cpuSetIdsByCore = new Dictionary<int, uint>();
            }
            catch (DllNotFoundException)
            {
                cpuSetIdsByCore = new Dictionary<int, uint>();
            }
        }
    }

    /// <summary>
    /// Returns one of four texts, one for each combination of the two flags.
    /// </summary>
    private static string DescribeFlags(bool first, bool second)
    {
        if (second & first)
        {
            return StringTable.Get(213);
        }
        if (second)
        {
            return StringTable.Get(214);
        }
        if (!first)
        {
            return StringTable.Get(215);
        }

        return StringTable.Get(216);
    }
}
