/*
 * Raises the scheduling priority of chosen threads in one target process and later puts them back.
 * ApplyPriorities binds the manager to a process by id and start time, reads every thread's
 * priority, base priority and creation time, records the pre-boost state of each thread it boosts,
 * and writes the new values. ApplyToProcess writes the recorded states back and unbinds. Creation
 * times are checked at each step so that an id reused by a new thread is never mistaken for the
 * old one. Both public methods run under one lock that guards the recorded states and the binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace CoreAffinity
{
	public sealed class ThreadPriorityManager
	{
		[DllImport("kernel32.dll", EntryPoint = "OpenThread", SetLastError = true)]
		private static extern IntPtr OpenThread(int desiredAccess, bool inheritHandle, uint threadId);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("kernel32.dll", EntryPoint = "GetThreadPriority", SetLastError = true)]
		private static extern int GetThreadPriority(IntPtr thread);

		[DllImport("kernel32.dll", EntryPoint = "SetThreadPriority", SetLastError = true)]
		private static extern bool SetThreadPriority(IntPtr thread, int priority);

		[DllImport("kernel32.dll", EntryPoint = "GetThreadTimes", SetLastError = true)]
		private static extern bool GetThreadTimes(IntPtr thread, out long creationTime, out long exitTime, out long kernelTime, out long userTime);

		/// <summary>
		/// Threads in kinds with a nonzero boost from catalog.GetBoost get that boost as priority and a
		/// derived base priority. Threads boosted earlier but absent now are put back to their
		/// recorded state.
		/// </summary>
		public void ApplyPriorities(Process process, PriorityClassCatalog catalog, IReadOnlyDictionary<int, CoreKind> kinds, int focusedThreadId)
		{
			lock (syncRoot)
			{
				ValidateProcess(process);
				Dictionary<int, ThreadPriorityState> latestStates = GetThreadStates(process);
				Dictionary<int, ThreadPriorityState> desiredStates = new Dictionary<int, ThreadPriorityState>();
				foreach (KeyValuePair<int, CoreKind> kindPair in kinds)
				{
					// The focused flag lets the catalog give a different boost to the caller's
					// focused thread. A boost of 0 leaves the thread alone, and threads missing
					// from the fresh read are skipped.
					int boost = catalog.GetBoost(kindPair.Value, kindPair.Key == focusedThreadId);
					if (boost != 0 && latestStates.TryGetValue(kindPair.Key, out ThreadPriorityState latest))
					{
						// Only the first boost of a thread records its state, so repeated calls
						// keep the pre-boost values. A different creation time means the id now
						// names a new thread, and that thread's current state replaces the old
						// record.
						if (!originalStates.TryGetValue(kindPair.Key, out ThreadPriorityState original) || original.GetCreationTime() != latest.GetCreationTime())
						{
							originalStates[kindPair.Key] = latest;
						}

						ThreadPriorityState boosted = latest.Clone();
						boosted.SetPriority(boost);
						// Base priority is 24 plus the boost, held to 16..31: a boost of 2 gives
						// 26, 10 gives 34 clamped to 31, and -12 gives 12 raised to 16. Every
						// boosted thread therefore goes through the real-time pass in
						// SetThreadPriorities.
						boosted.SetBasePriority(Math.Clamp(24 + boost, 16, 31));
						desiredStates[kindPair.Key] = boosted;
					}
				}

				// Records for threads that exited or whose id was reused are dropped. A live
				// thread that is no longer boosted gets its recorded state as the target and is
				// dropped once that state is written.
				List<int> staleIds = new List<int>();
				foreach (KeyValuePair<int, ThreadPriorityState> originalPair in originalStates)
				{
					if (!latestStates.TryGetValue(originalPair.Key, out ThreadPriorityState current) || current.GetCreationTime() != originalPair.Value.GetCreationTime())
					{
						staleIds.Add(originalPair.Key);
					}
					else if (!desiredStates.ContainsKey(originalPair.Key))
					{
						desiredStates[originalPair.Key] = originalPair.Value;
						staleIds.Add(originalPair.Key);
					}
				}

				SetThreadPriorities(process, latestStates, desiredStates);
				// Removal runs only after SetThreadPriorities returns. If that call throws, the
				// records stay and the next call attempts the restore again.
				foreach (int staleId in staleIds)
				{
					originalStates.Remove(staleId);
				}
			}
		}

		public void ApplyToProcess(Process process)
		{
			lock (syncRoot)
			{
				// A processId of 0 means no process is bound, so there is nothing to restore.
				if (processId == 0)
				{
					return;
				}

				// If the bound process has exited or the id now names a process with another start
				// time, the records cannot apply, so they are discarded and the binding is
				// cleared.
				if (processId != process.Id || process.HasExited || process.StartTime.ToUniversalTime().Ticks != startTicks)
				{
					originalStates.Clear();
					processId = 0;
					return;
				}

				Dictionary<int, ThreadPriorityState> latestStates = GetThreadStates(process);
				// Only records whose thread is still alive with the same creation time are written
				// back.
				Dictionary<int, ThreadPriorityState> restoreStates = originalStates
					.Where(pair => latestStates.TryGetValue(pair.Key, out ThreadPriorityState current) && current.GetCreationTime() == pair.Value.GetCreationTime())
					.ToDictionary(pair => pair.Key, pair => pair.Value);
				SetThreadPriorities(process, latestStates, restoreStates);
				originalStates.Clear();
				processId = 0;
			}
		}

		private void ValidateProcess(Process process)
		{
			// Binds to the first process seen, keyed by id and UTC start ticks, and throws while
			// bound to any other process.
			long ticks = process.StartTime.ToUniversalTime().Ticks;
			if (processId != 0 && (processId != process.Id || startTicks != ticks))
			{
				throw new InvalidOperationException(StringTable.Get(0));
			}

			processId = process.Id;
			startTicks = ticks;
		}

		private static Dictionary<int, ThreadPriorityState> GetThreadStates(Process process)
		{
			// Refresh makes Threads reflect the current thread list. The result maps each thread
			// id to its creation time, relative priority and base priority.
			process.Refresh();
			Dictionary<int, ThreadPriorityState> states = new Dictionary<int, ThreadPriorityState>();
			foreach (ProcessThread thread in process.Threads)
			{
				// A thread is left out when its handle cannot be opened, its priority read returns
				// int.MaxValue, its times cannot be read, or reading it throws. Each continue
				// still runs the finally, so every opened handle is closed and every ProcessThread
				// disposed.
				IntPtr handle = OpenThread(2112, false, (uint)thread.Id);
				if (handle == IntPtr.Zero)
				{
					thread.Dispose();
					continue;
				}

				try
				{
					int priority = GetThreadPriority(handle);
					if (priority == int.MaxValue)
					{
						continue;
					}

					if (!GetThreadTimes(handle, out long creationTime, out _, out _, out _))
					{
						continue;
					}

					states[thread.Id] = new ThreadPriorityState(creationTime, priority, thread.BasePriority);
				}
				catch (InvalidOperationException)
				{
				}
				catch (Win32Exception)
				{
				}
				finally
				{
					CloseHandle(handle);
					thread.Dispose();
				}
			}

			return states;
		}

		/// <summary>
		/// For targets at base 16 or above only the base priority is compared, because those
		/// targets are written as offsets from 24; below 16 the relative priority is compared. For
		/// example, an expected base of 26 matches any thread whose actual base is 26.
		/// </summary>
		static bool IsSameParams(ThreadPriorityState actual, ThreadPriorityState expected)
		{
			if (expected.GetBasePriority() < 16)
			{
				return actual.GetPriority() == expected.GetPriority();
			}
			return actual.GetBasePriority() == expected.GetBasePriority();
		}

		static void SetThreadPriorities(Process process, Dictionary<int, ThreadPriorityState> currentStates, Dictionary<int, ThreadPriorityState> desiredStates)
		{
			// Returns without touching the process when every desired thread that still exists
			// already matches its target.
			if (!desiredStates.Any(pair => currentStates.TryGetValue(pair.Key, out ThreadPriorityState current) && !IsSameParams(current, pair.Value)))
			{
				return;
			}

			using (Process target = Process.GetProcessById(process.Id))
			{
				ProcessPriorityClass originalClass = target.PriorityClass;
				// Any target at base 16 or above needs the process briefly in the real-time class.
				// The finally puts back the class read beforehand, even when a write throws.
				bool needsRealTime = desiredStates.Any(pair => pair.Value.GetBasePriority() >= 16);
				List<string> failures = new List<string>();

				if (needsRealTime)
				{
					// Threads already at 16 or above are written again with their current values
					// alongside the new targets, and desired entries override them.
					Dictionary<int, ThreadPriorityState> elevatedStates = (from pair in currentStates
																		   where pair.Value.GetBasePriority() >= 16
																		   select pair).ToDictionary(pair => pair.Key, pair => pair.Value);
					foreach (KeyValuePair<int, ThreadPriorityState> desiredPair in desiredStates)
					{
						elevatedStates[desiredPair.Key] = desiredPair.Value;
					}

					try
					{
						target.PriorityClass = ProcessPriorityClass.RealTime;
						// Reading the class back catches a switch that did not take effect and
						// throws before any thread is written.
						if (target.PriorityClass != ProcessPriorityClass.RealTime)
						{
							throw new InvalidOperationException(StringTable.Get(1));
						}

						foreach (KeyValuePair<int, ThreadPriorityState> elevatedPair in elevatedStates.Where(pair => pair.Value.GetBasePriority() >= 16))
						{
							// The base is written as an offset from 24, so base 26 becomes 2. A
							// state read as base 31 with priority 15 is written as 15 rather than
							// 7. Desired entries below 16 are filtered out here.
							TrySetThreadPriority(elevatedPair.Key, elevatedPair.Value.GetCreationTime(), (elevatedPair.Value.GetBasePriority() == 31 && elevatedPair.Value.GetPriority() == 15) ? 15 : (elevatedPair.Value.GetBasePriority() - 24), failures);
						}
					}
					finally
					{
						target.PriorityClass = originalClass;
					}
				}

				// After a class switch, every thread read below 16 is written again with its
				// earlier priority; without a switch only the desired entries are written. Desired
				// entries at 16 or above are removed because the real-time pass already wrote
				// them.
				Dictionary<int, ThreadPriorityState> normalStates = needsRealTime ? (from pair in currentStates
																					 where pair.Value.GetBasePriority() < 16
																					 select pair).ToDictionary(pair => pair.Key, pair => pair.Value) : new Dictionary<int, ThreadPriorityState>();
				foreach (KeyValuePair<int, ThreadPriorityState> desiredPair in desiredStates)
				{
					if (desiredPair.Value.GetBasePriority() < 16)
					{
						normalStates[desiredPair.Key] = desiredPair.Value;
					}
					else
					{
						normalStates.Remove(desiredPair.Key);
					}
				}

				foreach (KeyValuePair<int, ThreadPriorityState> normalPair in normalStates)
				{
					TrySetThreadPriority(normalPair.Key, normalPair.Value.GetCreationTime(), normalPair.Value.GetPriority(), failures);
				}

				// Re-reads the threads and reports each desired entry whose thread survives with
				// the same creation time but does not match. Threads that vanished or were reused
				// do not count as failures, and all collected failures are joined into one
				// exception.
				Dictionary<int, ThreadPriorityState> confirmedStates = GetThreadStates(target);
				foreach (KeyValuePair<int, ThreadPriorityState> desiredPair in desiredStates)
				{
					if (confirmedStates.TryGetValue(desiredPair.Key, out ThreadPriorityState confirmed) && confirmed.GetCreationTime() == desiredPair.Value.GetCreationTime() && !IsSameParams(confirmed, desiredPair.Value))
					{
						failures.Add($"{StringTable.Get(2)}{desiredPair.Key}{StringTable.Get(3)}{desiredPair.Value.GetBasePriority()}{StringTable.Get(4)}{desiredPair.Value.GetPriority()}{StringTable.Get(5)}{confirmed.GetBasePriority()}{StringTable.Get(6)}{confirmed.GetPriority()}");
					}
				}
				if (failures.Count > 0)
				{
					throw new InvalidOperationException(StringTable.Get(7) + string.Join(StringTable.Get(8), failures));
				}
			}
		}

		static void TrySetThreadPriority(int threadId, long creationTime, int priority, List<string> failures)
		{
			// Records an open failure with the last Win32 error. The priority is written only when
			// the creation time still matches, so a reused id is left untouched; a failed time
			// read or a mismatch adds nothing, and neither does a write that fails with error 87.
			IntPtr handle = OpenThread(2144, false, (uint)threadId);
			if (handle == IntPtr.Zero)
			{
				failures.Add($"{StringTable.Get(2)}{threadId}{StringTable.Get(9)}{Marshal.GetLastWin32Error()}");
				return;
			}

			try
			{
				if (GetThreadTimes(handle, out long actualCreationTime, out _, out _, out _) && actualCreationTime == creationTime && !SetThreadPriority(handle, priority))
				{
					int error = Marshal.GetLastWin32Error();
					if (error != 87)
					{
						failures.Add($"{StringTable.Get(2)}{threadId}{StringTable.Get(10)}{error}");
					}
				}
			}
			finally
			{
				CloseHandle(handle);
			}
		}

		readonly object syncRoot = new object();

		/// <summary>
		/// Pre-boost state for each thread id, tagged with the creation time that identifies which
		/// thread it belongs to.
		/// </summary>
		readonly Dictionary<int, ThreadPriorityState> originalStates = new Dictionary<int, ThreadPriorityState>();

		/// <summary>
		/// UTC start ticks and id of the bound process; a processId of 0 means no process is bound.
		/// </summary>
		long startTicks;
		int processId;

		/// <summary>
		/// Snapshot of one thread's creation time, relative priority and base priority, with
		/// record-style value equality and a field-by-field Clone.
		/// </summary>
		private sealed class ThreadPriorityState : IEquatable<ThreadPriorityState>
		{
			public ThreadPriorityState(long creationTime, int priority, int basePriority)
			{
				this.creationTime = creationTime;
				this.priority = priority;
				this.basePriority = basePriority;
			}

			private Type EqualityContract
			{
				get => typeof(ThreadPriorityState);
			}

			public long GetCreationTime()
			{
				return this.creationTime;
			}

			public void SetCreationTime(long value)
			{
				this.creationTime = value;
			}

			public int GetPriority()
			{
				return priority;
			}

			public void SetPriority(int value)
			{
				priority = value;
			}

			public int GetBasePriority()
			{
				return basePriority;
			}

			public void SetBasePriority(int value)
			{
				basePriority = value;
			}

			public override string ToString()
			{
				StringBuilder builder = new StringBuilder();
				builder.Append(StringTable.Get(11));
				builder.Append(StringTable.Get(12));
				if (PrintMembers(builder))
				{
					builder.Append(' ');
				}

				builder.Append('}');
				return builder.ToString();
			}

			private bool PrintMembers(StringBuilder builder)
			{
				RuntimeHelpers.EnsureSufficientExecutionStack();
				builder.Append(StringTable.Get(13));
				builder.Append(GetCreationTime().ToString());
				builder.Append(StringTable.Get(14));
				builder.Append(GetPriority().ToString());
				builder.Append(StringTable.Get(15));
				builder.Append(GetBasePriority().ToString());
				return true;
			}

			public static bool operator !=(ThreadPriorityState left, ThreadPriorityState right)
			{
				return !(left == right);
			}

			public static bool operator ==(ThreadPriorityState left, ThreadPriorityState right)
			{
				return (object)left == (object)right || ((object)left != null && left.Equals(right));
			}

			public override int GetHashCode()
			{
				return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<long>.Default.GetHashCode(creationTime)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(priority)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(basePriority);
			}

			public override bool Equals(object other)
			{
				return Equals(other as ThreadPriorityState);
			}

			public bool Equals(ThreadPriorityState other)
			{
				return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<long>.Default.Equals(creationTime, other.creationTime) && EqualityComparer<int>.Default.Equals(priority, other.priority) && EqualityComparer<int>.Default.Equals(basePriority, other.basePriority));
			}

			public ThreadPriorityState Clone()
			{
				return new ThreadPriorityState(this);
			}

			private ThreadPriorityState(ThreadPriorityState original)
			{
				creationTime = original.creationTime;
				priority = original.priority;
				basePriority = original.basePriority;
			}

			public void GetValues(out long creationTime, out int priority, out int basePriority)
			{
				creationTime = GetCreationTime();
				priority = GetPriority();
				basePriority = GetBasePriority();
			}

			long creationTime;
			int priority;
			int basePriority;
		}
	}
}
