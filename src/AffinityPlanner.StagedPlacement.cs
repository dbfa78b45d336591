/*
 * Places a process's threads on chosen cores in stages across repeated passes and persists the
 * stage progress between runs. EvaluateAffinity keeps one ScanOptions per process id in
 * ScanOptionsById, guarded by ScanOptionsLock, and fills it from a per-category file when the
 * entry is new or its label changed. It then waits for load, a warm-up and the foreground before
 * pinning one thread to the primary core, a named thread to the render pair and the rest to a
 * pool. AssignPreferredCores moves the pin to the busiest sampled thread and restores the previous
 * one first. SaveState and LoadState key the file by pid and process start ticks, so a reused pid
 * never inherits old progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CoreAffinity
{
    public sealed partial class AffinityPlanner
    {
        /// <summary>
        /// Minimum time after LoadSeenAt before a render pair may be chosen; a pass inside this
        /// window returns early with a wait note.
        /// </summary>
        private const double WarmupMs = 1500d;
        /// <summary>
        /// Past this many milliseconds since first load, ForegroundSeenAt is stamped at once, so
        /// the foreground wait below never holds the pass back.
        /// </summary>
        private const double LateStartMs = 4500d;
        /// <summary>
        /// With zero, the foreground wait ends as soon as ForegroundSeenAt has any value; only a
        /// missing ForegroundSeenAt still blocks.
        /// </summary>
        private const double ForegroundSettleMs = 0d;

        /// <summary>
        /// Opens the process by id, which throws if no such process exists. It applies the rule's
        /// settings, resolves with a zero mask and default flags, applies priority from that
        /// profile, then resets state with the profile's tags. The process object is disposed when
        /// the method returns.
        /// </summary>
        public string ApplyToProcess(int pid, ProcessRule rule)
        {
            using (var process = Process.GetProcessById(pid))
            {
                ApplySettings(rule);
                var profile = ResolveWithOptions(process, rule, 0UL, null);
                ApplyPriority(process, rule, profile);
                ResetState(profile.GetTags());
                // A name summary equal to one fixed table entry yields a fixed message; any other
                // summary is returned after a prefix.
                return profile.NameSummary() == StringTable.Get(218) ? StringTable.Get(542) : StringTable.Get(541) + profile.NameSummary();
            }
        }

        /// <summary>
        /// The mask passes through unchanged; only flags get a default.
        /// </summary>
        private ProcessProfile ResolveWithOptions(Process process, ProcessRule rule, ulong mask = 0UL, FlagRecord flags = null)
        {
            // Null flags fall back to DisabledFlags, so every later step can rely on a
            // non-null Label.
            if (flags == null) flags = DisabledFlags;
            return EvaluateAffinity(process, rule, mask, flags);
        }

        /// <summary>
        /// Sets a thread's I/O priority. The threadId argument is opened as a thread id.
        /// </summary>
        private static void ApplyIoPriorityToThread(int threadId, string priority, ProcessProfile profile)
        {
            // One priority value means "leave unchanged": it only counts a tag and never opens the
            // thread.
            if (priority == StringTable.Get(171))
            {
                profile.AddTagCount(StringTable.Get(543));
                return;
            }

            var threadHandle = OpenThread(1056, false, (uint)threadId);
            if (threadHandle == IntPtr.Zero)
            {
                // A failed open records the last Win32 error in the profile and sets nothing.
                profile.AddName($"{StringTable.Get(544)}{Marshal.GetLastWin32Error()}");
                return;
            }

            try
            {
                var prio = ParseIoPriority(priority);
                string effective = priority;
                // Level 3 is lowered to 2 when the privilege flag is off, and the reported label
                // becomes a fixed replacement rather than the requested string. For example, a
                // request parsed as 3 with the privilege off writes 2.
                if (prio == 3 && !IoPriorityPrivilegeEnabled.Value)
                {
                    prio = 2;
                    effective = StringTable.Get(183);
                }
                var result = NtSetInformationThread(threadHandle, 22, ref prio, 4);
                // A status of 0 is success; any other NTSTATUS is formatted with a table format
                // string and recorded as an error.
                if (result == 0)
                    profile.AddTagCount(StringTable.Get(545) + effective);
                else
                    profile.AddName($"{StringTable.Get(546)}{result.ToString(StringTable.Get(186))}");
            }
            finally
            {
                CloseHandle(threadHandle);
            }
        }

        /// <summary>
        /// Runs one staged pass and returns at the first stage that is not yet satisfied, leaving
        /// the state flags so the next pass resumes there. The stages are state lookup, a
        /// render-core change check, process placement, load detection, core selection, warm-up and
        /// pair choice, the foreground wait, a fresh selection and the thread assignment. Only a
        /// pass that reaches the end calls SaveState.
        /// </summary>
        private ProcessProfile EvaluateAffinity(Process process, ProcessRule rule, ulong mask, FlagRecord flags)
        {
            var refreshPidState = false;
            ScanOptions state;
            lock (ScanOptionsLock)
            {
                // A missing entry and an entry with a different label are handled alike: a fresh
                // ScanOptions with the new label replaces it, and the file for that label is
                // loaded.
                if (!ScanOptionsById.TryGetValue(process.Id, out state))
                {
                    state = new ScanOptions { Label = flags.Label };
                    ScanOptionsById[process.Id] = state;
                    refreshPidState = true;
                }
                else if (state.Label != flags.Label)
                {
                    state = new ScanOptions { Label = flags.Label };
                    ScanOptionsById[process.Id] = state;
                    refreshPidState = true;
                }
            }

            // LoadState runs outside the lock. It fills the new state only when the file's pid and
            // start ticks match this process.
            if (refreshPidState)
                LoadState(process, state, flags.Label);

            // A change to the configured render core clears the staged progress, so the pair is
            // chosen again, and the state is marked unsaved.
            if (flags.IsHidden && state.RenderCoreId != rule.RenderCoreId)
            {
                state.RenderCoreId = rule.RenderCoreId;
                state.PairChosen = false;
                state.ForegroundReached = false;
                state.RenderPair = -1;
                state.IsUnsaved = true;
            }

            // Process-level placement runs on every pass, before any staged wait, and the returned
            // profile collects every later tag and error.
            var profile = ApplyProcessPlacement(process, rule, false);

            // LoadSeenAt is never written to disk, so after a restart even a restored state waits here
            // until GetMinCores reports load again.
            if (!state.LoadSeenAt.HasValue)
            {
                var loadedThreads = profile.GetMinCores();
                // A null or zero result leaves LoadSeenAt unset, so the pass returns at the load
                // check below.
                if (loadedThreads.HasValue && loadedThreads.Value > 0)
                {
                    state.LoadSeenAt = DateTime.Now;
                    state.IsUnsaved = true;
                    profile.AddTag(StringTable.Get(547));
                }
            }

            // PinnedThreadId is overwritten on every pass with GetPreferredCore's result for this
            // process id.
            state.PinnedThreadId = GetPreferredCore(process.Id);
            // Selection runs before the load check, so a selection failure is reported even while
            // the pass is still waiting for load.
            var placement = SelectCores(process, rule, profile, StringTable.Get(437), out var error);
            if (placement == null)
            {
                profile.AddName(error ?? StringTable.Get(548));
                return profile;
            }

            if (!state.LoadSeenAt.HasValue)
            {
                profile.AddTagCount(StringTable.Get(549));
                return profile;
            }

            // LoadSeenAt and now are both local time. At 900 ms the pass returns during the warm-up; at
            // 5000 ms it goes on and also stamps ForegroundSeenAt.
            var elapsed = (DateTime.Now - state.LoadSeenAt.Value).TotalMilliseconds;

            // The whole pair-choice block, including the late-start stamp, is skipped once
            // PairChosen is set.
            if (!state.PairChosen)
            {
                if (elapsed < WarmupMs)
                {
                    profile.AddTagCount($"{StringTable.Get(550)}{WarmupMs.ToString(StringTable.Get(492))}{StringTable.Get(551)}{elapsed.ToString(StringTable.Get(32))}{StringTable.Get(552)}");
                    profile.AddTag($"{StringTable.Get(553)}{elapsed.ToString(StringTable.Get(32))}{StringTable.Get(554)}");
                    return profile;
                }
                // Between 1500 and 4500 ms the pass goes on without stamping, so at 3000 ms the
                // foreground wait below still needs the process to be seen in the foreground.
                if (elapsed > LateStartMs)
                {
                    state.ForegroundSeenAt = DateTime.Now;
                    profile.AddTag($"{StringTable.Get(555)}{(elapsed / 1000.0).ToString(StringTable.Get(139))}{StringTable.Get(556)}{(WarmupMs / 1000.0).ToString(StringTable.Get(501))}{StringTable.Get(557)}" + StringTable.Get(558));
                }

                // With the hidden flag, the rule's RenderCoreId (or the automatic search) picks
                // the pair. Otherwise ResolveRenderCore decides from the selection.
                if (flags.IsHidden)
                {
                    var renderCore = rule.RenderCoreId;
                    // -2 asks for an automatic pair. A negative result from the search is reported
                    // and ends as RenderPair -1 below.
                    if (renderCore == -2)
                    {
                        var core = ThreadFilter.FindFreeBitPair(rule.PrimaryCoreId, ToCoreMask(placement.GetCoreIds()));
                        profile.AddTag(core < 0 ? StringTable.Get(559)
                            : $"{StringTable.Get(560)}{core}{StringTable.Get(225)}{core}{StringTable.Get(93)}{core ^ 1}{StringTable.Get(150)}" + StringTable.Get(561));
                        renderCore = core;
                    }
                    // The low bit is cleared so the pair is an even core and its odd sibling. For
                    // example, 5 gives 4, 62 gives 62, and 63 or any negative value gives -1.
                    state.RenderPair = renderCore >= 0 && renderCore <= 62 ? renderCore & ~1 : -1;
                    // Only the even member is checked here; the fresh selection below checks both
                    // members.
                    if (state.RenderPair >= 0 && !placement.GetCoreIds().Contains(state.RenderPair))
                    {
                        profile.AddName($"{StringTable.Get(562)}{state.RenderPair}{StringTable.Get(563)}");
                        return profile;
                    }
                }
                else
                {
                    state.RenderPair = ResolveRenderCore(rule, placement.GetCoreIds(), placement.GetCoreMap(), placement.GetPrimaryCore(), profile);
                }

                // Returning here leaves PairChosen false, so the render pair is chosen again on
                // the next pass.
                if (state.RenderPair < 0)
                {
                    profile.AddName(StringTable.Get(564));
                    return profile;
                }

                // These changes stay in memory until a pass completes; an early return at the
                // foreground wait does not save them.
                state.PairChosen = true;
                state.IsUnsaved = true;
                profile.AddTag($"{StringTable.Get(565)}{(elapsed / 1000.0).ToString(StringTable.Get(510))}{StringTable.Get(566)}{state.PinnedThreadId}{StringTable.Get(567)}{placement.GetPrimaryCore()}{StringTable.Get(47)}" +
                                   $"{StringTable.Get(512)}{state.RenderPair}{StringTable.Get(225)}{state.RenderPair}{StringTable.Get(93)}{state.RenderPair ^ 1}{StringTable.Get(513)}");
            }

            if (!state.ForegroundReached)
            {
                // ForegroundSeenAt is stamped the first time the process is seen in the foreground
                // and then kept, so it also survives a restart through the state file.
                if (!state.ForegroundSeenAt.HasValue && IsForegroundProcess(process.Id))
                {
                    state.ForegroundSeenAt = DateTime.Now;
                    profile.AddTag(StringTable.Get(568));
                }
                var until = state.ForegroundSeenAt;
                var settle = until.HasValue ? (DateTime.Now - until.Value).TotalMilliseconds : -1.0;
                // A settle value of -1 means no timestamp yet. With ForegroundSettleMs at 0, any
                // stamped time passes.
                if (settle < 0 || settle < ForegroundSettleMs)
                {
                    profile.AddTagCount(StringTable.Get(569));
                    profile.AddTag(settle < 0
                        ? StringTable.Get(571)
                        : $"{StringTable.Get(570)}{(ForegroundSettleMs - settle).ToString(StringTable.Get(32))}{StringTable.Get(517)}");
                    return profile;
                }
                state.ForegroundReached = true;
                state.IsUnsaved = true;
            }

            // Cores are selected again instead of reusing the earlier placement, so assignment
            // uses the current selection and the saved pair must still fit inside it.
            var freshPlacement = SelectCores(process, rule, profile, StringTable.Get(437), out var placementError);
            if (freshPlacement == null)
            {
                profile.AddName(placementError ?? StringTable.Get(572));
                return profile;
            }

            // Both members of the pair must be present. For example, RenderPair 4 needs cores 4
            // and 5 in the fresh selection.
            if (!freshPlacement.GetCoreIds().Contains(state.RenderPair) || !freshPlacement.GetCoreIds().Contains(state.RenderPair ^ 1))
            {
                profile.AddName($"{StringTable.Get(573)}{state.RenderPair}{StringTable.Get(521)}" + StringTable.Get(522));
                return profile;
            }

            var renderPair = state.RenderPair;
            // The allowed set holds the primary core, its sibling (XOR 1) and both render-pair
            // cores. With primary 2 and pair 6 it is {2, 3, 6, 7}.
            var allowed = new HashSet<int>
            {
                freshPlacement.GetPrimaryCore(), freshPlacement.GetPrimaryCore() ^ 1, renderPair, renderPair ^ 1
            };
            // When IsEnabled is set, the pool stays empty and unnamed threads are skipped.
            // Otherwise the pool is the selection filtered to the allowed set, in selection order.
            var pool = flags.IsEnabled
                ? new List<int>()
                : freshPlacement.GetCoreIds().Where(allowed.Contains).ToList();

            if (!flags.IsEnabled && pool.Count == 0)
            {
                profile.AddName(StringTable.Get(574));
                return profile;
            }

            // The enabled path only reports CPU set status. The other path applies process-wide
            // core affinity from the selection and reports the result.
            if (flags.IsEnabled)
                profile.AddTag(StringTable.Get(575) + PollCpuSetStatus(process));
            else
                profile.AddTag(StringTable.Get(576) + JoinCoreList(freshPlacement.GetCoreIds())
                    + StringTable.Get(47) + ApplyCoreAffinity(process, freshPlacement.GetCoreIds(), freshPlacement.GetCoreMap()));

            // A result of 0 means no thread carries the looked-up name. It then matches no thread,
            // and a note is added after the loop.
            var namedThread = FindThreadForName(ThreadNameMap(process), StringTable.Get(284), process, out _);
            profile.SetNamedThreadId(namedThread);
            MapCoresToMasks(pool, freshPlacement.GetCoreMap());

            // The pinned thread is checked first. If it is also the named thread, it gets the
            // single core, not the pair. A thread that exits during the loop fails and is logged.
            foreach (ProcessThread t in process.Threads)
            {
                var tid = t.Id;
                int[] apply;
                string purpose;
                if (tid == state.PinnedThreadId)
                {
                    apply = new[] { freshPlacement.GetPrimaryCore() };
                    purpose = $"{StringTable.Get(577)}{freshPlacement.GetPrimaryCore()}";
                    profile.SetPinnedThreadId(tid);
                }
                else if (namedThread != 0 && tid == namedThread)
                {
                    apply = new[] { renderPair, renderPair ^ 1 };
                    purpose = $"{StringTable.Get(296)}{renderPair}{StringTable.Get(225)}{renderPair}{StringTable.Get(93)}{renderPair ^ 1}{StringTable.Get(150)}";
                }
                else
                {
                    if (flags.IsEnabled) continue;
                    apply = pool.ToArray();
                    purpose = $"{StringTable.Get(297)}{pool.Count}{StringTable.Get(253)}";
                }

                // GetPriorityIndex counts every attempted thread and GetIoPriority only successful
                // ones, so their difference is the number of failures.
                profile.SetPriorityIndex(profile.GetPriorityIndex() + 1);
                var affinity = MapCoresToMasks(apply, freshPlacement.GetCoreMap());
                var outcome = ApplyThreadMasks(tid, affinity);
                if (outcome.GetIsValid())
                {
                    profile.SetIoPriority(profile.GetIoPriority() + 1);
                    profile.AddEntry(tid, purpose, affinity, apply);
                }
                else
                    profile.AddName($"{StringTable.Get(254)}{tid}{StringTable.Get(74)}{outcome.ErrorMessage}");
            }

            if (namedThread == 0)
                profile.AddTag(StringTable.Get(578));

            // The pool is kept so that a later RestoreAffinity can return a displaced pinned
            // thread to it; it is null when IsEnabled.
            state.Pool = flags.IsEnabled ? null : pool.ToArray();
            state.IsUnsaved = true;
            // SaveState clears IsUnsaved only after a successful write.
            SaveState(process, state, flags.Label);

            if (flags.IsEnabled)
            {
                profile.AddTagCount(StringTable.Get(579));
                profile.AddTag($"{StringTable.Get(580)}{state.PinnedThreadId}{StringTable.Get(581)}{freshPlacement.GetPrimaryCore()}{StringTable.Get(47)}{StringTable.Get(296)}{renderPair}{StringTable.Get(582)}");
            }
            else
            {
                profile.AddTagCount(StringTable.Get(583));
                profile.AddTag($"{StringTable.Get(584)}{state.PinnedThreadId}{StringTable.Get(581)}{freshPlacement.GetPrimaryCore()}{StringTable.Get(47)}{StringTable.Get(296)}{renderPair}" +
                                   $"{StringTable.Get(585)}{pool.Count}{StringTable.Get(586)}");
            }

            return profile;
        }

        /// <summary>
        /// Samples thread times, picks the busiest thread other than the named render thread and
        /// pins it to the snapshot's primary core. If that thread is already pinned, only its
        /// priority is refreshed. Otherwise the previous pin is restored to the saved pool or its
        /// saved CPU sets before the new thread is pinned.
        /// </summary>
        private void AssignPreferredCores(Process process, ScanOptions state, CoreSnapshot snapshot, ProcessRule rule, ProcessProfile profile)
        {
            // When the name is absent, renderThreadId stays 0 and PickBusiestThreadId skips only
            // id 0.
            ThreadNameMap(process).TryGetValue(StringTable.Get(284), out var renderThreadId);
            var picked = PickBusiestThreadId(process, renderThreadId);
            // 0 means either snapshot was empty, or the skipped thread was the only one.
            if (picked == 0)
            {
                profile.AddTagCount(StringTable.Get(587));
                return;
            }

            // The same thread as before gets no new affinity call; only its priority is rechecked
            // against the rule.
            if (picked == state.PinnedThreadId)
            {
                profile.SetPinnedThreadId(picked);
                ApplyProfileAffinity(state, picked, rule);
                profile.AddTagCount($"{StringTable.Get(588)}{picked}{StringTable.Get(581)}{snapshot.GetPrimaryCore()}");
                return;
            }

            var oldPool = state.Pool;
            // An empty pool counts as none, so RestoreAffinity falls back to the saved CPU set
            // ids.
            if (oldPool != null && oldPool.Length == 0) oldPool = null;
            var oldThreadId = state.PinnedThreadId;
            // RestoreAffinity clears PinnedThreadId and the saved mask and priority, so this must run
            // before PinnedThreadId is set to the new thread.
            if (oldThreadId != 0)
                RestoreAffinity(state, process, oldPool, snapshot.GetCoreMap());

            // PinnedThreadId is recorded before the attempt, so a failed pin still leaves the new
            // thread as the target.
            state.PinnedThreadId = picked;
            state.IsUnsaved = true;
            if (TrySetAffinity(state, process, picked, snapshot, rule, out var error))
            {
                profile.SetPinnedThreadId(picked);
                profile.SetPriorityIndex(profile.GetPriorityIndex() + 1);
                profile.SetIoPriority(profile.GetIoPriority() + 1);
                profile.AddEntry(picked, $"{StringTable.Get(577)}{snapshot.GetPrimaryCore()}",
                    MapCoresToMasks(new SingleItemList<int>(snapshot.GetPrimaryCore()), snapshot.GetCoreMap()),
                    new SingleItemList<int>(snapshot.GetPrimaryCore()));
                profile.AddTag(oldThreadId != 0
                    ? $"{StringTable.Get(589)}{oldThreadId}{StringTable.Get(590)}{picked}{StringTable.Get(591)}{snapshot.GetPrimaryCore()}{StringTable.Get(177)}"
                    : $"{StringTable.Get(592)}{picked}{StringTable.Get(581)}{snapshot.GetPrimaryCore()}");
                return;
            }

            // A failed pin counts as an attempt but not a success, and a generic message is used
            // when TrySetAffinity gave no error text.
            profile.SetPriorityIndex(profile.GetPriorityIndex() + 1);
            profile.AddName(error ?? $"{StringTable.Get(593)}{picked}{StringTable.Get(594)}");
        }

        /// <summary>
        /// Takes two snapshots of per-thread times, separated by SampleIntervalMs, and picks the
        /// largest growth. A thread missing from the first snapshot counts from 0, so its whole
        /// total is its delta. For example, first {10:100, 11:50} and second {10:130, 11:90, 12:20}
        /// give deltas 30, 40 and 20, so thread 11 wins. On ties the thread enumerated first is
        /// kept, because the comparison is strict.
        /// </summary>
        private static int PickBusiestThreadId(Process process, int skippedThreadId)
        {
            var first = SnapshotThreadTimes(process);
            if (first.Count == 0) return 0;
            Thread.Sleep(SampleIntervalMs());
            var second = SnapshotThreadTimes(process);
            if (second.Count == 0) return 0;

            var bestThreadId = 0;
            var bestDelta = -1.0;
            foreach (var kvp in second)
            {
                if (kvp.Key == skippedThreadId) continue;
                var prev = first.GetValueOrDefault(kvp.Key);
                // Negative growth is clamped to 0, so a smaller second reading can never win over
                // a flat thread.
                var delta = Math.Max(0.0, kvp.Value - prev);
                if (delta > bestDelta)
                {
                    bestDelta = delta;
                    bestThreadId = kvp.Key;
                }
            }

            // If nothing grew, the largest total time wins. If skippedThreadId is the only thread,
            // the result is 0.
            if (bestThreadId != 0 && bestDelta > 0)
                return bestThreadId;

            var bestLoad = -1.0;
            foreach (var kvp in second)
                if (kvp.Key != skippedThreadId && kvp.Value > bestLoad)
                {
                    bestLoad = kvp.Value;
                    bestThreadId = kvp.Key;
                }

            return bestThreadId;
        }

        /// <summary>
        /// Opens the thread and records its current priority and CPU set ids in state for a later
        /// restore. It then sets the rule's priority and pins the thread to the snapshot's single
        /// primary core. The saved fields are overwritten even when pinning then fails.
        /// </summary>
        private static bool TrySetAffinity(ScanOptions state, Process process, int threadId, CoreSnapshot snapshot, ProcessRule rule, out string? error)
        {
            error = null;
            var threadHandle = OpenThread(3168, false, (uint)threadId);
            if (threadHandle == IntPtr.Zero)
            {
                error = $"{StringTable.Get(595)}{threadId}{StringTable.Get(596)}{Marshal.GetLastWin32Error()}";
                return false;
            }

            try
            {
                var oldPriority = GetThreadPriority(threadHandle);
                // int.MaxValue is the Win32 error return of GetThreadPriority, so a failed read
                // stores no priority. A rule with a priority profile never saves one either.
                if (!HasPriorityProfile(rule) && oldPriority != int.MaxValue)
                    state.SavedPriority = oldPriority;
                else
                    state.SavedPriority = null;

                // CPU set ids are kept only when the query succeeds and returns at least one id;
                // otherwise the saved list is emptied.
                state.HasSavedCpuSets = QueryCpuSetIds(threadHandle, out var oldCpuSetIds, out _) && oldCpuSetIds.Length > 0;
                state.SavedCpuSetIds = state.HasSavedCpuSets ? oldCpuSetIds : Array.Empty<uint>();

                if (!HasPriorityProfile(rule) && rule.ThreadPriority != StringTable.Get(171))
                {
                    // Priority errors are swallowed so that pinning still happens.
                    try { SetThreadPriority(threadHandle, ParsePriorityLevel(rule.ThreadPriority, out _)); }
                    catch { }
                }

                var affinity = ApplyMasksToHandle(
                    threadHandle,
                    new SingleItemList<int>(snapshot.GetPrimaryCore()),
                    snapshot.GetPrimaryCore(),
                    out _);
                if (!affinity.GetIsValid())
                {
                    error = $"{StringTable.Get(597)}{threadId}{StringTable.Get(598)}{affinity.ErrorMessage}";
                    return false;
                }

                return true;
            }
            finally
            {
                CloseHandle(threadHandle);
            }
        }

        /// <summary>
        /// Returns the thread in PinnedThreadId to the pool's cores when a non-empty pool and core
        /// map are given. Otherwise it falls back to the saved CPU set ids, and with neither it
        /// only resets the ideal processor and priority. The saved fields are always cleared on
        /// exit.
        /// </summary>
        private static void RestoreAffinity(
            ScanOptions state,
            Process process,
            IReadOnlyList<int>? pool,
            IReadOnlyDictionary<int, ThreadStatusFlags> coreMap)
        {
            var targetThread = state.PinnedThreadId;

            // PinnedThreadId is cleared before any call that can fail, so a failed restore never
            // leaves a stale pin.
            state.PinnedThreadId = 0;
            if (targetThread == 0) return;

            var threadHandle = OpenThread(3168, false, (uint)targetThread);
            // When the thread can no longer be opened, the saved values are dropped without
            // restoring anything.
            if (threadHandle == IntPtr.Zero)
            {
                state.HasSavedCpuSets = false;
                state.SavedCpuSetIds = Array.Empty<uint>();
                state.SavedPriority = null;
                return;
            }

            try
            {
                uint[] mask;
                if (pool != null && pool.Count > 0 && coreMap != null)
                {
                    mask = MapCoresToMasks(pool, coreMap);
                    if (mask.Length > 0)
                        ApplyCpuSetIds(threadHandle, mask);
                }
                else if (state.HasSavedCpuSets && state.SavedCpuSetIds.Length > 0)
                {
                    ApplyCpuSetIds(threadHandle, state.SavedCpuSetIds);
                }

                // The ideal-processor and priority steps swallow their own errors, so a failure in
                // one does not skip the other.
                try { SetThreadIdealProcessor(threadHandle, 64u); } catch { }

                var savedPriority = state.SavedPriority;
                if (savedPriority.HasValue)
                {
                    try { SetThreadPriority(threadHandle, savedPriority.Value); } catch { }
                }
            }
            catch
            {
            }
            finally
            {
                CloseHandle(threadHandle);
                state.HasSavedCpuSets = false;
                state.SavedCpuSetIds = Array.Empty<uint>();
                state.SavedPriority = null;
            }
        }

        /// <summary>
        /// Cores outside 0 to 63 are ignored. For example, {0, 1, 5, 70} gives 0x23, which is 35.
        /// </summary>
        private static ulong ToCoreMask(IEnumerable<int> cores)
        {
            ulong mask = 0;
            foreach (var core in cores)
                if (core >= 0 && core < 64)
                    mask |= 1UL << core;
            return mask;
        }

        /// <summary>
        /// An unreadable start time yields double.MaxValue, which is larger than any finite
        /// threshold.
        /// </summary>
        private static double GetRunningMilliseconds(Process process)
        {
            try
            {
                var age = DateTime.Now - process.StartTime;
                return age.TotalMilliseconds;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Sets the rule's thread priority only when it differs from the current one. A priority
        /// profile, thread id 0 or the "unchanged" value skips the call, and any failure is
        /// swallowed.
        /// </summary>
        private static void ApplyProfileAffinity(ScanOptions state, int targetThread, ProcessRule rule)
        {
            if (HasPriorityProfile(rule) || targetThread == 0 || rule.ThreadPriority == StringTable.Get(171)) return;

            var threadHandle = OpenThread(3168, false, (uint)targetThread);
            if (threadHandle == IntPtr.Zero) return;
            try
            {
                var wanted = ParsePriorityLevel(rule.ThreadPriority, out _);
                if (GetThreadPriority(threadHandle) != wanted)
                    SetThreadPriority(threadHandle, wanted);
            }
            catch { }
            finally
            {
                CloseHandle(threadHandle);
            }
        }

        private static string GetStateFilePath(string category)
        {
            // One file per category, under a fixed folder in LocalApplicationData.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.Get(531), category + StringTable.Get(599));
        }

        private static void SaveState(Process process, ScanOptions state, string category)
        {
            try
            {
                long startTicks = GetStartTicks(process);
                // A process whose start ticks cannot be read (0) writes nothing, and IsUnsaved
                // stays true.
                if (startTicks == 0) return;

                // LoadSeenAt, PinnedThreadId and the pool are not written. One key and value per line,
                // separated by '\n'.
                var sb = new StringBuilder();
                sb.Append(StringTable.Get(533)).Append(process.Id).Append('\n');
                sb.Append(StringTable.Get(534)).Append(startTicks).Append('\n');
                sb.Append(StringTable.Get(535)).Append(state.RenderPair).Append('\n');
                sb.Append(StringTable.Get(600)).Append(state.RenderCoreId).Append('\n');
                sb.Append(StringTable.Get(536)).Append(state.PairChosen ? 1 : 0).Append('\n');
                sb.Append(StringTable.Get(537)).Append(state.ForegroundReached ? 1 : 0).Append('\n');
                // ForegroundSeenAt is written as raw DateTime ticks, or 0 when unset.
                sb.Append(StringTable.Get(538)).Append(state.ForegroundSeenAt?.Ticks ?? 0L).Append('\n');

                var path = GetStateFilePath(category);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The file is overwritten whole. A write error is swallowed before IsUnsaved is
                // cleared, so the state stays marked unsaved.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                state.IsUnsaved = false;
            }
            catch { }
        }

        /// <summary>
        /// Reads key lines by fixed prefix and parses the text after a fixed offset. Unknown lines
        /// are ignored, and a repeated key keeps its last value.
        /// </summary>
        private static void LoadState(Process process, ScanOptions state, string category)
        {
            try
            {
                var path = GetStateFilePath(category);
                if (!File.Exists(path)) return;
                long storedPid = 0, storedStartTicks = 0, storedRenderPair = -1;
                long storedPairChosen = 0, storedForegroundReached = 0, storedForegroundTicks = 0;
                long storedRenderCoreId = int.MinValue;
                foreach (var line in File.ReadAllLines(path))
                {
                    if (line.StartsWith(StringTable.Get(533), StringComparison.Ordinal)) long.TryParse(line.AsSpan(4), out storedPid);
                    else if (line.StartsWith(StringTable.Get(534), StringComparison.Ordinal)) long.TryParse(line.AsSpan(6), out storedStartTicks);
                    else if (line.StartsWith(StringTable.Get(535), StringComparison.Ordinal)) long.TryParse(line.AsSpan(7), out storedRenderPair);
                    else if (line.StartsWith(StringTable.Get(536), StringComparison.Ordinal)) long.TryParse(line.AsSpan(11), out storedPairChosen);
                    else if (line.StartsWith(StringTable.Get(537), StringComparison.Ordinal)) long.TryParse(line.AsSpan(7), out storedForegroundReached);
                    else if (line.StartsWith(StringTable.Get(538), StringComparison.Ordinal)) long.TryParse(line.AsSpan(3), out storedForegroundTicks);
                    else if (line.StartsWith(StringTable.Get(600), StringComparison.Ordinal)) long.TryParse(line.AsSpan(5), out storedRenderCoreId);
                }

                long actualBirth = GetStartTicks(process);
                // A reused pid with a different start time, or an unreadable start time, leaves
                // the state untouched.
                if (actualBirth == 0 || storedStartTicks != actualBirth || storedPid != process.Id) return;
                // The flags are only ever set to true, so a stored 0 keeps the fresh state's
                // false.
                if (storedPairChosen == 1) state.PairChosen = true;
                if (storedRenderPair >= 0) state.RenderPair = (int)storedRenderPair;
                // Without that key this becomes int.MinValue. A hidden-flag pass then compares it
                // with the rule's RenderCoreId and, on a mismatch, discards the restored pair.
                state.RenderCoreId = (int)storedRenderCoreId;
                if (storedForegroundReached == 1) state.ForegroundReached = true;
                // 0 means no ForegroundSeenAt was saved. The range check keeps the DateTime constructor
                // from throwing.
                if (storedForegroundTicks > 0 && storedForegroundTicks <= DateTime.MaxValue.Ticks)
                    state.ForegroundSeenAt = new DateTime(storedForegroundTicks);
                state.IsRestored = true;
            }
            catch { /* unreadable store = no cache */ }
        }

        /// <summary>
        /// Looks only at the first pid line. A parsed pid that differs from the given one keeps the
        /// file. A matching pid, an unparsable pid or no pid line deletes it. For example, a stored
        /// 1200 is deleted for pid 1200 and kept for pid 1300.
        /// </summary>
        private static void DeleteStaleState(int pid, string category)
        {
            try
            {
                var path = GetStateFilePath(category);
                if (!File.Exists(path)) return;
                foreach (var line in File.ReadLines(path))
                {
                    if (line.StartsWith(StringTable.Get(533), StringComparison.Ordinal))
                    {
                        if (!long.TryParse(line.AsSpan(4), out var storedPid) || storedPid == pid) break;
                        return;
                    }
                }
                File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// When a priority profile index is set, thread-priority saving and setting are skipped in
        /// TrySetAffinity and ApplyProfileAffinity.
        /// </summary>
        private static bool HasPriorityProfile(ProcessRule rule) => rule.PriorityProfileIndex.HasValue;
    }
}
