/*
 * Places a process's threads on CPU cores, with one path per mode that the rest of the planner
 * dispatches to. The render, base and isolated paths first call ApplyProcessPlacement. They then
 * call SelectAndApplyCore, which picks an even-aligned core pair and binds the matching threads
 * either through CPU sets or through ideal-core pinning. The isolated path also spreads every
 * other thread over the remaining allowed cores and records the moved ids in PinnedThreads, so
 * RestoreThreadAffinities can clear them later. The managed path keeps a ScanState per process in
 * ScanStates and advances through stages over repeated calls. GetAffinityReport drains the
 * messages that those stages collect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CoreAffinity
{
	public sealed partial class AffinityPlanner
	{
		/// <summary>
		/// Returns true when the process looks like a game: a keyword in its name or window title,
		/// or a titled main window on a heavy process. Names in ExcludedProcessNames always give
		/// false, as does any exception, such as the process having exited or access being denied.
		/// </summary>
		private static bool IsGameProcess(Process process)
		{
			WindowTitleFilter titleFilter = new WindowTitleFilter();
			titleFilter.TargetProcess = process;
			try
			{
				ProcessNameFilter nameFilter = new ProcessNameFilter();
				// The name is lowercased once, and both the exclusion lookup and the keyword name
				// match use that lowercased copy.
				nameFilter.Pattern = titleFilter.TargetProcess.ProcessName.ToLowerInvariant();
				if (ExcludedProcessNames.Contains(nameFilter.Pattern))
				{
					return false;
				}
				bool nameMatches = GameKeywords.Any(nameFilter.MatchesName);
				bool titleMatches = !string.IsNullOrWhiteSpace(titleFilter.TargetProcess.MainWindowTitle) && GameKeywords.Any(titleFilter.MatchesTitle);
				bool hasWindow = titleFilter.TargetProcess.MainWindowHandle != IntPtr.Zero && !string.IsNullOrWhiteSpace(titleFilter.TargetProcess.MainWindowTitle);
				// 300 << 20 is 314,572,800 bytes (300 MiB). A process counts as heavy with at
				// least 20 threads and a working set of at least that size, and it only matters
				// together with a titled main window.
				bool isHeavy = titleFilter.TargetProcess.Threads.Count >= 20 && !(titleFilter.TargetProcess.WorkingSet64 < 300 << 20);
				return nameMatches || titleMatches || (hasWindow && isHeavy);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Uses placement with false, then binds the matching threads through CPU sets and lets
		/// RuleRenderCoreId choose the pair. The chosen core is discarded here.
		/// </summary>
		private ProcessProfile ApplyRenderAffinity(Process process, ProcessRule rule, ulong mask)
		{
			ProcessProfile profile = ApplyProcessPlacement(process, rule, false);
			SelectAndApplyCore(process, rule, profile, useCpuSets: true, StringTable.Get(217), allowRenderCore: true, out var _);
			return profile;
		}

		/// <summary>
		/// Loads the rule's settings before resolving, so the profile is built under them. The
		/// Process is disposed on return. The returned text depends on whether NameSummary equals
		/// string entry 218.
		/// </summary>
		public string SetAffinityById(int processId, ProcessRule rule)
		{
			using Process process = Process.GetProcessById(processId);
			ApplySettings(rule);
			ProcessProfile profile = ResolveWithOptions(process, rule, 0uL, DisabledFlags);
			ApplyPriority(process, rule, profile);
			ResetState(profile.GetTags());
			return (profile.NameSummary() == StringTable.Get(218)) ? StringTable.Get(220) : (StringTable.Get(219) + profile.NameSummary());
		}

		private static void ResetAffinity(Process process, int processId)
		{
			ReleaseProcess(process, processId, DisabledFlags);
		}

		/// <summary>
		/// Same as the render path but with placement true, no CPU sets (ideal-core pinning only)
		/// and RenderCoreId ignored, so the pair always comes from FindFreeBitPair.
		/// </summary>
		private ProcessProfile ApplyBaseAffinity(Process process, ProcessRule rule, ulong mask)
		{
			ProcessProfile profile = ApplyProcessPlacement(process, rule, true);
			SelectAndApplyCore(process, rule, profile, useCpuSets: false, StringTable.Get(221), allowRenderCore: false, out var _);
			return profile;
		}

		/// <summary>
		/// Returns the even core of the pair it used, or -1 when no thread matches, no free pair is
		/// found, or a pinned render pair falls outside AllowedCoreIds. threadIds is set on every
		/// path, including the early returns.
		/// </summary>
		private static int SelectAndApplyCore(Process process, ProcessRule rule, ProcessProfile profile, bool useCpuSets, string label, bool allowRenderCore, out int[] threadIds)
		{
			threadIds = ThreadFilter.GetMatchingThreadIds(process);
			if (threadIds.Length == 0)
			{
				profile.AddTag(label + StringTable.Get(222));
				return -1;
			}
			int primaryCore = rule.PrimaryCoreId;
			ulong allowedMask = CoresToMask(rule.AllowedCoreIds);
			bool renderPinned = allowRenderCore && rule.RenderCoreId >= 0;
			// RenderCoreId & -2 clears the low bit, so a render core of 5 gives pair 4 and 5, and
			// 4 also gives 4 and 5.
			int core = (renderPinned ? (rule.RenderCoreId & -2) : ThreadFilter.FindFreeBitPair(primaryCore, allowedMask));
			if (core < 0)
			{
				profile.AddTag(label + StringTable.Get(223));
				return -1;
			}
			// Both members of a pinned pair must be in the allowed mask. The core + 1 < 64 guard
			// skips the second bit test when the partner would be bit 64 or beyond.
			if (renderPinned && (((allowedMask & (1uL << core)) == 0uL) || (core + 1 < 64 && ((allowedMask & (1uL << (core + 1))) == 0uL))))
			{
				profile.AddTag(label + StringTable.Get(224) + core + StringTable.Get(225) + core + StringTable.Get(93) + (core + 1) + StringTable.Get(226) + StringTable.Get(227));
				return -1;
			}
			int[] cores = new int[2] { core, core + 1 };
			// CPU set ids are only built in CPU-set mode. Otherwise the list stays empty and is
			// never read.
			List<uint> cpuSetIds = (useCpuSets ? MapCoresToIds(CoresToMask(cores)) : new List<uint>());
			List<string> applied = new List<string>();
			foreach (int threadId in threadIds)
			{
				int idealCore = GetIdealCore(threadId);
				// A thread counts as on the pair only if its ideal core is the even member.
				bool onCore = idealCore == core;
				if (useCpuSets)
				{
					bool alreadySet = false;
					// The handle is only used to read the thread's current CPU sets; if opening
					// fails, alreadySet stays false and the masks are applied anyway.
					IntPtr threadHandle = OpenThread(2112, false, (uint)threadId);
					if (threadHandle != IntPtr.Zero)
					{
						try
						{
							if (QueryCpuSetIds(threadHandle, out var currentIds, out var _))
							{
								// An empty current set never counts as already set, even if the
								// target list is also empty.
								alreadySet = currentIds.Length != 0 && SameElements(cpuSetIds, currentIds);
							}
						}
						finally
						{
							CloseHandle(threadHandle);
						}
					}
					// A thread whose ideal core and CPU sets both already match is listed as
					// applied without calling ApplyThreadMasks again.
					if (onCore && alreadySet)
					{
						applied.Add(StringTable.Get(228) + threadId + StringTable.Get(229) + core + StringTable.Get(93) + (core + 1) + StringTable.Get(150));
						continue;
					}
					ValidationResult result = ApplyThreadMasks(threadId, cores, core, out var _);
					if (result.GetIsValid())
					{
						applied.Add(StringTable.Get(228) + threadId + StringTable.Get(230) + core + StringTable.Get(93) + (core + 1) + StringTable.Get(150));
					}
					else
					{
						// Per-thread failures go into profile names, not tags, so they show up in
						// NameSummary.
						profile.AddName(label + StringTable.Get(231) + threadId + StringTable.Get(74) + result.ErrorMessage);
					}
				}
				else if (onCore)
				{
					applied.Add(StringTable.Get(228) + threadId + StringTable.Get(232) + core + StringTable.Get(150));
				}
				else if (TryPinThread(threadId, core))
				{
					applied.Add(StringTable.Get(228) + threadId + StringTable.Get(233) + idealCore + StringTable.Get(234) + core + StringTable.Get(150));
				}
				else
				{
					profile.AddName(label + StringTable.Get(231) + threadId + StringTable.Get(235));
				}
			}
			// Summary tags are written only when at least one thread was applied or already in
			// place. The core is still returned when every thread failed.
			if (applied.Count > 0)
			{
				profile.AddTagCount(label + StringTable.Get(236) + (useCpuSets ? StringTable.Get(238) : StringTable.Get(237)) + StringTable.Get(239) + core);
				profile.AddTag(string.Concat(label, StringTable.Get(240),
					useCpuSets ? (StringTable.Get(242) + core + StringTable.Get(93) + (core + 1)) : (StringTable.Get(241) + core),
					renderPinned ? StringTable.Get(245) : (StringTable.Get(243) + primaryCore + StringTable.Get(244)),
					StringTable.Get(246), string.Join(StringTable.Get(74), applied)));
			}
			return core;
		}

		/// <summary>
		/// Ids outside 0 to 63 are dropped silently, and duplicates just set the same bit. For
		/// example, {0, 1, 70} gives mask 3.
		/// </summary>
		private static ulong CoresToMask(IEnumerable<int> cores)
		{
			ulong num = 0uL;
			foreach (int item in cores)
			{
				if (item >= 0 && item < 64)
				{
					num |= (ulong)(1L << item);
				}
			}
			return num;
		}

		/// <summary>
		/// The pair and thread ids from SelectAndApplyCore feed DistributeThreads. A -1 core is
		/// passed on and handled there.
		/// </summary>
		private ProcessProfile ApplyIsolatedAffinity(Process process, ProcessRule rule, ulong mask)
		{
			ProcessProfile profile = ApplyProcessPlacement(process, rule, false);
			int core = SelectAndApplyCore(process, rule, profile, useCpuSets: true, StringTable.Get(247), allowRenderCore: true, out var threadIds);
			DistributeThreads(process, rule, profile, core, threadIds);
			return profile;
		}

		private static void DistributeThreads(Process process, ProcessRule rule, ProcessProfile profile, int renderCore, int[] renderThreadIds)
		{
			// GetMinCores is read here as the main thread id; null or 0 stops before any thread is
			// touched.
			int? num = profile.GetMinCores();
			int mainThreadId = num.GetValueOrDefault();
			if (mainThreadId == 0)
			{
				profile.AddTag(StringTable.Get(248));
				return;
			}
			int primaryCore = rule.PrimaryCoreId;
			if (primaryCore < 0 || renderCore < 0)
			{
				profile.AddTag(StringTable.Get(249));
				return;
			}
			// Both pairs are reserved by their even and odd members. A primary core of 3 and a
			// render core of 6 reserve {2, 3, 6, 7}.
			int primaryPair = primaryCore & -2;
			HashSet<int> reserved = new HashSet<int>
			{
				primaryPair, primaryPair | 1, renderCore, renderCore | 1
			};
			List<int> list = new List<int>();
			foreach (int allowedCoreId in rule.AllowedCoreIds)
			{
				if (allowedCoreId >= 0 && allowedCoreId < 64 && !reserved.Contains(allowedCoreId))
				{
					list.Add(allowedCoreId);
				}
			}
			if (list.Count == 0)
			{
				profile.AddName(StringTable.Get(250));
				return;
			}
			list.Sort();
			// The remaining cores are sorted, converted to a mask and mapped to CPU set ids. An
			// empty mapping stops before any thread is moved.
			uint[] array = MapCoresToIds(CoresToMask(list)).ToArray();
			if (array.Length == 0)
			{
				profile.AddName(StringTable.Get(251));
				return;
			}
			HashSet<int> skipped = new HashSet<int>(renderThreadIds);
			List<int> moved = new List<int>();
			// Every thread except the main thread and the render threads gets the same CPU set
			// list. PriorityIndex counts the attempts and IoPriority counts the successes.
			foreach (ProcessThread thread in process.Threads)
			{
				int id = thread.Id;
				if (id == mainThreadId || skipped.Contains(id))
				{
					continue;
				}
				// Ids are recorded before the apply, so moved also holds threads whose masks
				// failed.
				moved.Add(id);
				profile.SetPriorityIndex(profile.GetPriorityIndex() + 1);
				ValidationResult result = ApplyThreadMasks(id, array);
				if (result.GetIsValid())
				{
					profile.SetIoPriority(profile.GetIoPriority() + 1);
					profile.AddEntry(id, StringTable.Get(252) + list.Count + StringTable.Get(253), array, list);
				}
				else
				{
					profile.AddName(StringTable.Get(254) + id + StringTable.Get(255) + result.ErrorMessage);
				}
			}
			lock (PinnedThreadsLock)
			{
				// Overwrites any earlier entry for this process id, so only the last distribution
				// is restored.
				PinnedThreads[process.Id] = moved.ToArray();
			}
			profile.AddTagCount(StringTable.Get(256));
			profile.AddTag(StringTable.Get(257) + moved.Count + StringTable.Get(258) + JoinCoreList(list) + StringTable.Get(259) + primaryPair + StringTable.Get(93) + (primaryPair | 1) + StringTable.Get(260) + renderCore + StringTable.Get(93) + (renderCore | 1) + StringTable.Get(177));
		}

		/// <summary>
		/// Takes and removes the entry under the lock, then clears the threads outside it. Calling
		/// it a second time finds nothing and returns.
		/// </summary>
		private static void RestoreThreadAffinities(Process process, int processId)
		{
			int[] array;
			lock (PinnedThreadsLock)
			{
				if (!PinnedThreads.TryGetValue(processId, out var threadIds))
				{
					return;
				}
				array = threadIds;
				PinnedThreads.Remove(processId);
			}
			foreach (int item in array)
			{
				// Threads that cannot be opened, such as ones that have exited, are skipped.
				// Exceptions from ClearThreadAffinity are swallowed so the remaining threads are
				// still cleared.
				IntPtr threadHandle = OpenThread(3168, false, (uint)item);
				if (threadHandle == IntPtr.Zero)
				{
					continue;
				}
				try
				{
					ClearThreadAffinity(threadHandle);
				}
				catch
				{
				}
				finally
				{
					CloseHandle(threadHandle);
				}
			}
		}

		private CacheKey ApplyDualModeAffinity(Process process, ProcessRule rule, ulong mask)
		{
			// Both plans start from clones, so the caller's rule is left unchanged. The first plan
			// clears the primary and render ids and switches to mode entry 67. The second plan
			// keeps them and uses mode entry 261.
			ProcessRule spreadRule = rule.Clone();
			spreadRule.CoreMode = StringTable.Get(67);
			spreadRule.PrimaryCoreId = -1;
			spreadRule.RenderCoreId = -1;
			CacheKey spreadResult = ResolvePlan(process, spreadRule, mask);
			ProcessRule pinnedRule = rule.Clone();
			pinnedRule.CoreMode = StringTable.Get(261);
			CacheKey pinnedResult = ResolvePlan(process, pinnedRule, mask);
			ProcessProfile merged = ProcessProfile.Merge(new ProcessProfile[] { spreadResult.Profile, pinnedResult.Profile });
			merged.AddTag(StringTable.Get(262) + StringTable.Get(263) + spreadResult.Profile.GetCpuIds().Count + StringTable.Get(264) + StringTable.Get(265) + rule.PrimaryCoreId + StringTable.Get(266) + ((rule.RenderCoreId < 0) ? StringTable.Get(119) : (StringTable.Get(120) + (rule.RenderCoreId & -2))) + StringTable.Get(47) + pinnedResult.Profile.GetPriorityIndex() + StringTable.Get(267));
			string text = spreadResult.Profile.AliasSummary();
			if (text.Length > 0 && text != StringTable.Get(268))
			{
				merged.AddTag(StringTable.Get(269) + text);
			}
			// The merged profile carries both plans' entries, but the flag, handle and name come
			// from the pinned plan only.
			return new CacheKey(pinnedResult.IsFlagged, pinnedResult.HandleId, pinnedResult.ProcessName, merged);
		}

		/// <summary>
		/// Dropping the state makes the next managed call start again from the main-thread stage.
		/// </summary>
		private static void ForgetProcess(int processId)
		{
			lock (ScanStatesLock)
			{
				ScanStates.Remove(processId);
			}
		}

		/// <summary>
		/// Runs one managed step, then takes and clears the stored message under the lock, so each
		/// message is reported once. NameSummary is appended only when it differs from entry 218,
		/// and entry 271 is returned when there is nothing to report.
		/// </summary>
		public string GetAffinityReport(int processId, ProcessRule rule)
		{
			using Process process = Process.GetProcessById(processId);
			ApplySettings(rule);
			ProcessProfile profile = ApplyManagedAffinity(process, rule, 0uL);
			ResetState(profile.GetTags());
			string text;
			lock (ScanStatesLock)
			{
				if (ScanStates.TryGetValue(processId, out var value))
				{
					text = value.Message;
					value.Message = null;
				}
				else
				{
					text = null;
				}
			}
			if (profile.NameSummary() != StringTable.Get(218))
			{
				text = ((text == null) ? (StringTable.Get(270) + profile.NameSummary()) : (text + StringTable.Get(168) + profile.NameSummary() + StringTable.Get(177)));
			}
			return text ?? StringTable.Get(271);
		}

		/// <summary>
		/// Each call performs at most one stage: pin the main thread, then split all threads, then
		/// apply priority. A stage that cannot finish returns early and is retried on the next call
		/// because its state flag stays unset.
		/// </summary>
		private ProcessProfile ApplyManagedAffinity(Process process, ProcessRule rule, ulong mask)
		{
			ProcessProfile profile = new ProcessProfile();
			ScanState state;
			lock (ScanStatesLock)
			{
				if (!ScanStates.TryGetValue(process.Id, out state))
				{
					state = new ScanState();
					ScanStates[process.Id] = state;
				}
			}
			PinProcessThreads(process, state, profile);
			if (state.MainThreadId == 0)
			{
				// The main thread id is looked up once and kept. A result of 0 is retried on later
				// calls.
				state.MainThreadId = FindEarliestThread(process);
			}
			if (!state.MainThreadPinned)
			{
				if (state.MainThreadId == 0)
				{
					profile.AddTagCount(StringTable.Get(272));
					profile.AddTag(StringTable.Get(273));
					return profile;
				}
				CoreSnapshot snapshot = SelectCores(process, rule, profile, StringTable.Get(274), out var error);
				if (snapshot == null)
				{
					profile.AddName(error ?? StringTable.Get(275));
					return profile;
				}
				// The primary core is turned into masks through the snapshot's core map, and the
				// main thread alone is bound to it.
				uint[] array = MapCoresToMasks(new SingleItemList<int>(snapshot.GetPrimaryCore()), snapshot.GetCoreMap());
				ValidationResult result = ApplyThreadMasks(state.MainThreadId, array);
				profile.SetPriorityIndex(profile.GetPriorityIndex() + 1);
				if (result.GetIsValid())
				{
					profile.SetIoPriority(profile.GetIoPriority() + 1);
					profile.SetPinnedThreadId(state.MainThreadId);
					profile.AddEntry(state.MainThreadId, StringTable.Get(276) + snapshot.GetPrimaryCore(), array, new SingleItemList<int>(snapshot.GetPrimaryCore()));
					// MainThreadPinned is set only on success, so a failed pin is retried on the next call.
					state.MainThreadPinned = true;
					profile.AddTag(StringTable.Get(277) + state.MainThreadId + StringTable.Get(278) + snapshot.GetPrimaryCore() + StringTable.Get(279));
					state.Message = AppendMessage(state.Message, StringTable.Get(277) + state.MainThreadId + StringTable.Get(280) + snapshot.GetPrimaryCore() + StringTable.Get(281));
				}
				else
				{
					profile.AddName(StringTable.Get(282) + state.MainThreadId + StringTable.Get(74) + result.ErrorMessage);
				}
				return profile;
			}
			if (!state.SplitDone)
			{
				ExcludedCoreFilter coreFilter = new ExcludedCoreFilter();
				// ForegroundSeenAt is set only once, the first time the process is seen in the foreground.
				if (!state.ForegroundSeenAt.HasValue && IsForegroundProcess(process.Id))
				{
					state.ForegroundSeenAt = DateTime.Now;
					profile.AddTag(StringTable.Get(283));
				}
				Dictionary<string, int> dictionary = ThreadNameMap(process);
				FindThreadForName(dictionary, StringTable.Get(284), process, out var isLoading);
				// The split waits until the process has been seen in the foreground and
				// FindThreadForName reports isLoading. Until both hold, each call only adds a
				// waiting tag.
				if (!state.ForegroundSeenAt.HasValue || !isLoading)
				{
					profile.AddTagCount(StringTable.Get(285));
					profile.AddTag(StringTable.Get(286) + (isLoading ? StringTable.Get(288) : StringTable.Get(287)) + StringTable.Get(47) + (state.ForegroundSeenAt.HasValue ? StringTable.Get(289) : StringTable.Get(290)) + StringTable.Get(291));
					return profile;
				}
				CoreSnapshot snapshot = SelectCores(process, rule, profile, StringTable.Get(274), out var selectError);
				if (snapshot == null)
				{
					profile.AddName(selectError ?? StringTable.Get(292));
					return profile;
				}
				int renderCore = ResolveRenderCore(rule, snapshot.GetCoreIds(), snapshot.GetCoreMap(), snapshot.GetPrimaryCore(), profile);
				if (renderCore < 0)
				{
					profile.AddName(StringTable.Get(293));
					return profile;
				}
				// XOR with 1 gives the pair partner, so 4 becomes 5 and 5 becomes 4. A primary
				// core of 5 and a render core of 2 exclude {4, 5, 2, 3}.
				coreFilter.ExcludedCores = new HashSet<int> { snapshot.GetPrimaryCore(), snapshot.GetPrimaryCore() ^ 1, renderCore, renderCore ^ 1 };
				List<int> list = snapshot.GetCoreIds().Where(coreFilter.IsIncluded).ToList();
				if (list.Count == 0)
				{
					profile.AddName(StringTable.Get(294));
					return profile;
				}
				// The process affinity is set to all snapshot cores before the per-thread masks
				// narrow each thread.
				profile.AddTag(StringTable.Get(295) + JoinCoreList(snapshot.GetCoreIds()) + StringTable.Get(47) + ApplyCoreAffinity(process, snapshot.GetCoreIds(), snapshot.GetCoreMap()));
				// If the named thread is not in the map, value stays 0 and no thread takes the
				// render branch.
				dictionary.TryGetValue(StringTable.Get(284), out var value);
				profile.SetPinnedThreadId(state.MainThreadId);
				profile.SetNamedThreadId(value);
				MapCoresToMasks(list, snapshot.GetCoreMap());
				foreach (ProcessThread thread in process.Threads)
				{
					int id = thread.Id;
					int[] array2;
					string description;
					// The main thread gets the primary core alone, the named thread gets the
					// render pair, and every other thread gets the remaining cores.
					if (id == state.MainThreadId)
					{
						array2 = new int[1] { snapshot.GetPrimaryCore() };
						description = StringTable.Get(276) + snapshot.GetPrimaryCore();
						profile.SetPinnedThreadId(id);
					}
					else if (id == value)
					{
						array2 = new int[2] { renderCore, renderCore ^ 1 };
						description = StringTable.Get(296) + renderCore + StringTable.Get(225) + renderCore + StringTable.Get(93) + (renderCore ^ 1) + StringTable.Get(150);
					}
					else
					{
						array2 = list.ToArray();
						description = $"{StringTable.Get(297)}{list.Count}{StringTable.Get(253)}";
					}
					profile.SetPriorityIndex(profile.GetPriorityIndex() + 1);
					uint[] array3 = MapCoresToMasks(array2, snapshot.GetCoreMap());
					ValidationResult result = ApplyThreadMasks(id, array3);
					if (result.GetIsValid())
					{
						profile.SetIoPriority(profile.GetIoPriority() + 1);
						profile.AddEntry(id, description, array3, array2);
					}
					else
					{
						profile.AddName(StringTable.Get(254) + id + StringTable.Get(74) + result.ErrorMessage);
					}
				}
				// SplitDone is set even when some threads failed, so the split is not repeated on
				// later calls.
				state.SplitDone = true;
				profile.AddTagCount(StringTable.Get(298));
				profile.AddTag($"{StringTable.Get(299)}{StringTable.Get(284)}{StringTable.Get(300)}{StringTable.Get(276)}{snapshot.GetPrimaryCore()}{StringTable.Get(301)}{renderCore}{StringTable.Get(302)}{JoinCoreList(list)}{StringTable.Get(303)}{StringTable.Get(304)}{profile.GetIoPriority()}{StringTable.Get(6)}{profile.GetPriorityIndex()}");
				state.Message = AppendMessage(state.Message, $"{StringTable.Get(299)}{StringTable.Get(284)}{StringTable.Get(305)}{StringTable.Get(276)}{snapshot.GetPrimaryCore()}{StringTable.Get(306)}{renderCore}{StringTable.Get(307)}{JoinCoreList(list)}{StringTable.Get(38)}{StringTable.Get(304)}{profile.GetIoPriority()}{StringTable.Get(6)}{profile.GetPriorityIndex()}");
			}
			// Once split, every call reapplies priority. LockReported limits the lock tag and
			// message to the first such call.
			if (state.SplitDone)
			{
				ApplyPriority(process, rule, profile);
				if (!state.LockReported)
				{
					state.LockReported = true;
					profile.AddTag(StringTable.Get(308));
					state.Message = AppendMessage(state.Message, StringTable.Get(309));
				}
			}
			return profile;
		}

		/// <summary>
		/// Joins messages with separator entry 310. A null or empty existing value returns the new
		/// message alone.
		/// </summary>
		private static string AppendMessage(string existing, string message)
		{
			if (!string.IsNullOrEmpty(existing))
			{
				return existing + StringTable.Get(310) + message;
			}
			return message;
		}
	}

}
