/*
 * Sets per-thread priorities for a process from a rule and a profile, and holds the planner's
 * static tables plus the per-process profile data. ApplyPriority builds a map from thread id to
 * CoreKind by classifying each thread's description. It then picks one thread for the focused
 * boost and optionally an anchor thread, and hands the map to a ThreadPriorityManager cached per
 * process id and start time under PhysicalPrioritySync. ForgetProcess drops that cached manager.
 * The static constructor fills the shared tables, locks and dictionaries before any static member
 * is used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CoreAffinity
{
    public sealed partial class AffinityPlanner
    {
        /// <summary>
        /// Builds the desired thread-to-kind map and applies it through the cached manager for this
        /// process. It also counts the applied priority class as a tag on the profile.
        /// </summary>
        private static void ApplyPriority(
            Process process,
            ProcessRule rule,
            ProcessProfile profile)
        {
            // A rule without a priority index leaves the process untouched and adds no tag.
            if (rule.PriorityProfileIndex is not int priorityIndex)
            {
                return;
            }
            // Maps each live thread id to the CoreKind it should get; later writes for the same id
            // overwrite earlier ones.
            var desired = new Dictionary<int, CoreKind>();
            // The thread id that gets the focused boost. Its last fallback is the id of the
            // earliest-started thread. Zero means "not chosen yet". Each later source is tried only
            // while it is still zero.
            int preferredThreadId =
                profile.PreferredCore ?? (
                    (rule.CoreMode == StringTable.Get(61) || rule.CoreMode == StringTable.Get(63) || rule.CoreMode == StringTable.Get(60))
                        ? profile.MinCores.GetValueOrDefault() : 0);
            // The anchor thread id, or 0 for none.
            int foregroundAnchor = profile.LastCore ?? 0;
            // In the mode named by StringTable entry 62, the sampled index recorded for this
            // process id stands in when the profile gave no thread. It is read under
            // CoreAutoLogicalCpuLock because the dictionary is shared.
            if (preferredThreadId == 0 && rule.CoreMode == StringTable.Get(62))
            {
                lock (CoreAutoLogicalCpuLock)
                {
                    if (CoreAutoStates.TryGetValue(process.Id, out var coreAuto))
                    {
                        preferredThreadId = coreAuto.Index;
                    }
                }
            }
            // In the three modes that also read MinCores, a thread pinned as busiest for this
            // process id is the next fallback.
            if (preferredThreadId == 0 && (
                rule.CoreMode == StringTable.Get(61) ||
                rule.CoreMode == StringTable.Get(63) ||
                rule.CoreMode == StringTable.Get(60)))
            {
                lock (BusiestThreadPinLock)
                {
                    if (BusiestThreadPins.TryGetValue(process.Id, out var pinState))
                        preferredThreadId = pinState.PinnedThreadId;
                }
            }
            // Process caches its thread list, so Refresh is needed for Threads to reflect threads
            // started or ended since the last read.
            process.Refresh();
            long earliestStart = long.MaxValue;
            int earliestThreadId = 0;
            // Every thread is classified, but start times are compared only while no preferred
            // thread has been found.
            foreach (ProcessThread thread in process.Threads)
            {
                // ProcessThread objects are disposed as soon as each one is handled.
                using (thread)
                {
                    // Threads with no readable description are classified under a fallback name,
                    // so ClassifyThreadName never receives null from here.
                    string threadClass = ReadThreadDescription(thread.Id) ?? StringTable.Get(271);
                    desired[thread.Id] = ClassifyThreadName(threadClass);
                    if (preferredThreadId == 0)
                    {
                        // A thread that exits or denies access while its start time is read is
                        // simply left out of the earliest-thread search.
                        try
                        {
                            long startTicks = thread.StartTime.Ticks;
                            if (startTicks < earliestStart)
                            {
                                earliestStart = startTicks;
                                earliestThreadId = thread.Id;
                            }
                        }
                        catch (InvalidOperationException) { }
                        catch (Win32Exception) { }
                    }
                }
            }
            // If no thread's start time could be read, earliestThreadId stays 0 and no thread gets
            // the focused kind.
            if (preferredThreadId == 0)
                preferredThreadId = earliestThreadId;
            // The anchor is marked Balanced unless it is the preferred thread, so one thread never
            // gets both kinds. For example, anchor 0 is skipped, and anchor 412 with preferred 412
            // is skipped too.
            if (foregroundAnchor != 0 && foregroundAnchor != preferredThreadId)
                desired[foregroundAnchor] = CoreKind.Balanced;
            // Written last so the preferred thread's NoneLegacy overrides whatever its description
            // classified it as.
            if (preferredThreadId != 0)
                desired[preferredThreadId] = CoreKind.NoneLegacy;
            lock (PhysicalPrioritySync)
            {
                // The start time is stored in UTC ticks so a later process that reuses the same id
                // can be told apart.
                DateTime startUtc = process.StartTime.ToUniversalTime();
                long startTicks = startUtc.Ticks;
                // A new manager replaces the old one when there is none or when the start ticks
                // differ. Because both dictionaries are always written together here, the ticks
                // lookup finds an entry whenever a manager exists.
                if (!PhysicalPriorityStates.TryGetValue(process.Id, out var manager) || PhysicalPriorityStartTicks[process.Id] != startTicks)
                {
                    manager = new ThreadPriorityManager();
                    PhysicalPriorityStates[process.Id] = manager;
                    PhysicalPriorityStartTicks[process.Id] = startTicks;
                }
                manager.ApplyPriorities(process, PriorityClassCatalog.FromIndex(priorityIndex), desired, preferredThreadId);
            }
            profile.AddTagCount(StringTable.Get(601) + PriorityClassCatalog.FromIndex(priorityIndex).Name);
        }
        /// <summary>
        /// Matches the lowercased name against five keyword groups in a fixed order and returns the
        /// kind of the first group with a substring hit. A name matching several groups gets the
        /// earliest group's kind, and a name matching none gets CoreKind.None.
        /// </summary>
        private static CoreKind ClassifyThreadName(string threadClassName)
        {
            string lowered = threadClassName.ToLowerInvariant();
            if (new[] { StringTable.Get(602), StringTable.Get(603), StringTable.Get(604), StringTable.Get(605) }.Any(lowered.Contains))
                return CoreKind.NoneLegacy;
            if (new[] { StringTable.Get(606), StringTable.Get(607), StringTable.Get(608), StringTable.Get(609), StringTable.Get(610), StringTable.Get(611), StringTable.Get(612), StringTable.Get(613) }.Any(lowered.Contains))
                return CoreKind.Balanced;
            if (new[] { StringTable.Get(614), StringTable.Get(615), StringTable.Get(616), StringTable.Get(617), StringTable.Get(618), StringTable.Get(619) }.Any(lowered.Contains))
                return CoreKind.BalancedLegacy;
            if (new[] { StringTable.Get(620), StringTable.Get(621), StringTable.Get(622) }.Any(lowered.Contains))
                return CoreKind.Custom;
            if (new[] { StringTable.Get(623), StringTable.Get(624), StringTable.Get(625), StringTable.Get(626) }.Any(lowered.Contains))
                return CoreKind.CustomLegacy;
            return CoreKind.None;
        }
        /// <summary>
        /// Calls ApplyToProcess on the stored manager and then removes both the manager and its
        /// start ticks under the same lock. This keeps the two dictionaries in step, and nothing
        /// happens for an unknown id.
        /// </summary>
        private static void ForgetProcess(Process process)
        {
            lock (PhysicalPrioritySync)
            {
                if (PhysicalPriorityStates.TryGetValue(process.Id, out var state))
                {
                    state.ApplyToProcess(process);
                    PhysicalPriorityStates.Remove(process.Id);
                    PhysicalPriorityStartTicks.Remove(process.Id);
                }
            }
        }
        /// <summary>
        /// Starts as empty arrays so readers never see null before anything is assigned.
        /// </summary>
        private IReadOnlyList<ProcessProfile.ProfileEntry> profileEntries
            = Array.Empty<ProcessProfile.ProfileEntry>();
        private IReadOnlyList<string> profileTags
            = Array.Empty<string>();

        public AffinityPlanner()
        {
        }

        /// <summary>
        /// Runs once before first static use, so every shared lock and dictionary below exists
        /// before any method locks on it.
        /// </summary>
        static AffinityPlanner()
        {
            PlannerName = StringTable.Get(171);
            DisabledModeName = StringTable.Get(67);
            ManagedModeName = StringTable.Get(261);
            SetLabel = StringTable.Get(432);
            EmptyTextAlt = StringTable.Get(261);
            ClearLabel = StringTable.Get(433);
            AutoModeName = StringTable.Get(62);
            FixedModeName = StringTable.Get(63);
            SeparatorText = StringTable.Get(40);
            SpreadModeName = StringTable.Get(66);
            UnknownText = StringTable.Get(284);
            DefaultText = StringTable.Get(446);
            DefaultTextAlt = StringTable.Get(446);
            UnknownTextAlt = StringTable.Get(284);
            UnknownTextSecond = StringTable.Get(284);
            SyncRoot = new object();
            // ExecutionAndPublication runs the factory at most once even if several threads ask
            // for the value together.
            IoPriorityPrivilegeEnabled = new Lazy<bool>(TryEnableIoPriorityPrivilege, LazyThreadSafetyMode.ExecutionAndPublication);
            // Same keywords as the BalancedLegacy group in ClassifyThreadName.
            NormalThreadKeywords = new[] { StringTable.Get(614), StringTable.Get(615), StringTable.Get(616), StringTable.Get(617), StringTable.Get(618), StringTable.Get(619) };
            BusiestThreadPinLock = new object();
            BusiestThreadPins = new Dictionary<int, ProcessState>();
            ExcludedProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                StringTable.Get(627), StringTable.Get(628), StringTable.Get(629), StringTable.Get(630),
                StringTable.Get(631), StringTable.Get(632), StringTable.Get(633), StringTable.Get(634),
                StringTable.Get(635), StringTable.Get(636), StringTable.Get(637), StringTable.Get(638),
                StringTable.Get(639), StringTable.Get(640), StringTable.Get(641), StringTable.Get(642),
                StringTable.Get(643), StringTable.Get(644), StringTable.Get(645), StringTable.Get(646),
                StringTable.Get(647), StringTable.Get(648), StringTable.Get(649), StringTable.Get(650)
            };
            GameKeywords = new[]
            {
                StringTable.Get(651), StringTable.Get(652), StringTable.Get(653), StringTable.Get(654),
                StringTable.Get(655), StringTable.Get(656), StringTable.Get(657), StringTable.Get(658),
                StringTable.Get(659), StringTable.Get(660), StringTable.Get(661), StringTable.Get(662),
                StringTable.Get(663), StringTable.Get(664), StringTable.Get(665), StringTable.Get(666),
                StringTable.Get(667), StringTable.Get(668)
            };
            DisabledFlags = new FlagRecord(false, false, StringTable.Get(669));
            EnabledFlags = new FlagRecord(true, true, StringTable.Get(670));
            PinnedThreads = new Dictionary<int, int[]>();
            PinnedThreadsLock = new object();
            ScanStates = new Dictionary<int, ScanState>();
            ScanStatesLock = new object();
            ThreadNameKeywords = new[]
            {
                StringTable.Get(671), StringTable.Get(672), StringTable.Get(673), StringTable.Get(674),
                StringTable.Get(675), StringTable.Get(284), StringTable.Get(676), StringTable.Get(677),
                StringTable.Get(678), StringTable.Get(679), StringTable.Get(680)
            };
            ThreadNameLock = new object();
            ThreadNames = new Dictionary<int, string>();
            ThreadSamples = new Dictionary<(int, int), (int, bool, double)>();
            AffinitySupported = new Lazy<bool>(CanApplyAffinity, LazyThreadSafetyMode.ExecutionAndPublication);
            PhysicalCoreCount = new Lazy<int>(CountPhysicalCores);
            // Core indices in a fixed order: even indices 2 through 14, then odd 1 through 15,
            // with 0 last.
            CoreOrder = new[] { 2, 4, 6, 8, 10, 12, 14, 1, 3, 5, 7, 9, 11, 13, 15, 0 };
            CoreAutoStates = new Dictionary<int, SamplingState>();
            CoreAutoLogicalCpuLock = new object();
            ScanOptionsById = new Dictionary<int, ScanOptions>();
            ScanOptionsLock = new object();
            PhysicalPrioritySync = new object();
            PhysicalPriorityStates = new Dictionary<int, ThreadPriorityManager>();
            PhysicalPriorityStartTicks = new Dictionary<int, long>();
        }

        /// <summary>
        /// True when core is not primaryCore and both core and its neighbour core ^ 1 are in cores
        /// and have a mask entry. For example, core 5 pairs with 4 and core 4 pairs with 5. The
        /// core + 1 &lt; 64 test limits core to at most 62.
        /// </summary>
        private static bool IsSiblingPair<TValue>(int core, int primaryCore, IEnumerable<int> cores, IReadOnlyDictionary<int, TValue> coreMasks)
        {
            return core != primaryCore
                && core + 1 < 64
                && cores.Contains(core)
                && cores.Contains(core ^ 1)
                && coreMasks.ContainsKey(core)
                && coreMasks.ContainsKey(core ^ 1);
        }

        /// <summary>
        /// Record struct equality compares all four members; Profile is a class without its own
        /// equality, so it compares by reference.
        /// </summary>
        private readonly record struct CacheKey(bool IsFlagged, ulong HandleId, string ProcessName, ProcessProfile Profile);

        /// <summary>
        /// Mutable per-process profile data: priority numbers, optional thread or core numbers, and
        /// counted names and tags.
        /// </summary>
        public sealed class ProcessProfile
        {
            public int PriorityIndex { get; set; }
            public int IoPriority { get; set; }
            public int MemoryPriority { get; set; }
            public int? MinCores { get; set; }
            public int? MaxCores { get; set; }
            public int? PreferredCore { get; set; }
            public int? LastCore { get; set; }
            public double Weight { get; set; }

            public int GetPriorityIndex() => PriorityIndex;
            public void SetPriorityIndex(int value) => PriorityIndex = value;
            public int GetIoPriority() => IoPriority;
            public void SetIoPriority(int value) => IoPriority = value;
            public int? GetMinCores() => MinCores;
            public void SetMinCores(int? value) => MinCores = value;
            public int? GetMaxCores() => MaxCores;

            /// <summary>
            /// The pinned (main) thread is the one ApplyPriority prefers; the named (render) thread
            /// is its foreground anchor.
            /// </summary>
            public void SetPinnedThreadId(int threadId) => PreferredCore = threadId;
            public void SetNamedThreadId(int threadId) => LastCore = threadId;

            /// <summary>
            /// Joins each name with its count using the table separators, or returns a fallback
            /// text when nothing was counted.
            /// </summary>
            public string NameSummary()
            {
                if (nameCounts.Count != 0)
                {
                    return string.Join(StringTable.Get(686), nameCounts.Select(pair => $"{pair.Key}{StringTable.Get(693)}{pair.Value}"));
                }
                return StringTable.Get(218);
            }

            public string TagSummary
            {
                get
                {
                    if (tagCounts.Count != 0)
                    {
                        return string.Join(StringTable.Get(686), tagCounts.Select(pair => $"{pair.Key}{StringTable.Get(693)}{pair.Value}"));
                    }
                    return StringTable.Get(218);
                }
            }

            public string AliasSummary()
            {
                if (aliases.Count != 0)
                {
                    return string.Join(StringTable.Get(362), aliases);
                }
                return StringTable.Get(268);
            }

            /// <summary>
            /// Blank or whitespace names are counted under one fallback key, so they never become
            /// separate keys.
            /// </summary>
            public void AddName(string name)
            {
                string key = string.IsNullOrWhiteSpace(name) ? StringTable.Get(687) : name;
                nameCounts[key] = nameCounts.TryGetValue(key, out int count) ? count + 1 : 1;
            }

            public void AddTagCount(string tag)
            {
                string key = string.IsNullOrWhiteSpace(tag) ? StringTable.Get(91) : tag;
                tagCounts[key] = tagCounts.TryGetValue(key, out int count) ? count + 1 : 1;
            }

            public void AddAlias(string alias)
            {
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    aliases.Add(alias);
                }
            }

            public IReadOnlyList<ProfileEntry> Entries => entries;

            public IReadOnlyList<string> Tags => tags;

            public IReadOnlyList<ProfileEntry> GetEntries() => Entries;
            public IReadOnlyList<string> GetTags() => Tags;
            public IReadOnlyList<int> GetCpuIds() => CpuIds;

            /// <summary>
            /// Stores copies made with ToArray, so later changes to the caller's lists do not reach
            /// the entry.
            /// </summary>
            public void AddEntry(int entryId, string entryName, IReadOnlyList<uint> coreIds, IReadOnlyList<int> excludedCores)
            {
                entries.Add(new ProfileEntry(entryId, entryName, coreIds.Select(id => (int)id).ToArray(), excludedCores.ToArray()));
            }

            public IReadOnlyList<int> CpuIds => cpuIds;

            /// <summary>
            /// Keeps the list free of duplicates with a linear Contains check.
            /// </summary>
            public void AddCpuId(int cpuId)
            {
                if (!cpuIds.Contains(cpuId))
                {
                    cpuIds.Add(cpuId);
                }
            }

            public void AddTag(string tag)
            {
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    tags.Add(tag);
                }
            }

            /// <summary>
            /// Sums the three priority numbers, for example 2 and 3 give 5. Name and tag counts are
            /// replayed one at a time through AddName and AddTagCount, so a name counted 2 times in
            /// one item and once in another ends with 3. MinCores, MaxCores, PreferredCore,
            /// LastCore, Weight and CpuIds are not carried over and keep their defaults.
            /// </summary>
            public static ProcessProfile Merge(params ProcessProfile[] items)
            {
                var merged = new ProcessProfile
                {
                    PriorityIndex = items.Sum(item => item.PriorityIndex),
                    IoPriority = items.Sum(item => item.IoPriority),
                    MemoryPriority = items.Sum(item => item.MemoryPriority)
                };
                foreach (ProcessProfile item in items)
                {
                    foreach (KeyValuePair<string, int> pair in item.nameCounts)
                    {
                        for (int i = 0; i < pair.Value; i++)
                        {
                            merged.AddName(pair.Key);
                        }
                    }
                    foreach (KeyValuePair<string, int> pair in item.tagCounts)
                    {
                        for (int i = 0; i < pair.Value; i++)
                        {
                            merged.AddTagCount(pair.Key);
                        }
                    }
                    foreach (string alias in item.aliases)
                    {
                        // Aliases are appended without de-duplication, so an alias present in two
                        // items appears twice.
                        merged.AddAlias(alias);
                    }
                    merged.entries.AddRange(item.entries);
                    merged.tags.AddRange(item.tags);
                }
                return merged;
            }

            private readonly Dictionary<string, int> nameCounts = new Dictionary<string, int>();
            private readonly Dictionary<string, int> tagCounts = new Dictionary<string, int>();
            private readonly List<string> aliases = new List<string>();
            private readonly List<ProfileEntry> entries = new List<ProfileEntry>();
            private readonly List<string> tags = new List<string>();
            private readonly List<int> cpuIds = new List<int>();

            public readonly record struct ProfileEntry(int EntryId, string EntryName, int[] CoreIds, int[] ExcludedCores)
            {
                public int GetEntryId() => EntryId;
            }
        }

        /// <summary>
        /// Per-process pin record; ApplyPriority reads PinnedThreadId from BusiestThreadPins as a
        /// fallback preferred thread.
        /// </summary>
        private sealed class ProcessState
        {
            public int PinnedThreadId;
            public int? originalPriority;
            public bool hasSavedCpuSets = false;
            public int moveCount;
            public uint[] savedCpuSetIds = Array.Empty<uint>();
        }

        private readonly partial record struct ValidationResult(bool IsValid, string? ErrorMessage, string Detail)
        {
            /// <summary>
            /// A successful result always has a null ErrorMessage and carries only the detail text.
            /// </summary>
            public static ValidationResult Success(string detail)
            {
                return new ValidationResult(true, null, detail);
            }
        }
    }
}
