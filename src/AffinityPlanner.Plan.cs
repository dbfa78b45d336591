using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    /// <summary>
    /// Runs the placement path of the rule's mode. Modes 61 and 60 pin the render pair with CPU
    /// sets or with the ideal processor, the hard-mask mode also moves the other threads, the
    /// spread mode runs the spread and pinned passes, the managed mode stages its split, and every
    /// other mode takes the process-wide step alone. The key is flagged when no step failed.
    /// </summary>
    private CacheKey ResolvePlan(Process process, ProcessRule rule, ulong mask)
    {
        var mode = rule.CoreMode;
        if (mode == SpreadModeName)
        {
            return ApplyDualModeAffinity(process, rule, mask);
        }

        var profile = mode == StringTable.Get(61) ? ApplyRenderAffinity(process, rule, mask)
            : mode == StringTable.Get(60) ? ApplyBaseAffinity(process, rule, mask)
            : mode == FixedModeName ? ApplyIsolatedAffinity(process, rule, mask)
            : mode == ManagedModeName ? ApplyManagedAffinity(process, rule, mask)
            : ApplyProcessPlacement(process, rule, false);
        return new CacheKey(profile.NameSummary() == StringTable.Get(218), mask, process.ProcessName, profile);
    }

    /// <summary>
    /// Modes that place threads on their own path, and so leave the process mask and the thread
    /// priorities of the process-wide step alone.
    /// </summary>
    private static bool IsKnownMode(string mode)
    {
        return mode == AutoModeName || mode == FixedModeName || mode == SpreadModeName || mode == ManagedModeName
            || mode == StringTable.Get(61) || mode == StringTable.Get(60);
    }

    /// <summary>
    /// The process-wide step every mode starts with: the rule's process mask, the busiest thread
    /// pinned to the primary core (its id becomes MinCores, the sign of load), the eligible
    /// threads reported, and the thread priorities set.
    /// </summary>
    private ProcessProfile ApplyProcessPlacement(Process process, ProcessRule rule, bool idealProcessorOnly)
    {
        var profile = new ProcessProfile();
        if (TryApplyMask(rule, process, CoresToMask(rule.AllowedCoreIds), out var appliedMask, out _, out var detail))
        {
            profile.AddTagCount(detail);
        }
        else
        {
            profile.AddName(detail);
        }

        profile.AddTag(DescribeMask(rule, appliedMask));
        lock (BusiestThreadPinLock)
        {
            var state = GetOrCreateState(process.Id);
            if (PickBusiestThread(process) is { } busiest)
            {
                // Like ApplyToPid, the earlier thread is restored before the new one is pinned.
                if (busiest.ThreadId != state.PinnedThreadId)
                {
                    ReleaseCoreLocked(process.Id);
                    state.PinnedThreadId = busiest.ThreadId;
                    var pinned = ApplyCoreMask(state, busiest.ThreadId, rule, out _, idealProcessorOnly);
                    if (!pinned.GetIsValid())
                    {
                        profile.AddName(pinned.ErrorMessage!);
                    }
                }

                profile.SetMinCores(busiest.ThreadId);
            }
        }

        AppendAffinityReport(process, profile);
        ApplyToProcess(process, rule, profile);
        return profile;
    }

    /// <summary>
    /// The rule's usable CPU sets in the process's group. Null when there are none or the
    /// primary core is not among them; the error is null unless Windows gave one.
    /// </summary>
    private CoreSnapshot? SelectCores(Process process, ProcessRule rule, ProcessProfile profile, string label, out string? error)
    {
        var cpuSets = GetProcessCpuSets(process, out var discoveryError);
        if (cpuSets.Count == 0)
        {
            error = discoveryError == null ? null : label + discoveryError;
            return null;
        }

        error = null;
        var candidates = SelectPreferredCpuSets(rule, cpuSets, GetProcessGroupIds(process, out _), out var note);
        if (note != null)
        {
            profile.AddTag(label + note);
        }

        var coreMap = candidates.ToDictionary(cpuSet => (int)cpuSet.LogicalIndex);
        if (!coreMap.ContainsKey(rule.PrimaryCoreId))
        {
            return null;
        }

        return new CoreSnapshot(rule.PrimaryCoreId, coreMap.Keys.Order().ToArray(), coreMap);
    }

    /// <summary>
    /// The even core of the render pair: the rule's RenderCoreId when it names one, otherwise the
    /// first pair in CoreOrder. Both cores must be usable and apart from the primary core's pair;
    /// -1 when no pair fits.
    /// </summary>
    private static int ResolveRenderCore(ProcessRule rule, IReadOnlyList<int> coreIds, IReadOnlyDictionary<int, ThreadStatusFlags> coreMap, int primaryCore, ProcessProfile profile)
    {
        var automatic = rule.RenderCoreId < 0;
        foreach (var core in automatic ? CoreOrder : new[] { rule.RenderCoreId & ~1 })
        {
            if ((core | 1) != (primaryCore | 1) && IsSiblingPair(core, primaryCore, coreIds, coreMap))
            {
                var pair = core & ~1;
                if (automatic)
                {
                    profile.AddTag($"{StringTable.Get(560)}{pair}{StringTable.Get(225)}{pair}{StringTable.Get(93)}{pair ^ 1}{StringTable.Get(150)}");
                }

                return pair;
            }
        }

        return -1;
    }

    /// <summary>
    /// Undoes the staged placement of a process: the pinned thread's CPU sets and priority, the
    /// state file, the pool, the process CPU sets, the managed stage and the boosted priorities.
    /// </summary>
    private static void ReleaseProcess(Process process, int processId, FlagRecord options)
    {
        ScanOptions? state;
        lock (ScanOptionsLock)
        {
            ScanOptionsById.Remove(processId, out state);
        }

        if (state != null)
        {
            RestoreAffinity(state, process, null, null!);
        }

        DeleteStaleState(processId, options.Label);
        RestoreThreadAffinities(process, processId);
        PollCpuSetStatus(process);
        ForgetProcess(processId);
        ForgetProcess(process);
    }

    /// <summary>
    /// When the main thread has exited, the managed split starts over from finding a new one.
    /// </summary>
    private static void PinProcessThreads(Process process, ScanState state, ProcessProfile profile)
    {
        if (state.MainThreadId == 0 || GetThreadIds(process).Contains(state.MainThreadId))
        {
            return;
        }

        state.MainThreadId = 0;
        state.MainThreadPinned = false;
        state.SplitDone = false;
        state.LockReported = false;
    }

    /// <summary>
    /// Keeps the tags of the last report.
    /// </summary>
    private void ResetState(IReadOnlyList<string> tags)
    {
        profileTags = tags;
    }
}
