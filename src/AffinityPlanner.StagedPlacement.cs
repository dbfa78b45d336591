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
        /// Minimum time in milliseconds between first seeing load and choosing the render pair;
        /// earlier passes return without touching any thread.
        /// </summary>
        private const double WarmupMs = 1500d;
        /// <summary>
        /// Past this many milliseconds since first load, Until is stamped at once, so the
        /// foreground wait below never holds the pass back.
        /// </summary>
        private const double LateStartMs = 4500d;
        /// <summary>
        /// With zero, the foreground wait ends as soon as Until has any value; only a missing Until
        /// still blocks.
        /// </summary>
        private const double ForegroundSettleMs = 0d;

        /// <summary>
        /// Process.GetProcessById throws when no process has this id. Later steps read the profile
        /// built by the earlier ones, so keep this order.
        /// </summary>
        public string ApplyToProcess(int HpidRaw, ProcessRule driveBits)
        {
            using (var process = Process.GetProcessById(HpidRaw))
            {
                ApplySettings(driveBits);
                var payload = this.ResolveWithOptions(process, driveBits, 0UL, null);
                ApplyPriority(process, driveBits, payload);
                this.ResetState(payload.GetTags());
                return payload.NameSummary() == StringTable.Get(218) ? StringTable.Get(542) : StringTable.Get(541) + payload.NameSummary();
            }
        }

        private ProcessProfile ResolveWithOptions(System.Diagnostics.Process process, ProcessRule driveBits, ulong generation = 0UL, FlagRecord variant = null)
        {
            // A null variant falls back to defaultOptions, so every later step can rely on a
            // non-null Label.
            if (variant == null) variant = DisabledFlags;
            return EvaluateAffinity(process, driveBits, generation, variant);
        }

        /// <summary>
        /// Sets a thread's I/O priority. The cpuSetId argument is opened as a thread id.
        /// </summary>
        private static void ApplyAffinityToPid(int cpuSetId, string priority, ProcessProfile payload)
        {
            if (priority == StringTable.Get(171))
            {
                payload.AddTagCount(StringTable.Get(543));
                return;
            }

            var threadHandle = OpenThread(1056, false, (uint)cpuSetId);
            if (threadHandle == System.IntPtr.Zero)
            {
                payload.AddName($"{StringTable.Get(544)}{Marshal.GetLastWin32Error()}");
                return;
            }

            try
            {
                var prio = ParseIoPriority(priority);
                string effective = priority;
                // When raising to level 3 is not allowed, level 2 is used and reported instead, so
                // the logged label matches what was applied.
                if (prio == 3 && !IoPriorityPrivilegeEnabled.Value)
                {
                    prio = 2;
                    effective = StringTable.Get(183);
                }
                // A status of 0 is success; any other NTSTATUS is logged as a formatted code and
                // the pass goes on.
                var result = NtSetInformationThread(threadHandle, 22, ref prio, 4);
                if (result == 0)
                    payload.AddTagCount(StringTable.Get(545) + effective);
                else
                    payload.AddName($"{StringTable.Get(546)}{result.ToString(StringTable.Get(186))}");
            }
            finally
            {
                // Runs on every path after a successful open, including when setting the priority
                // fails.
                CloseHandle(threadHandle);
            }
        }

        /// <summary>
        /// Moves each process through stages: wait for load, wait out the warm-up, choose the
        /// render pair, wait for the foreground, then pin threads. A pass that stops early leaves
        /// its flags unset, so a later call retries.
        /// </summary>
        private ProcessProfile EvaluateAffinity(System.Diagnostics.Process process, ProcessRule driveBits, ulong generation, FlagRecord variant)
        {
            var refreshPidState = false;
            ScanOptions state;
            // The lock covers only the dictionary. State made for a new pid or a changed Label
            // starts empty and is loaded from disk outside the lock.
            lock (ScanOptionsLock)
            {
                if (!ScanOptionsById.TryGetValue(process.Id, out state))
                {
                    state = new ScanOptions { Filter = variant.Label };
                    ScanOptionsById[process.Id] = state;
                    refreshPidState = true;
                }
                else if (state.Filter != variant.Label)
                {
                    state = new ScanOptions { Filter = variant.Label };
                    ScanOptionsById[process.Id] = state;
                    refreshPidState = true;
                }
            }

            if (refreshPidState)
                LoadState(process, state, variant.Label);

            // A change to the configured render core clears the staged progress, so the pair is
            // chosen again. Sorted marks the state as unsaved.
            if (variant.IsHidden && state.MinScore != driveBits.RenderCoreId)
            {
                state.MinScore = driveBits.RenderCoreId;
                state.IncludeIdle = false;
                state.IncludeHidden = false;
                state.Limit = -1;
                state.Sorted = true;
            }

            var payload = this.ApplyProcessPlacement(process, driveBits, false);

            // Since is never written to disk, so after a restart even a restored state waits here
            // until GetMinCores reports load again.
            if (!state.Since.HasValue)
            {
                var loadedThreads = payload.GetMinCores();
                if (loadedThreads.HasValue && loadedThreads.Value > 0)
                {
                    state.Since = System.DateTime.Now;
                    state.Sorted = true;
                    payload.AddTag(StringTable.Get(547));
                }
            }

            state.Depth = this.GetPreferredCore(process.Id);
            var placement = this.SelectCores(process, driveBits, payload, StringTable.Get(437), out var error);
            if (placement == null)
            {
                payload.AddName(error ?? StringTable.Get(548));
                return payload;
            }

            if (!state.Since.HasValue)
            {
                payload.AddTagCount(StringTable.Get(549));
                return payload;
            }

            // Since and now are both local time. At 900 ms the pass returns during the warm-up; at
            // 5000 ms it goes on and also stamps Until.
            var elapsed = (System.DateTime.Now - state.Since.Value).TotalMilliseconds;

            if (!state.IncludeIdle)
            {
                if (elapsed < WarmupMs)
                {
                    payload.AddTagCount($"{StringTable.Get(550)}{WarmupMs.ToString(StringTable.Get(492))}{StringTable.Get(551)}{elapsed.ToString(StringTable.Get(32))}{StringTable.Get(552)}");
                    payload.AddTag($"{StringTable.Get(553)}{elapsed.ToString(StringTable.Get(32))}{StringTable.Get(554)}");
                    return payload;
                }
                if (elapsed > LateStartMs)
                {
                    state.Until = System.DateTime.Now;
                    payload.AddTag($"{StringTable.Get(555)}{(elapsed / 1000.0).ToString(StringTable.Get(139))}{StringTable.Get(556)}{(WarmupMs / 1000.0).ToString(StringTable.Get(501))}{StringTable.Get(557)}" + StringTable.Get(558));
                }

                if (variant.IsHidden)
                {
                    var renderCore = driveBits.RenderCoreId;
                    // -2 asks for an automatic pair. A negative result from the search is reported
                    // and ends as Limit -1 below.
                    if (renderCore == -2)
                    {
                        var core = ThreadFilter.FindFreeBitPair(driveBits.PrimaryCoreId, ToCoreMask((IEnumerable<int>)placement.GetCoreIds()));
                        payload.AddTag(core < 0 ? StringTable.Get(559)
                            : $"{StringTable.Get(560)}{core}{StringTable.Get(225)}{core}{StringTable.Get(93)}{core ^ 1}{StringTable.Get(150)}" + StringTable.Get(561));
                        renderCore = core;
                    }
                    // Rounds down to the even core of a pair: 7 gives 6, so the pair is 6/7.
                    // Values outside 0 through 62 give -1.
                    state.Limit = renderCore >= 0 && renderCore <= 62 ? renderCore & ~1 : -1;
                    if (state.Limit >= 0 && !placement.GetCoreIds().Contains(state.Limit))
                    {
                        payload.AddName($"{StringTable.Get(562)}{state.Limit}{StringTable.Get(563)}");
                        return payload;
                    }
                }
                else
                {
                    state.Limit = ResolveRenderCore(driveBits, placement.GetCoreIds(), placement.GetCoreMap(), placement.GetVersion(), payload);
                }

                // Returning here leaves IncludeIdle false, so the render pair is chosen again on
                // the next pass.
                if (state.Limit < 0)
                {
                    payload.AddName(StringTable.Get(564));
                    return payload;
                }

                state.IncludeIdle = true;
                state.Sorted = true;
                payload.AddTag($"{StringTable.Get(565)}{(elapsed / 1000.0).ToString(StringTable.Get(510))}{StringTable.Get(566)}{state.Depth}{StringTable.Get(567)}{placement.GetVersion()}{StringTable.Get(47)}" +
                                   $"{StringTable.Get(512)}{state.Limit}{StringTable.Get(225)}{state.Limit}{StringTable.Get(93)}{state.Limit ^ 1}{StringTable.Get(513)}");
            }

            if (!state.IncludeHidden)
            {
                // Until is stamped the first time the process is seen in the foreground and then
                // kept, so it also survives a restart through the state file.
                if (!state.Until.HasValue && IsForegroundProcess(process.Id))
                {
                    state.Until = System.DateTime.Now;
                    payload.AddTag(StringTable.Get(568));
                }
                var until = state.Until;
                var settle = until.HasValue ? (System.DateTime.Now - until.Value).TotalMilliseconds : -1.0;
                if (settle < 0 || settle < ForegroundSettleMs)
                {
                    payload.AddTagCount(StringTable.Get(569));
                    payload.AddTag(settle < 0
                        ? StringTable.Get(571)
                        : $"{StringTable.Get(570)}{(ForegroundSettleMs - settle).ToString(StringTable.Get(32))}{StringTable.Get(517)}");
                    return payload;
                }
                state.IncludeHidden = true;
                state.Sorted = true;
            }

            // A fresh placement is taken here, because cores may have changed while the earlier
            // stages waited.
            var perProcessScratch = this.SelectCores(process, driveBits, payload, StringTable.Get(437), out var placementError);
            if (perProcessScratch == null)
            {
                payload.AddName(placementError ?? StringTable.Get(572));
                return payload;
            }

            // Both cores of the render pair must still be in the placement, or nothing is pinned
            // in this pass.
            if (!perProcessScratch.GetCoreIds().Contains(state.Limit) || !perProcessScratch.GetCoreIds().Contains(state.Limit ^ 1))
            {
                payload.AddName($"{StringTable.Get(573)}{state.Limit}{StringTable.Get(521)}" + StringTable.Get(522));
                return payload;
            }

            var steerLp = state.Limit;
            // Allowed cores are the pinned core and its sibling plus the render pair. The set
            // collapses duplicates when the two pairs are the same.
            var allowed = new System.Collections.Generic.HashSet<int>
            {
                perProcessScratch.GetVersion(), perProcessScratch.GetVersion() ^ 1, steerLp, steerLp ^ 1
            };
            // The pool keeps the placement's order and holds only allowed cores. When IsEnabled,
            // the pool is empty and ordinary threads are left alone.
            var sunset = variant.IsEnabled
                ? new System.Collections.Generic.List<int>()
                : perProcessScratch.GetCoreIds().Where(allowed.Contains).ToList();

            // Stops before any thread is changed, so a pool with no cores is never applied.
            if (!variant.IsEnabled && sunset.Count == 0)
            {
                payload.AddName(StringTable.Get(574));
                return payload;
            }

            // Without IsEnabled, the process-wide core affinity is applied before the per-thread
            // masks in the loop below.
            if (variant.IsEnabled)
                payload.AddTag(StringTable.Get(575) + PollCpuSetStatus(process));
            else
                payload.AddTag(StringTable.Get(576) + JoinCoreList((IEnumerable<int>)perProcessScratch.GetCoreIds())
                    + StringTable.Get(47) + ApplyCoreAffinity(process, perProcessScratch.GetCoreIds(), perProcessScratch.GetCoreMap()));

            var namedThread = FindThreadForName(ThreadNameMap(process), StringTable.Get(284), process, out _);
            payload.SetNamedThreadId(namedThread);
            MapCoresToMasks((IEnumerable<int>)sunset, perProcessScratch.GetCoreMap());

            // The Depth thread is checked first. If it is also the named thread, it gets the
            // single core, not the pair. A thread that exits during the loop fails and is logged.
            foreach (System.Diagnostics.ProcessThread t in process.Threads)
            {
                var tid = t.Id;
                int[] apply;
                string purpose;
                if (tid == state.Depth)
                {
                    apply = new[] { perProcessScratch.GetVersion() };
                    purpose = $"{StringTable.Get(577)}{perProcessScratch.GetVersion()}";
                    payload.SetPinnedThreadId(tid);
                }
                else if (namedThread != 0 && tid == namedThread)
                {
                    apply = new[] { steerLp, steerLp ^ 1 };
                    purpose = $"{StringTable.Get(296)}{steerLp}{StringTable.Get(225)}{steerLp}{StringTable.Get(93)}{steerLp ^ 1}{StringTable.Get(150)}";
                }
                else
                {
                    if (variant.IsEnabled) continue;
                    apply = sunset.ToArray();
                    purpose = $"{StringTable.Get(297)}{sunset.Count}{StringTable.Get(253)}";
                }

                // PriorityIndex counts attempted threads and IoPriority counts successful ones, so
                // their difference is the number of failures.
                payload.SetPriorityIndex(payload.GetPriorityIndex() + 1);
                var affinity = MapCoresToMasks((IEnumerable<int>)apply, perProcessScratch.GetCoreMap());
                var outcome = ApplyThreadMasks(tid, affinity);
                if (outcome.GetIsValid())
                {
                    payload.SetIoPriority(payload.GetIoPriority() + 1);
                    payload.AddEntry(tid, purpose, affinity, apply);
                }
                else
                    payload.AddName($"{StringTable.Get(254)}{tid}{StringTable.Get(74)}{outcome.ErrorMessage}");
            }

            if (namedThread == 0)
                payload.AddTag(StringTable.Get(578));

            // The pool is kept so that RestoreAffinity can later put a moved pinned thread back
            // into it.
            state.ProcessIds = variant.IsEnabled ? null : sunset.ToArray();
            state.Sorted = true;
            // SaveState clears Sorted only after a successful write.
            SaveState(process, state, variant.Label);

            if (variant.IsEnabled)
            {
                payload.AddTagCount(StringTable.Get(579));
                payload.AddTag($"{StringTable.Get(580)}{state.Depth}{StringTable.Get(581)}{perProcessScratch.GetVersion()}{StringTable.Get(47)}{StringTable.Get(296)}{steerLp}{StringTable.Get(582)}");
            }
            else
            {
                payload.AddTagCount(StringTable.Get(583));
                payload.AddTag($"{StringTable.Get(584)}{state.Depth}{StringTable.Get(581)}{perProcessScratch.GetVersion()}{StringTable.Get(47)}{StringTable.Get(296)}{steerLp}" +
                                   $"{StringTable.Get(585)}{sunset.Count}{StringTable.Get(586)}");
            }

            return payload;
        }

        /// <summary>
        /// Re-picks the busiest thread, avoiding the named one. If the pick changed, the old thread
        /// is restored before the new one is pinned.
        /// </summary>
        private void AssignPreferredCores(System.Diagnostics.Process process, ScanOptions state, CoreSnapshot scratch, ProcessRule driveBits, ProcessProfile payload)
        {
            ThreadNameMap(process).TryGetValue(StringTable.Get(284), out var q);
            var picked = PickBusiestCore(process, q);
            // 0 means no candidate thread was found.
            if (picked == 0)
            {
                payload.AddTagCount(StringTable.Get(587));
                return;
            }

            // Same thread as before: only its priority is reapplied, and no affinity changes.
            if (picked == state.Depth)
            {
                payload.SetPinnedThreadId(picked);
                ApplyProfileAffinity(state, picked, driveBits);
                payload.AddTagCount($"{StringTable.Get(588)}{picked}{StringTable.Get(581)}{scratch.GetVersion()}");
                return;
            }

            var oldPoolLps = state.ProcessIds;
            // An empty pool is treated like none, so restoring falls back to the masks saved when
            // the thread was pinned.
            if (oldPoolLps != null && oldPoolLps.Length == 0) oldPoolLps = null;
            var oldSyncThread = state.Depth;
            // RestoreAffinity clears Depth and the saved mask and priority, so this must run
            // before Depth is set to the new thread.
            if (oldSyncThread != 0)
                RestoreAffinity(state, process, (IReadOnlyList<int>)oldPoolLps, scratch.GetCoreMap());

            // Depth is recorded before the attempt, so a failed pin still leaves the new thread as
            // the target.
            state.Depth = picked;
            state.Sorted = true;
            if (TrySetAffinity(state, process, picked, scratch, driveBits, out var error))
            {
                payload.SetPinnedThreadId(picked);
                payload.SetPriorityIndex(payload.GetPriorityIndex() + 1);
                payload.SetIoPriority(payload.GetIoPriority() + 1);
                payload.AddEntry(picked, $"{StringTable.Get(577)}{scratch.GetVersion()}",
                    MapCoresToMasks((IEnumerable<int>)new SingleItemList<int>(scratch.GetVersion()), scratch.GetCoreMap()),
                    new SingleItemList<int>(scratch.GetVersion()));
                payload.AddTag(oldSyncThread != 0
                    ? $"{StringTable.Get(589)}{oldSyncThread}{StringTable.Get(590)}{picked}{StringTable.Get(591)}{scratch.GetVersion()}{StringTable.Get(177)}"
                    : $"{StringTable.Get(592)}{picked}{StringTable.Get(581)}{scratch.GetVersion()}");
                return;
            }

            payload.SetPriorityIndex(payload.GetPriorityIndex() + 1);
            payload.AddName(error ?? $"{StringTable.Get(593)}{picked}{StringTable.Get(594)}");
        }

        /// <summary>
        /// Returns the id with the largest CPU-time growth over one sampling interval. Example:
        /// first {10:50, 12:80} and second {10:70, 12:81} pick 10.
        /// </summary>
        private static int PickBusiestCore(System.Diagnostics.Process process, int avoidLp)
        {
            var first = SnapshotThreadTimes(process);
            if (first.Count == 0) return 0;
            Thread.Sleep(SampleIntervalMs());
            var second = SnapshotThreadTimes(process);
            if (second.Count == 0) return 0;

            var bestSibling = 0;
            var bestDelta = -1.0;
            foreach (var kvp in second)
            {
                if (kvp.Key == avoidLp) continue;
                // A thread missing from the first snapshot reads as 0, so its whole time counts as
                // growth. Negative growth is clamped to 0.
                var prev = ((IReadOnlyDictionary<int, double>)first).GetValueOrDefault(kvp.Key);
                var delta = System.Math.Max(0.0, kvp.Value - prev);
                if (delta > bestDelta)
                {
                    bestDelta = delta;
                    bestSibling = kvp.Key;
                }
            }

            // If nothing grew, the largest total time wins. If avoidLp is the only thread, the
            // result is 0.
            if (bestSibling != 0 && bestDelta > 0)
                return bestSibling;

            var bestLoad = -1.0;
            foreach (var kvp in second)
                if (kvp.Key != avoidLp && kvp.Value > bestLoad)
                {
                    bestLoad = kvp.Value;
                    bestSibling = kvp.Key;
                }

            return bestSibling;
        }

        private static bool TrySetAffinity(ScanOptions state, System.Diagnostics.Process process, int cpuSetId, CoreSnapshot scratch, ProcessRule driveBits, out string? error)
        {
            error = null;
            var threadHandle = OpenThread(3168, false, (uint)cpuSetId);
            if (threadHandle == System.IntPtr.Zero)
            {
                error = $"{StringTable.Get(595)}{cpuSetId}{StringTable.Get(596)}{Marshal.GetLastWin32Error()}";
                return false;
            }

            try
            {
                var oldPriority = GetThreadPriority(threadHandle);
                // GetThreadPriority returns int.MaxValue on failure, so that value is never saved
                // for restore. A priority profile also suppresses saving.
                if (!HasPriorityProfile(driveBits) && oldPriority != int.MaxValue)
                    state.MaxCount = oldPriority;
                else
                    state.MaxCount = null;

                // The thread's existing CPU set ids are saved only when the query succeeds and
                // returns at least one, so restore never applies an empty set.
                state.IncludeChildren = QueryCpuSetIds(threadHandle, out var oldMask, out _) && oldMask.Length > 0;
                state.Masks = state.IncludeChildren ? oldMask : Array.Empty<uint>();

                if (!HasPriorityProfile(driveBits) && driveBits.ThreadPriority != StringTable.Get(171))
                {
                    // A failure to set the priority is ignored and does not stop the pin.
                    try { SetThreadPriority(threadHandle, ParsePriorityLevel(driveBits.ThreadPriority, out _)); }
                    catch { }
                }

                var affinity = ApplyMasksToHandle(
                    threadHandle,
                    (IReadOnlyList<int>)new SingleItemList<int>(scratch.GetVersion()),
                    scratch.GetVersion(),
                    out var groupAffinities);
                if (!affinity.GetIsValid())
                {
                    error = $"{StringTable.Get(597)}{cpuSetId}{StringTable.Get(598)}{affinity.ErrorMessage}";
                    return false;
                }

                return true;
            }
            finally
            {
                CloseHandle(threadHandle);
            }
        }

        private static void RestoreAffinity(
            ScanOptions state,
            System.Diagnostics.Process process,
            IReadOnlyList<int>? poolLps,
            IReadOnlyDictionary<int, ThreadStatusFlags> byLp)
        {
            var targetThread = state.Depth;

            // Depth is cleared before any call that can fail, so a failed restore never leaves a
            // stale pin.
            state.Depth = 0;
            if (targetThread == 0) return;

            var threadHandle = OpenThread(3168, false, (uint)targetThread);
            if (threadHandle == System.IntPtr.Zero)
            {
                // The thread could not be opened, so its saved data is dropped and never applied
                // to some later thread.
                state.IncludeChildren = false;
                state.Masks = Array.Empty<uint>();
                state.MaxCount = null;
                return;
            }

            try
            {
                uint[] mask;
                // The pool takes precedence over the saved masks.
                if (poolLps != null && poolLps.Count > 0 && byLp != null)
                {
                    mask = MapCoresToMasks((IEnumerable<int>)poolLps, byLp);
                    if (mask.Length > 0)
                        ApplyCpuSetIds(threadHandle, mask);
                }
                else if (state.IncludeChildren && state.Masks.Length > 0)
                {
                    ApplyCpuSetIds(threadHandle, state.Masks);
                }

                try { SetThreadIdealProcessor(threadHandle, 64u); } catch { }

                var savedPriority = state.MaxCount;
                if (savedPriority.HasValue)
                {
                    var savedLevel = savedPriority.GetValueOrDefault();
                    try { SetThreadPriority(threadHandle, savedLevel); } catch { }
                }
            }
            catch
            {
            }
            finally
            {
                CloseHandle(threadHandle);
                // Cleared whatever happens, so each saved set is applied at most once.
                state.IncludeChildren = false;
                state.Masks = Array.Empty<uint>();
                state.MaxCount = null;
            }
        }

        /// <summary>
        /// Ids outside 0 through 63 are dropped. Example: {0, 1, 5} gives 0x23.
        /// </summary>
        private static ulong ToCoreMask(IEnumerable<int> arg)
        {
            ulong normal = 0;
            foreach (var lp in arg)
                if (lp >= 0 && lp < 64)
                    normal |= 1UL << lp;
            return normal;
        }

        private static double GetRunningMilliseconds(System.Diagnostics.Process process)
        {
            try
            {
                var age = System.DateTime.Now - process.StartTime;
                return age.TotalMilliseconds;
            }
            catch
            {
                // When StartTime cannot be read, the result is MaxValue, so the process counts as
                // older than any threshold.
                return double.MaxValue;
            }
        }

        private static void ApplyProfileAffinity(ScanOptions state, int targetThread, ProcessRule driveBits)
        {
            if (HasPriorityProfile(driveBits) || targetThread == 0 || driveBits.ThreadPriority == StringTable.Get(171)) return;

            var threadHandle = OpenThread(3168, false, (uint)targetThread);
            if (threadHandle == System.IntPtr.Zero) return;
            try
            {
                var wanted = ParsePriorityLevel(driveBits.ThreadPriority, out var bg);
                // Set only when the priority differs; failures are ignored.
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
            // One file per category. The category is used directly as part of the file name.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.Get(531), category + StringTable.Get(599));
        }

        private static void SaveState(System.Diagnostics.Process process, ScanOptions state, string category)
        {
            try
            {
                long birthTicks = GetStartTicks(process);
                // Without a start time the state cannot be matched on load, so nothing is written.
                if (birthTicks == 0) return;

                // Since, Depth and the pool are not written. One key and value per line, separated
                // by '\n'.
                var sb = new System.Text.StringBuilder();
                sb.Append(StringTable.Get(533)).Append(process.Id).Append('\n');
                sb.Append(StringTable.Get(534)).Append(birthTicks).Append('\n');
                sb.Append(StringTable.Get(535)).Append(state.Limit).Append('\n');
                sb.Append(StringTable.Get(600)).Append(state.MinScore).Append('\n');
                sb.Append(StringTable.Get(536)).Append(state.IncludeIdle ? 1 : 0).Append('\n');
                sb.Append(StringTable.Get(537)).Append(state.IncludeHidden ? 1 : 0).Append('\n');
                sb.Append(StringTable.Get(538)).Append(state.Until?.Ticks ?? 0L).Append('\n');

                var path = GetStateFilePath(category);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                state.Sorted = false;
            }
            catch { }
        }

        private static void LoadState(System.Diagnostics.Process process, ScanOptions state, string Label)
        {
            try
            {
                var path = GetStateFilePath(Label);
                if (!File.Exists(path)) return;
                long storedPidBirth = 0, storedBirth = 0, storedLp = -1;
                long flagIssue = 0, storedSessions = 0, storedElapsedMs = 0;
                long storedPriority = int.MinValue;
                foreach (var line in File.ReadAllLines(path))
                {
                    // Each slice offset must equal the length of its key; changing a key's text
                    // requires changing its offset.
                    if (line.StartsWith(StringTable.Get(533), StringComparison.Ordinal)) long.TryParse(line.AsSpan(4), out storedPidBirth);
                    else if (line.StartsWith(StringTable.Get(534), StringComparison.Ordinal)) long.TryParse(line.AsSpan(6), out storedBirth);
                    else if (line.StartsWith(StringTable.Get(535), StringComparison.Ordinal)) long.TryParse(line.AsSpan(7), out storedLp);
                    else if (line.StartsWith(StringTable.Get(536), StringComparison.Ordinal)) long.TryParse(line.AsSpan(11), out flagIssue);
                    else if (line.StartsWith(StringTable.Get(537), StringComparison.Ordinal)) long.TryParse(line.AsSpan(7), out storedSessions);
                    else if (line.StartsWith(StringTable.Get(538), StringComparison.Ordinal)) long.TryParse(line.AsSpan(3), out storedElapsedMs);
                    else if (line.StartsWith(StringTable.Get(600), StringComparison.Ordinal)) long.TryParse(line.AsSpan(5), out storedPriority);
                }

                long actualBirth = GetStartTicks(process);
                // Stored state is used only when both the pid and the start ticks match, so a
                // reused pid never inherits another process's pair.
                if (actualBirth == 0 || storedBirth != actualBirth || storedPidBirth != process.Id) return;
                if (flagIssue == 1) state.IncludeIdle = true;
                if (storedLp >= 0) state.Limit = (int)storedLp;
                // Set even when the line is missing, in which case it becomes int.MinValue.
                state.MinScore = (int)storedPriority;
                if (storedSessions == 1) state.IncludeHidden = true;
                // 0 means no Until was saved. The range check keeps the DateTime constructor from
                // throwing.
                if (storedElapsedMs > 0 && storedElapsedMs <= DateTime.MaxValue.Ticks)
                    state.Until = new System.DateTime(storedElapsedMs);
                state.Verbose = true;
            }
            catch { /* unreadable store = no cache */ }
        }

        private static void DeleteStaleState(int pid, string category)
        {
            try
            {
                var path = GetStateFilePath(category);
                if (!File.Exists(path)) return;
                // Only the first pid line decides. The file is kept when it records a different
                // pid, and deleted when that pid equals this one, cannot be parsed, or is absent.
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

        private static bool HasPriorityProfile(ProcessRule driveBits) => driveBits.PriorityProfileIndex.HasValue;
    }
}
